// Create a StringBuilder queue with minimal memory footprint for log data.
// Tuned to work with logger.cs only, not for general purpose.

using System;
using System.Text;

using GHI.Hardware;
using Microsoft.SPOT;

namespace CPF
{
    /// <summary>
    /// A fixed ring of 512 StringBuilders, each preallocated by init, used as a FIFO of text.
    /// Enqueue copies the caller's text into the slot at head, and Dequeue copies the slot at tail
    /// into the single shared sbTemp, so nothing is allocated after init. init must run before the
    /// first Enqueue, because the slots start out null. Each Dequeue overwrites the builder
    /// returned by the previous one, so callers must use its text before dequeuing again.
    /// </summary>
    public static class SBQue
    {
        private const int defaultCapacity = 512;
        private const int defaultMessageLength = 256;
        
        static StringBuilder[] que = new StringBuilder[defaultCapacity];
        static StringBuilder sbTemp = new StringBuilder(defaultMessageLength);
        
        /// <summary>
        /// Only used as the loop counter in init.
        /// </summary>
        static int i = 0;
        static int head = 0;
        static int tail = 0;
        static int count = 0;
        static int capacity = defaultCapacity;
                
        public static void init()
        {
         for (i = 0; i < defaultCapacity; i++) {
             que[i] = new StringBuilder(defaultMessageLength);
         }
        }
        
        public static void Enqueue(StringBuilder sbIn)
        {
            if (count >= capacity) {
                throw new InvalidOperationException("Queue is full");
            }
            
            // The slot's builder is reused rather than replaced, so its text is cleared before the
            // copy.
            que[head].Clear();
            que[head].Append(sbIn);
            head = (head + 1) % capacity;
            count++;
        }
        
        public static StringBuilder Dequeue()
        {
            if ( count == 0 ) {
                throw new InvalidOperationException("Queue is empty");
            }
            
            sbTemp.Clear();
            sbTemp.Append(que[tail]);
            tail = (tail + 1) % capacity;
            count--;
            return sbTemp;
        }

        public static int Count
        {
            get { return count; }
        }
        
        public static void Clear()
        {
            // Drops all records by moving tail up to head; the slot builders and their text stay
            // in place for reuse.
            count = 0;
            tail = head;
            
        }
    }
}
