/*
 * Holds bytes in one 512-byte array, with a read position (head) and a write position (tail); the
 * content is the bytes between them. Constructors and Append overloads write at the tail, after
 * CheckCapacity makes sure tail plus the new count stays within 512, and throw NotEnoughCapacity
 * otherwise. The Deref methods and Advance move the head forward to consume bytes, which shrinks
 * Length. Equality, hashing and ToString read only the head-to-tail range, so two instances
 * compare by content wherever that range sits in their arrays. Chars become bytes by a cast,
 * keeping the low 8 bits.
 */
using System;

namespace CPF
{
    public class ByteString
    {
        public const int DefaultCapacity = 512;

        protected byte[] _internalBuffer;
        protected int _head;
        protected int _tail;
        private int _capacity;

        /// <summary>
        /// Compares lengths first, then walks both ranges from their own heads. It returns true
        /// only when the walk reaches Length, so two empty strings are equal.
        /// </summary>
        private static bool strcmp(ByteString lhs, ByteString rhs)
        {
            if (lhs.Length != rhs.Length)
                return false;

            int i = 0;
            while (i < lhs.Length && lhs._internalBuffer[lhs._head + i] == rhs._internalBuffer[rhs._head + i])
                i++;

            return i == lhs.Length;
        }

        /// <summary>
        /// Count of unread bytes: for example, head 3 and tail 10 give 7.
        /// </summary>
        public int Length
        {
            get { return _tail - _head; }
        }

        public int Available
        {
            get { return _internalBuffer.Length - Length; }
        }

        public int Capacity
        {
            get { return _capacity; }
            private set { _capacity = value; }
        }

        /// <summary>
        /// Resets both positions and swaps in a fresh 512-byte array, so earlier bytes are dropped,
        /// not overwritten. Returns this so calls can be chained.
        /// </summary>
        public ByteString Clear()
        {
            _head = 0;
            _tail = 0;
            _internalBuffer = new byte[DefaultCapacity];
            return this;
        }

        public ByteString()
        {
            Clear();
        }

        /// <summary>
        /// Stores the single byte at index 0, so Length starts at 1; a fresh 512-byte array always
        /// has room for it.
        /// </summary>
        public ByteString(byte ch)
        {
            Clear();
            _internalBuffer[_tail++] = ch;
        }

        /// <summary>
        /// Clear leaves the tail at 0, so the loop copies every input byte. An array longer than
        /// 512 throws NotEnoughCapacity before any byte is copied.
        /// </summary>
        public ByteString(byte[] bytes)
        {
            Clear();
            CheckCapacity(bytes.Length);

            int index = 0;
            while (_tail < bytes.Length)
                _internalBuffer[_tail++] = bytes[index++];
        }

        /// <summary>
        /// Each char is cast to a byte, so only its low 8 bits survive. 'A' (65) stays 65, while a
        /// char above 255 loses its high byte.
        /// </summary>
        public ByteString(string s)
        {
            Clear();
            CheckCapacity(s.Length);

            char[] chars = s.ToCharArray();
            int index = 0;
            while (_tail < s.Length)
                _internalBuffer[_tail++] = (byte)chars[index++];
        }

        public byte this[int i]
        {
            get
            {
                if (i < 0 || i > Length)
                    throw new IndexOutOfRange();
                return _internalBuffer[i];
            }
            set
            {
                if (i < 0 || i > Length)
                    throw new IndexOutOfRange();
                _internalBuffer[i] = value;
            }
        }

        /// <summary>
        /// Returns the backing array field itself, so writes through it change this instance. Use
        /// Begin and End to find the valid range.
        /// </summary>
        public byte[] AddressOf()
        {
            return _internalBuffer;
        }

        /// <summary>
        /// Reads the byte at the head without moving it.
        /// </summary>
        public byte Deref()
        {
            if (_head < 0 || _head > _tail)
                throw new IndexOutOfRange();
            return _internalBuffer[_head];
        }

        /// <summary>
        /// Returns the head byte and then moves the head one step forward, consuming that byte.
        /// </summary>
        public byte DerefPostInc()
        {
            if (_head < 0 || _head > _tail)
                throw new IndexOutOfRange();
            return _internalBuffer[_head++];
        }

