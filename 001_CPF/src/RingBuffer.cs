/*
 * Stores bytes in a fixed circular array. Write advances a write index, while Read, Discard and
 * PushBack move a read index, both wrapping modulo _size. Equal indices mean empty, and one slot
 * always stays unused so that full differs from empty.
 */
using System;

namespace CPF
{
    public class RingBuffer
    {
        public readonly int _size; //gets or sets buffersize
        private byte[] _buffer;
        private int _readPos = 0;
        private int _writePos = 0;

        public void Clear()
        {
            _writePos = 0;
            _readPos = 0;
        }
        public RingBuffer(int Size)
        {
            _size = Size;
            _buffer = new byte[_size];
            Clear();
        }

        public bool IsEmpty()
        {
            return _readPos == _writePos ? true : false ;
        }

        public int Count
        {
            get
            {
                int ct = _writePos - _readPos;
                // A wrapped write index makes the difference negative: with _size 8, write 1 and
                // read 6 give -5, plus 8 is 3.
                if (ct < 0) ct += _size;
                return ct;
            }
        }

        public void Write(byte[] data)
        {
            foreach (byte d in data) Write(d);
        }

        public void Write(byte[] data, int size)
        {
            for (int i = 0; i < size; i++) Write(data[i]);
        }

        public void Write(byte[] data, int offset, int size)
        {
            for (int i = 0; i < size; i++) Write(data[offset + i]);
        }

        /// <summary>
        /// Holds at most _size - 1 bytes: with _size 4 and read at 0, a write at index 3 finds (3 +
        /// 1) % 4 == 0 and throws.
        /// </summary>
        public void Write(byte data)
        {
            // The full check comes before the byte is stored, so a full buffer keeps its unread
            // data.
            if (_readPos == (_writePos + 1) % _size) throw new Exception("Buffer full");
            _buffer[_writePos] = data;
            _writePos = (_writePos + 1) % _size;
        }

        public byte Peek()
        {
            return _buffer[_readPos];
        }

        public byte Read()
        {
            int tmp = _readPos;
            _readPos = (_readPos + 1) % _size;
            return _buffer[tmp];
        }

        public void PushBack(byte data)
        {
            // Adding _size before the modulo keeps the index non-negative when it is 0.
            _readPos = (_readPos - 1 + _size) % _size;
            _buffer[_readPos] = data;
        }

        public void Read(byte[] buffer, int offset, int len)
        {
            for (int i = 0; i < len; i++) buffer[i + offset] = this.Read();
        }

        public void Discard(int bytes)
        {
            if (Count < bytes) bytes = Count;
            _readPos = (_readPos + bytes) % _size;
        }
    }
}
