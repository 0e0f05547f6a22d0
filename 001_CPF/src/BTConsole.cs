using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using Microsoft.SPOT;

namespace CPF
{
    /// <summary>
    /// The Bluetooth console on COM1: incoming lines are queued as console commands, log lines and
    /// files go out on the same port.
    /// </summary>
    class BTConsole
    {
        public static SerialPort consolePort = new SerialPort("COM1", 115200, Parity.None, 8, StopBits.One);

        // Log lines are sent only while this is set
        public static bool BTSend = true;

        private static Object BTLock = new Object();
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        private static Byte LF = 0x0A;

        private static Int32 bytesToRead;
        private static Byte[] bytesRead = new Byte[2048];
        private static Byte[] messageBytes = new Byte[2048];
        private static Int32 messageIndex = 0;

        public static void OpenConsolePort()
        {
            qS.byteArray = new Byte[StructQueue.qRecordWidth];
            consolePort.ReadTimeout = 5000;
            consolePort.Open();
            consolePort.DiscardInBuffer();
            consolePort.DiscardOutBuffer();
            consolePort.DataReceived += new SerialDataReceivedEventHandler(consoleDataReceived);
        }

        public static void SendLine(StringBuilder sbLineToSend)
        {
            if (BTSend)
            {
                Byte[] lineBytes = UTF8Encoding.UTF8.GetBytes(sbLineToSend.ToString());
                consolePort.Write(lineBytes, 0, lineBytes.Length);
            }
        }

        /// <summary>
        /// Sends the whole file named, such as \SD\2014-9-25T20-23-14, over the console port.
        /// </summary>
        public static void uploadDataFileWhole(StringBuilder uploadFileName)
        {
            Byte[] fileBytes = File.ReadAllBytes(uploadFileName.ToString());
            consolePort.Write(fileBytes, 0, fileBytes.Length);
        }

        /// <summary>
        /// Frames the incoming bytes into LF-terminated records, as EVK7GPS does, and queues each
        /// one as a console command.
        /// </summary>
        private static void consoleDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            bytesToRead = consolePort.BytesToRead;
            try
            {
                bytesToRead = consolePort.Read(bytesRead, 0, Math.Min(bytesToRead, bytesRead.Length));
            }
            catch
            {
                Debug.Print("BT Console Read Exception");
                bytesToRead = 0;
            }

            for (Int32 i = 0; i < bytesToRead; i++)
            {
                messageBytes[messageIndex] = bytesRead[i];
                if ((messageBytes[messageIndex] == LF) || (messageIndex >= messageBytes.Length - 1))
                {
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CPFState;
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    Array.Copy(messageBytes, qS.byteArray, Math.Min(messageIndex + 1, qS.byteArray.Length));
                    qS.qRecordType = StructQueue.QRecordType.BTConsole;

                    lock (BTLock)
                    {
                        Program.sQueue.Enqueue(qS);
                    }
                    messageIndex = 0;
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                }
                else
                    messageIndex++;
            }
        }
    }
}
