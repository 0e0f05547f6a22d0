using System;
using System.IO.Ports;
using System.Text;
using Microsoft.SPOT;

namespace CPF
{
    /// <summary>
    /// Reads GPS sentences from COM5, splits them at line feeds and queues each one with its time
    /// and program state.
    /// </summary>
    public static class EVK7GPS
    {
        public static SerialPort evk7Port = new SerialPort("COM5", 19200, Parity.None, 8, StopBits.One);

        private static Object evk7Lock = new Object();
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        private static Byte[] txBytes = new Byte[64];
        private static Byte LF = 0x0A;
        /// <summary>
        /// Polling command sent to the receiver; the checksum after the asterisk must change if the
        /// command text changes.
        /// </summary>
        private const String evk7PUBXCmd = "$PUBX,00*33\r\n";

        private static Int32 bytesToRead;
        private static Byte[] bytesRead = new Byte[2048];
        private static Byte[] messageBytes = new Byte[2048];
        private static Int32 messageIndex = 0;

        public static void init()
        {
            // Each queued record holds up to 512 bytes, including its line feed; a longer sentence
            // is cut there.
            qS.byteArray = new Byte[StructQueue.qRecordWidth];
            evk7Port.ReadTimeout = 5000;
            evk7Port.Open();
            evk7Port.DiscardInBuffer();
            evk7Port.DiscardOutBuffer();
            evk7Port.DataReceived += new SerialDataReceivedEventHandler(evk7DataReceived);
        }

        public static void getPUBX()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(UTF8Encoding.UTF8.GetBytes(evk7PUBXCmd), txBytes, evk7PUBXCmd.Length);
            evk7Port.Write(txBytes, 0, evk7PUBXCmd.Length);
        }
        /// <summary>
        /// Runs on the serial event thread and uses static buffers, so messageIndex persists
        /// between events and a sentence may arrive across several events.
        /// </summary>
        private static void evk7DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            bytesToRead = evk7Port.BytesToRead;
            try
            {
                // Only the bytes read are processed, at most a buffer's worth; the rest raise a
                // later event.
                bytesToRead = evk7Port.Read(bytesRead, 0, Math.Min(bytesToRead, bytesRead.Length));
            }
            catch
            {
                Debug.Print("EVK7 GPS Read Exception");
                bytesToRead = 0;
            }

            for (Int32 i = 0; i < bytesToRead; i++)
            {
                messageBytes[messageIndex] = bytesRead[i];
                // A line ends at LF, or when messageBytes is full, so 2048 bytes without a line
                // feed are flushed rather than run past its end.
                if ((messageBytes[messageIndex] == LF) || (messageIndex >= messageBytes.Length - 1))
                {
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CPFState;
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    Array.Copy(messageBytes, qS.byteArray, Math.Min(messageIndex + 1, qS.byteArray.Length));
                    qS.qRecordType = StructQueue.QRecordType.EVK7;

                    lock (evk7Lock)
                    {
                        // The same qS instance is enqueued each time, so the queue must copy its
                        // contents before the next sentence overwrites them.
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
