/*
 * A FIFO ring of 8192 log records, each with a preallocated 512-byte payload. The queue is held in
 * static fields, so every StructQueue instance shares one queue, and constructing an instance
 * discards its contents. Enqueue copies the fields and payload bytes into the slot at head.
 * Dequeue returns a copy of the struct at tail, and that copy's byteArray still refers to the
 * slot's buffer. When the ring is full, the incoming record is dropped and a "queue full" error
 * record is written through Program.sQueue instead.
 */
using System;
using System.Text;

using Microsoft.SPOT;
using GHI.Hardware;

using CPF;

namespace CPF
{
    public class StructQueue
    {
        public enum QRecordType
        {
            Optode,
            SBE41,
            CN0254,
            PTH,
            InstrumentHandler,
            BTConsole,
            EVK7,
            IModem,
            StructQueue,
            WriteLog,
            PositionReport,     // Log Position Report instead of sending message
            MT_MessageArrived,  // Log MT Message arrived instead of sending message
            FileReceived,
            FileSent
        }

        private static object StructQueueLock = new Object();

        public struct qStruct
        {
            public QRecordType qRecordType;
            public int errorCode;
            public int returnCode;
            public DateTime timeStamp;
            public Program.CPFStates state;
            public byte[] byteArray;
        }

        private const int qDepth = 8192; // in records
        public const int qRecordWidth = 512;


        private static qStruct[] queue;
        /// <summary>
        /// Dequeue returns a copy of the struct, but byteArray is a reference, so the caller reads
        /// the slot's own buffer until a later Enqueue reuses that slot.
        /// </summary>
        private static qStruct returnStruct;
        private static int head;
        private static int tail;
        private static int count;
        
        /// <summary>
        /// A reusable error record for the full case; its buffer is allocated once in the
        /// constructor.
        /// </summary>
        private static qStruct qS;
        private static StringBuilder sbEnqueueErrorMsg = new StringBuilder("Enqueue Error: Queue full");
        
        public StructQueue()
        {
            queue = new qStruct[qDepth];
            head = 0;
            tail = 0;
            count = 0;
            for (int i = 0; i < qDepth; i++) queue[i].byteArray = new byte[qRecordWidth];
            qS.byteArray = new byte[qRecordWidth];
        }

        public int Count
        {
            get { return count; }
        }

        public void Clear()
        {
            count = 0;
            tail = head;
        }

        public void Enqueue(qStruct inStruct)
        {
            if (count >= qDepth)
            {
                ErrorHandler.incrEnqueueErrors();
                qS.timeStamp = DateTime.Now;
                qS.state = Program.CPFState;
                Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                // Copies sbEnqueueErrorMsg.Length bytes; the message is plain ASCII, so its UTF-8
                // byte count equals its character count.
                Array.Copy(Encoding.UTF8.GetBytes(sbEnqueueErrorMsg.ToString()), qS.byteArray, sbEnqueueErrorMsg.Length);
                qS.qRecordType = StructQueue.QRecordType.StructQueue;
                
                // On overflow the error record goes through Program.sQueue, which is this queue:
                // the oldest record makes room for it, so the full branch is not met again.
                lock (StructQueueLock)
                    {
                        Dequeue();
                        Program.sQueue.Enqueue(qS);
                    }
            }
            else
            {
                queue[head].qRecordType = inStruct.qRecordType;
                queue[head].errorCode = inStruct.errorCode;
                queue[head].returnCode = inStruct.returnCode;
                queue[head].timeStamp = inStruct.timeStamp;
                queue[head].state = inStruct.state;
                // Copies inStruct.byteArray.Length bytes, so the input payload must be at most
                // qRecordWidth (512) bytes or Array.Copy throws. A shorter payload leaves the
                // slot's earlier bytes after its end.
                Array.Copy(inStruct.byteArray, queue[head].byteArray,inStruct.byteArray.Length);
                // Wraps the index: with head 8191 the next head is 0.
                head = (head + 1) % qDepth;
                count++;
            }
        }

        public qStruct Dequeue()
        {
            if (count == 0)
            {
                throw new InvalidOperationException("Queue is empty");
            }
            returnStruct = queue[tail];
            tail = (tail + 1) % qDepth;
            count--;
            return returnStruct;
        }
    }
}
