/*
 * Drives the bellows actuator: ASCII command strings go to a motor controller over a 19200-baud
 * serial port, and a digital output switches a valve. Extending closes the valve and jogs at a
 * positive velocity; retracting opens it and jogs at a negative one. Each motion sends motor-on, a
 * JV=<velocity>; jog command and BG; to begin. stopMotor sends a zero jog, a stop and motor-off,
 * then closes the valve. init must run first, because it opens the port that every command writes
 * to.
 */
using System;
using System.IO.Ports;
using System.Text;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace CPF
{
    public static class Elmo
    {

        // Provides communications gateway to Elmo hardware

        #region OutputPort Pin setup here

        static OutputPort valve = new OutputPort((Cpu.Pin)46, true);

        #endregion

        // Elmo Whistle Terminal programs
        
        static SerialPort ElmoPort = new SerialPort("COM3",
              19200, Parity.None, 8, StopBits.One);
        /// <summary>
        /// Commands are encoded once. Each ends in a semicolon except the JV prefix, which sendJV
        /// completes with the number and a semicolon.
        /// </summary>
        static byte[] ElmoStop = UTF8Encoding.UTF8.GetBytes("ST;");
        static byte[] ElmoMotorOn = UTF8Encoding.UTF8.GetBytes("MO=1;");
        static byte[] ElmoMotorOff = UTF8Encoding.UTF8.GetBytes("MO=0;");
        static byte[] ElmoJV = UTF8Encoding.UTF8.GetBytes("JV=");
        static byte[] ElmoJV0 = UTF8Encoding.UTF8.GetBytes("JV=0;");
        static byte[] ElmoBegin = UTF8Encoding.UTF8.GetBytes("BG;");
        static byte[] ElmoVelocityMode = UTF8Encoding.UTF8.GetBytes("UM=2;");
        static byte[] semicolon = UTF8Encoding.UTF8.GetBytes(";");

        /// <summary>
        /// Public flags record the last command written, not any reply from the controller.
        /// </summary>
        public static bool valveOpen;
        public static bool extending = false;
        public static bool retracting = false;
        static byte[] TXBytes = new byte[16];
        static int TXBytesLength = 0;
        public static bool motorStopped = false;
        static byte LF = 10;
        static byte STX = LF;

        /// <summary>
        /// Filled by portDataReceivedHandler with whatever bytes have arrived.
        /// </summary>
        static byte[] portReadBytes = new byte[128];
        static int portBytesToRead = 0;

        static object ElmoLock = new object();
        static StringBuilder sbEventHandler = new StringBuilder(128);

        /// <summary>
        /// Opens the port with a one-second read timeout and discards stale buffered data. It then
        /// attaches the handlers and stops the motor, so the drive starts idle with the valve
        /// closed. Returns 0.
        /// </summary>
        public static int init()
        {

            // Configure port read timeout
            ElmoPort.ReadTimeout = 1000;

            // Open the port
            ElmoPort.Open();

            // Clear the buffers
            ElmoPort.DiscardInBuffer();
            ElmoPort.DiscardOutBuffer();

            // Event handler
            ElmoPort.DataReceived += new SerialDataReceivedEventHandler(portDataReceivedHandler);
            ElmoPort.ErrorReceived += new SerialErrorReceivedEventHandler(ElmoPort_ErrorReceived);

            // Stop the motor
            stopMotor();

            return 0;
        }

        /// <summary>
        /// Math.Abs forces the velocity positive, so callers may pass either sign. The flags are
        /// updated after the command is written.
        /// </summary>
        public static bool extendBellows(int jogVelocityCPS)
        {
            closeValve();

            sendJV(Math.Abs(jogVelocityCPS));

            extending = true;
            retracting = false;

            return true;
        }

        /// <summary>
        /// The velocity is forced negative, so passing 5000 or -5000 both send JV=-5000;.
        /// </summary>
        public static bool retractBellows(int jogVelocityCPS)
        {

            openValve();
            sendJV(-1 * Math.Abs(jogVelocityCPS));

            retracting = true;
            extending = false;

            return true;
        }

        /// <summary>
        /// The output is active-low: false opens the valve and true closes it. The pin is created
        /// high, so the valve starts closed.
        /// </summary>
        private static void openValve()
        {
            valve.Write(false);
            valveOpen = true;
        }

        private static void closeValve()
        {
            valve.Write(true);
            valveOpen = false;
        }


        /// <summary>
        /// Writes MO=1;, then JV= with the decimal velocity and ;, then BG;. For -5000 the text
        /// sent is MO=1;JV=-5000;BG;.
        /// </summary>
        private static bool sendJV(int jogVelocityCPS)
        {
           
            // Clear the buffer to be sent
            ElmoPort.DiscardOutBuffer();

            // Turn on the motor
            ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
   
            // Send the first part
            ElmoPort.Write(ElmoJV, 0, ElmoJV.Length);

            // clear the payload buffer
            System.Array.Clear(TXBytes, 0, TXBytes.Length);

            // convert to ASCII text
            TXBytes = UTF8Encoding.UTF8.GetBytes(jogVelocityCPS.ToString());

            // figure out the size of the array
            TXBytesLength = System.Array.IndexOf(TXBytes, (byte)0);
            // The digit text holds no zero byte, so IndexOf returns -1 and the full array length
            // is used.
            if (TXBytesLength < 0)
                TXBytesLength = TXBytes.Length;

            ElmoPort.Write(TXBytes, 0, TXBytesLength);

            ElmoPort.Write(semicolon, 0, semicolon.Length);

            // Start motion
            ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);

            motorStopped = false;

            return true;
        }

        /// <summary>
        /// Sends MO=1;JV=0;BG;ST;MO=0; in that order, so the zero jog and stop are sent while the
        /// motor is on and motor-off comes last. It then closes the valve and clears both direction
        /// flags.
        /// </summary>
        public static int stopMotor()
        {
            // Clear the buffer to be sent
            ElmoPort.DiscardOutBuffer();

            // Turn on the motor
            ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);

            // stop the motor
            ElmoPort.Write(ElmoJV0, 0, ElmoJV0.Length);
            ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);
            ElmoPort.Write(ElmoStop, 0, ElmoStop.Length);

            // Turn off the motor
            ElmoPort.Write(ElmoMotorOff, 0, ElmoMotorOff.Length);

            closeValve();

            motorStopped = true;
            extending = false;
            retracting = false;

            return 0;
        }


        /// <summary>
        /// Reads the waiting bytes into portReadBytes. A read failure is printed and caught, so the
        /// exception does not leave the handler.
        /// </summary>
        private static void portDataReceivedHandler(System.Object sender, SerialDataReceivedEventArgs e)
        {

            portBytesToRead = ElmoPort.BytesToRead;
            try
            {
                ElmoPort.Read(portReadBytes, 0, portBytesToRead);
            }
            catch
            {
                Debug.Print("Elmo Port Read Exception");
            }

        }

        /// <summary>
        /// Serial errors are only printed to debug output.
        /// </summary>
        private static void ElmoPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Debug.Print("Elmo Port Error Received");
        }

    }
}
