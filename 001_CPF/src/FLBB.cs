/*
 * Builds text commands for the FLBB instrument and logs each one as an FLBB record on
 * Program.sQueue. The serial receive handler frames incoming messages and logs them as FLBB
 * records too. init must run first: it allocates the shared record and then logs a stop, a pkt and
 * an ave command, with one-second pauses between them. Every send and receive reuses the single
 * static record qS and enqueues it under FLBBLock. Received bytes gather in messageBytes across
 * handler calls until a message runs from '/' to LF.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Microsoft.SPOT;

namespace CPF
{
    class FLBB
    {
        static readonly Object FLBBLock = new Object();

        static StringBuilder sbTemp = new StringBuilder(256);
        /// <summary>
        /// One record is reused for every enqueue, and its byteArray stays null until init
        /// allocates it.
        /// </summary>
        static StructQueue.qStruct qS = new StructQueue.qStruct();
        static byte[] txBytes = new byte[64];
        static StringBuilder pktCmd = new StringBuilder("$pkt ");
        static StringBuilder aveCmd = new StringBuilder("$ave ");
        private static readonly byte[] stopCmd = Encoding.UTF8.GetBytes("!!!!!!!!!!!!!!!");
        private static readonly byte[] runCmd = Encoding.UTF8.GetBytes("$run\r\n");
        /// <summary>
        /// Holds the bytes of one handler call, of which only the first bytesToRead are used by the
        /// framing loop.
        /// </summary>
        static byte[] bytesRead = new byte[2048];
        static int bytesToRead;
        /// <summary>
        /// Holds the message being assembled across handler calls, and messageIndex is the next
        /// slot to write.
        /// </summary>
        static byte[] messageBytes = new byte[2048];
        static byte STX = 0x2f; //Forward slash
        static byte ETX = 0x0A; //LF (Line Feed)
        static int messageIndex = 0;
        static int messageNum = 0;
        /// <summary>
        /// The framing loop keeps at least 50 bytes of headroom below this size before accepting a
        /// batch.
        /// </summary>
        const int ehBufferSize = 2048;
        private static readonly byte[] errorHeader = Encoding.UTF8.GetBytes("Error: FLBB EH Message Overrun");
        const string pktCmdHeader = "Sending FLBB pkt command";
        const string aveCmdHeader = "Sending FLBB ave command";
        const string stopCmdHeader = "Sending FLBB stop command";
        const string runCmdHeader = "Sending FLBB run command";

        /// <summary>
        /// The order is stop, then packet count, then averaging, with the values for the last two
        /// taken from configFile.
        /// </summary>
        public static void init()
        {
            qS.byteArray = new byte[StructQueue.qRecordWidth];
            sendStopCmd();
            System.Threading.Thread.Sleep(1000);
            sendPktCmd(configFile.flbbPkt);
            System.Threading.Thread.Sleep(1000);
            sendAveCmd(configFile.flbbAve);
        }

        private static void sendPktCmd(int numPkt)
        {
            // sbTemp is used twice: first for the log line, e.g. "Sending FLBB pkt command: $pkt
            // 4" plus a line end, then for the bare command.
            sbTemp.Clear();
            sbTemp.Append(pktCmdHeader);
            sbTemp.Append(": ");
            sbTemp.Append(pktCmd);
            sbTemp.AppendLine(numPkt.ToString());
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            // The byte count comes from the character count, which matches only for ASCII text;
            // the array is cleared first so a shorter line leaves no tail from the previous
            // record.
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.FLBB;
            qS.timeStamp = DateTime.Now;
            lock (FLBBLock)
            { Program.sQueue.Enqueue(qS); }
            // The same buffer is rebuilt to hold only the command text, without the log header.
            sbTemp.Clear();
            sbTemp.Append(pktCmd);
            sbTemp.AppendLine(numPkt.ToString());
            Array.Clear(txBytes, 0, txBytes.Length);
        }
        private static void sendAveCmd(int numAve)
        {
            sbTemp.Clear();
            sbTemp.Append(aveCmdHeader);
            sbTemp.Append(": ");
            sbTemp.Append(aveCmd);
            sbTemp.AppendLine(numAve.ToString());
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), qS.byteArray, sbTemp.Length);
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.FLBB;
            qS.timeStamp = DateTime.Now;
            lock (FLBBLock)
            { Program.sQueue.Enqueue(qS); }
            sbTemp.Clear();
            sbTemp.Append(aveCmd);
            sbTemp.AppendLine(numAve.ToString());
            // txBytes is cleared first so it ends up holding only the ave command and its line
            // end, zero-padded out to 64 bytes.
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
        }
        private static void sendStopCmd()
        {
            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            // Only the header text is logged here; the stopCmd bytes themselves are not part of
            // the record.
            Array.Copy(Encoding.UTF8.GetBytes(stopCmdHeader), qS.byteArray, stopCmdHeader.Length);
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.FLBB;
            qS.timeStamp = DateTime.Now;
            lock (FLBBLock)
            { Program.sQueue.Enqueue(qS); }
        }
        public static void sendRunCmd()
        {
            // The receive handler fills the same record, so it is filled under the lock too.
            lock (FLBBLock)
            {
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(runCmdHeader), qS.byteArray, runCmdHeader.Length);
                qS.state = Program.CPFState;
                qS.qRecordType = StructQueue.QRecordType.FLBB;
                qS.timeStamp = DateTime.Now;
                Program.sQueue.Enqueue(qS);
            }
        }
        private static void FLBBDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // A batch is accepted only while it fits with margin. For example, with messageIndex
            // 1900 and bytesToRead 120, the sum plus 50 is 2070, which is not below 2048, so the
            // overrun branch runs instead.
            if ((bytesToRead + messageIndex + 50) < ehBufferSize)
            {
                try
                {
                }
                catch
                {
                    Debug.Print("FLBB Read Exception");
                }
                for (int i = 0; i < bytesToRead; i++)
                {
                    messageBytes[messageIndex] = bytesRead[i];
                    // Slot 0 only waits for the '/'; the LF test and the index step start at slot 1.
                    if (messageIndex == 0)
                    {
                        // Bytes before a '/' are dropped: the index stays 0, so the next byte
                        // overwrites slot 0.
                        if (messageBytes[0] == STX)
                            messageIndex++;
                    }
                    else if (messageBytes[messageIndex] == ETX) //Reached end of message.
                    {
                        lock (FLBBLock)
                        {
                            qS.timeStamp = DateTime.Now;
                            qS.state = Program.CPFState;
                            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                            // messageIndex - 1 bytes are copied, which drops the byte before the
                            // LF; for "/ab\r\n", index is 4 and "/ab" is copied.
                            Array.Copy(messageBytes, qS.byteArray, messageIndex - 1);
                            qS.qRecordType = StructQueue.QRecordType.FLBB;
                            Program.sQueue.Enqueue(qS);
                        }
                        // messageNum counts completed messages and is never reset here.
                        messageNum++;
                        messageIndex = 0;
                        // Clearing the buffer means the next message starts from zeros, so no
                        // bytes from the previous one remain.
                        Array.Clear(messageBytes, 0, messageBytes.Length);
                    }
                    else
                    {
                        messageIndex++; //increment message index.
                    }
                } //end for loop
            }
            else
            {
                lock (FLBBLock)
                {
                    // The error record is built as the header text, then the partial message
                    // bytes, then zero padding.
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    Array.Copy(errorHeader, qS.byteArray, errorHeader.Length);
                    // The partial message follows the error header, as much of it as fits.
                    Array.Copy(messageBytes, 0, qS.byteArray, errorHeader.Length, Math.Min(messageIndex, qS.byteArray.Length - errorHeader.Length));
                    qS.timeStamp = DateTime.Now;
                    qS.state = Program.CPFState;
                    qS.qRecordType = StructQueue.QRecordType.FLBB;
                    Program.sQueue.Enqueue(qS);
                }
                // The overrun message is dropped; the next one starts again at slot 0.
                messageIndex = 0;
            }
        }
    }
}
