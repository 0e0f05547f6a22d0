using System;
using System.Text;
using Microsoft.SPOT;
using System.IO.Ports;
using Microsoft.SPOT.Hardware;
using System.Threading;

namespace CPF
{
    /// <summary>
    /// Drives the satellite modem on COM2 at 19200 baud, 8N1. Every complete reply line is pushed
    /// onto Program.sQueue, stamped with the time and the current float state.
    /// </summary>
    class IModem
    {
        public static SerialPort iModemPort = new  SerialPort("COM2", 19200, Parity.None, 8, StopBits.One);
        private static Object iModemLock = new Object();
        private static byte[] txBytes = new byte[1024];

        /// <summary>
        /// This is the SBD write-text command line. It is sent on its own before the payload.
        /// </summary>
        private static byte[] sbdwtHeader = new byte[] { 0x41, 0x54, 0x2B, 0x53, 0x42, 0x44, 0x57, 0x54, 0x0D };
        private static StringBuilder sbTemp = new StringBuilder(1024);
        private static StringBuilder sbSBDD2 = new StringBuilder("AT+SBDD2\r");
        private static StringBuilder sbSBDI = new StringBuilder("AT+SBDI\r");
        private const string a3laCSQ = "AT+CSQ\r";
        private const string a3laD0 = "AT&D0\r";
        private const string a3laK0 = "AT&K0\r";
        public static int returnCode;
        private static byte LF = 0x0A;
        private static byte[] bytesRead = new byte[2048];
        public static byte[] messageBytes = new byte[2048];
        private static int messageIndex = 0;
        private static int bytesToRead;

        private static StructQueue.qStruct qS;

        private static Object IModemLock = new Object();

        //place holder for returncodes - not used - extremely extremly important!!
        //only 1 response per sendCommand at a time because of shttyness of returncodes
        public enum ReturnCodes
        {
            none = 0,
            CSQ = 1,
            SBDWT = 2,
            SBDIX = 3
        }

        /// <summary>
        /// Order matters here. The buffers are cleared before the port opens, so no stale bytes
        /// join the first reply. The event handler is attached before any command is sent, so the
        /// modem's echoes and replies are captured.
        /// </summary>
        public static void init()
        {
            //Important to clear because if there's messageBytes from the previous Message and you use Array.Copy,
            //it draggs the last message along with the new message
            Array.Clear(messageBytes, 0, messageBytes.Length);
            Array.Clear(bytesRead, 0, bytesRead.Length);
            // qS is a struct reused for every queued record. Its 512-byte array caps how much of
            // one reply line is stored.
            qS.byteArray = new byte[StructQueue.qRecordWidth];
            iModemPort.ReadTimeout = 5000;
            iModemPort.Open();
            iModemPort.DiscardInBuffer();
            iModemPort.DiscardOutBuffer();


            // Set the read function to go get the modem data..
            iModemPort.DataReceived += new SerialDataReceivedEventHandler(iModemDataReceived);

            //CSQ outside of SBD session doesn't return CSQ:#

            //This is important to turn off: AT&D0: Ignore DTR and AT&K: Flow control Ring Indicator
            sendD0();
            // The 1 s pauses give the modem time to answer each command before the next one
            // arrives. Without them, back-to-back AT commands can run together.
            Thread.Sleep(1000);
            sendK0();
            Thread.Sleep(1000);
            sendSBDD2();
            Thread.Sleep(1000);

        }

