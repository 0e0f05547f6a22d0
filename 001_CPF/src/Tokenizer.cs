/*
 * Splits a ByteString into tokens, using any byte of a delimiter set as a separator; the default
 * set is space, tab, VT, LF, CR and FF. A single cursor advances through the buffer across calls
 * to Next. Set, SetString and SetDelimiter replace the state and rewind the cursor to the buffer's
 * Begin(). Next skips leading delimiters, then appends bytes up to the next delimiter or End() to
 * the caller's token.
 */
using Microsoft.SPOT;
using System.Text;

namespace CPF
{
    internal class Tokenizer
    {
        public Tokenizer()
        {
            _buffer = new ByteString();
            _token = new ByteString();
            _delimiters = new ByteString(_DEFAULT_DELIMITERS);
            _currentPosition = 0;
        }

        public Tokenizer(ByteString s)
        {
            _buffer = s;
            _token = new ByteString();
            _delimiters = new ByteString(_DEFAULT_DELIMITERS);
            _currentPosition = 0;
        }

        public Tokenizer(ByteString s, ByteString delimiters)
        {
            _buffer = s;
            _token = new ByteString();
            _delimiters = delimiters;
            _currentPosition = 0;
        }

        public void Set(ByteString s, ByteString delimiters)
        {
            _buffer = s;
            _delimiters = delimiters;
            _currentPosition = _buffer.Begin();
        }

        public void SetString(ByteString s)
        {
            _buffer = s;
            _currentPosition = _buffer.Begin();
        }

        public void SetDelimiter(ByteString delimiters)
        {
            _delimiters = delimiters;
            _currentPosition = _buffer.Begin();
        }

        public void Next(ref ByteString token)
        {
            if (_buffer.Length != 0)
            {
                // Only the internal _token is cleared; the caller's token is appended to, so it
                // must be emptied between calls. Once the cursor reaches End(), nothing is
                // appended.
                _token.Clear();
                skipDelimiters();
                while (_currentPosition != _buffer.End() && !isDelimiter(_buffer[_currentPosition]))
                {
                    token.Append(_buffer[_currentPosition++]);
                }
            }
            else
                token = null;

        }
        private void skipDelimiters()
        {
            while (_currentPosition != _buffer.End() && isDelimiter(_buffer[_currentPosition]))
                _currentPosition++;
        }

        private bool isDelimiter(byte ch)
        {
            int i = 0;
            // Linear scan of the set; for a tab with the default delimiters, i stops at 1, and 1
            // != 6 gives true.
            while (i < _delimiters.Length && ch != _delimiters[i])
                ++i;
            return i != _delimiters.Length;
        }

        private ByteString _buffer;
        private ByteString _token;
        private ByteString _delimiters;
        private int _currentPosition;
        private static readonly byte[] _DEFAULT_DELIMITERS = Encoding.UTF8.GetBytes(" \t\v\n\r\f");

    }

}
