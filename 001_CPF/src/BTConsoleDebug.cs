/*
 * Debug-mode console: outgoing lines go to the debugger output instead of a port. An upload
 * request is answered by queueing a fixed refusal text as a BTConsole record on Program.sQueue.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Hardware;

namespace CPF
{
    class BTConsoleDebug : BTConsole
    {
        
        static StructQueue.qStruct qS;
        static readonly Object BTLock = new Object();
        static StringBuilder sbWaiting = new StringBuilder("Can't upload data file in Debug Mode");
        public override void OpenConsolePort()
        {
            // The record buffer is allocated here, so OpenConsolePort must run before
            // uploadDataFile or the copy below has no array to write into.
            qS.byteArray = new byte[StructQueue.qRecordWidth];
        }
        public override void detachEventHandler()
        { }
        public override void uploadDataFile(StringBuilder uploadFileName)
        {
            Debug.Print("Can't upload data file in Debug Mode");
            qS.timeStamp = DateTime.Now;
            qS.state = Program.CPFState;
            qS.qRecordType = StructQueue.QRecordType.BTConsole;
            // The length is taken in characters, which equals the byte count only because the
            // refusal text is plain ASCII.
            Array.Copy(Encoding.UTF8.GetBytes(sbWaiting.ToString()), qS.byteArray, sbWaiting.Length);
            lock (BTLock)
            { Program.sQueue.Enqueue(qS); }
        }
        public override void SendLine(StringBuilder sbLineToSend)
        {
            if (BTSend)
            {
                Debug.Print(sbLineToSend.ToString());
            }
        }
    }
}