        public static void sendCSQ()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            // The command text is ASCII, so its character count equals its byte count and the copy
            // length is exact.
            Array.Copy(UTF8Encoding.UTF8.GetBytes(a3laCSQ), txBytes, (a3laCSQ.Length));
            iModemPort.Write(txBytes, 0, a3laCSQ.Length);

        }
        //Ignores DTR - when DTR drops doesn't terminate the SBD session procedure
        public static void sendD0()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(a3laD0), txBytes, (a3laD0.Length));
            iModemPort.Write(txBytes, 0, a3laD0.Length);

        }

        //turns off Ring Indicator Flow Control
        public static void sendK0()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(a3laK0), txBytes, (a3laK0.Length));
            iModemPort.Write(txBytes, 0, a3laK0.Length);

        }

        /// <summary>
        /// Precondition: inBytes must contain a zero byte. Only the bytes before the first zero are
        /// sent as the message.
        /// </summary>
        public static void sendSBDWT(byte[] inBytes)
        {
            iModemPort.Write(sbdwtHeader, 0, sbdwtHeader.Length);
            // The 2 s wait lets the modem finish processing the command line before the message
            // text arrives.
            Thread.Sleep(2000);
            sbTemp.Clear();
            sbTemp.Append(UTF8Encoding.UTF8.GetChars(inBytes));

            Debug.Print(DateTime.Now.ToString() + " Sending:" + sbTemp.ToString());
            iModemPort.Write(inBytes, 0, Array.IndexOf(inBytes, (byte)0x00));

        }

        //Better not to call SBDIX explicitly to handle SBD session - SBD Session will terminate when DTR drop which is difficult to control with GPIO
        //SBD2 - doesn't cause the modem to hangup. Terminating SBD session will cause the modem to initiate the SBD transfer
        public static void sendSBDD2()
        {
            iModemPort.Write(UTF8Encoding.UTF8.GetBytes(sbSBDD2.ToString()), 0, sbSBDD2.Length);

        }

        //SBDI - mobile originated directly to the ISU
        public static void sendSBDI()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(sbSBDI.ToString()), txBytes, sbSBDI.Length);
            iModemPort.Write(txBytes, 0, sbSBDI.Length);

        }

        //Not sure when this will be used.
        public static void parseSQ(byte[] inBytes)
        {
            // The reply must be at least 6 bytes long. Only the single digit at index 5 is read,
            // and subtracting 48 turns ASCII '0'–'5' into 0–5.
            if ((inBytes[0] == '+') && (inBytes[1] == 'C') && (inBytes[2] == 'S') && (inBytes[3] == 'Q'))
                Program.signalQuality = inBytes[5] - 48;
        }
     

        //Interupt driven ISR
        private static void iModemDataReceived(Object sender, SerialDataReceivedEventArgs e)
        {//inbytes recieved

            // Runs on the serial event thread, not on the main loop.
            bytesToRead = iModemPort.BytesToRead;
            // A single read is capped at the 2048-byte buffer. Any further bytes stay in the port
            // and raise a later event.
            if (bytesToRead > bytesRead.Length)
            {
                bytesToRead = bytesRead.Length;
            }

            try
            {
                bytesToRead = iModemPort.Read(bytesRead, 0, bytesToRead);
                //We are just monitoring some return codes but AT is just going to echo everyting we send - and be extremely verbose by default
            }
            catch
            {
                Debug.Print("Iridium Modem Read Exception");
                bytesToRead = 0;
            }

            // messageIndex survives between events, so a reply split across several reads is
            // rebuilt into one line.
            for (int i = 0; i < bytesToRead; i++)
            {//Not threadsafe - consider the case where a new command was sent and the receiving loops is still coming in

                messageBytes[messageIndex] = bytesRead[i];
                // A line ends at LF, or when messageBytes is full at index 2047. A line with no LF
                // is therefore still flushed rather than overrunning the buffer.
                if ((messageBytes[messageIndex] == LF) || (messageIndex >= messageBytes.Length - 1))
                {


                    //time stamp the record
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CPFState;
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // The copy includes the LF and is capped at 512 bytes. Example: messageIndex 9
                    // copies 10 bytes.
                    int copyLength = (messageIndex + 1) < qS.byteArray.Length ? (messageIndex + 1) : qS.byteArray.Length;
                    Array.Copy(messageBytes, qS.byteArray, copyLength);
                    qS.qRecordType = StructQueue.QRecordType.IModem;
                    lock (IModemLock)
                    {
                        Program.sQueue.Enqueue(qS);
                    }

                    messageIndex = 0;
                    //Wipe it out in case there is a next time
                    Array.Clear(messageBytes, 0, messageBytes.Length);
                    returnCode = (int)ReturnCodes.none;
                }
                else
                {
                    messageIndex++;
                }
            }


        }

    }
    }