        /// <summary>
        /// Moves the head forward first, then returns the byte at the new position.
        /// </summary>
        public byte DerefPreInc()
        {
            if (_head < 0 || _head > _tail)
                throw new IndexOutOfRange();
            return _internalBuffer[++_head];
        }

        /// <summary>
        /// Moves the head by the amount given; a negative amount moves it back over earlier bytes.
        /// </summary>
        public void Advance(int amount)
        {
            _head += amount;
        }

        public static bool operator ==(ByteString lhs, ByteString rhs)
        {
            return strcmp(lhs, rhs);
        }

        public static bool operator !=(ByteString lhs, ByteString rhs)
        {
            return !strcmp(lhs, rhs);
        }

        public override bool Equals(object obj)
        {
            if (obj is ByteString)
                return this == (ByteString)obj;
            return false;
        }

        /// <summary>
        /// Folds each content byte in order as hash*31+byte, starting from 17, so equal contents
        /// give equal hashes, as Equals needs. One byte of 5 gives 17*31+5 = 532.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            for (int i = 0; i < Length; i++)
                hash = hash * 31 + _internalBuffer[_head + i];
            return hash;
        }

        public ByteString Append(string s)
        {
            CheckCapacity(s.Length);

            char[] chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                _internalBuffer[_tail++] = (byte)chars[i];

            return this;
        }

        /// <summary>
        /// Copies the first length bytes of the array. The capacity check runs before any write, so
        /// an append that is too long leaves the string unchanged.
        /// </summary>
        public ByteString Append(byte[] bytes, int length)
        {
            CheckCapacity(length);

            for (int i = 0; i < length; i++)
                _internalBuffer[_tail++] = bytes[i];

            return this;
        }

        public ByteString Append(byte ch)
        {
            CheckCapacity(1);
            _internalBuffer[_tail++] = ch;
            return this;
        }

        public ByteString Append(char ch)
        {
            CheckCapacity(1);
            _internalBuffer[_tail++] = (byte)ch;
            return this;
        }

        /// <summary>
        /// Copies only the other instance's head-to-tail range, not its whole array.
        /// </summary>
        public ByteString Append(ByteString s)
        {
            CheckCapacity(s.Length);

            for (int i = 0; i < s.Length; i++)
                _internalBuffer[_tail++] = s._internalBuffer[s._head + i];

            return this;
        }

        public byte[] GetByteArray()
        {
            return _internalBuffer;
        }

        /// <summary>
        /// Widens each content byte back to a char, the reverse of the cast in the string
        /// constructor and Append.
        /// </summary>
        public override string ToString()
        {
            char[] chars = new char[Length];
            for (int i = 0; i < Length; i++)
                chars[i] = (char)_internalBuffer[_head + i];
            return new string(chars);
        }

        /// <summary>
        /// Begin and End give the head and tail indexes into the array returned by AddressOf or
        /// GetByteArray.
        /// </summary>
        public int Begin()
        {
            return _head;
        }

        public int End()
        {
            return _tail;
        }

        private void InternalExpandBuffer()
        {
            Capacity *= 2;

            byte[] expanded = new byte[Capacity];
            for (int i = 0; i < _internalBuffer.Length; i++)
                expanded[i] = _internalBuffer[i];

            _internalBuffer = expanded;
        }

        private void CheckCapacity(int additionalLength)
        {
            // The limit is the fixed DefaultCapacity of 512, measured against the tail, where the
            // next byte is written, not the Capacity property.
            if (_tail + additionalLength > DefaultCapacity)
                throw new NotEnoughCapacity();
        }

        /// <summary>
        /// Thrown by CheckCapacity when a write would go past 512 bytes.
        /// </summary>
        public class NotEnoughCapacity : Exception
        {
            public NotEnoughCapacity()
            {
            }
        }

        /// <summary>
        /// Thrown by the Deref methods and the indexer when their position check fails.
        /// </summary>
        public class IndexOutOfRange : Exception
        {
            public IndexOutOfRange()
            {
            }
        }
    }
}
