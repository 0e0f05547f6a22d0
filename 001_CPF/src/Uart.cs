/*
 * Wraps a serial port opened at 8N1 with no handshake. The DataReceived handler drains the port in
 * chunks of up to 256 bytes into an 8192-byte RingBuffer. Available, GetChar, PushBackChar and
 * FlushIn read from that buffer while holding a lock on it, so their reads cannot interleave with
 * the handler's writes. The send methods write straight to the port, and SendLine appends CRLF.
 * Dispose closes the port once.
 */
using Microsoft.SPOT;
using System;

namespace CPF
{
    using System.IO.Ports;

    /// <summary>
    /// Serial Port class definition.
    /// </summary>
    internal class Uart : IDisposable
    {
        private SerialPort _uart;
        private RingBuffer _input_FIFO;
        private byte[] _readBuffer;
        private bool _disposed = false;
        private void dataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Eof events carry no data to read.
            if (e.EventType == SerialData.Eof)
                return;

            int count = _uart.BytesToRead;
            while (count > 0)
            {
                // Reads no more than _readBuffer's 256 bytes at a time.
                int read = _uart.Read(_readBuffer, 0, count > _readBuffer.Length ? _readBuffer.Length : count);
                // Takes the same lock as the reader methods below.
                lock (_input_FIFO)
                {
                    _input_FIFO.Write(_readBuffer, 0, read);
                }
                // BytesToRead is read again after each chunk, so bytes that arrive during the loop
                // are drained too; for example, 600 waiting bytes are read as 256, 256, 88.
                count = _uart.BytesToRead;
            }
        }

        /// <summary>
        /// Serial port associated with this.
        /// </summary>
        public readonly string SerialPort;

        /// <summary>
        /// Serial port is opened at this baud rate.
        /// </summary>
        public readonly int Baudrate;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="SerialPort">Serial port delivered by the runtime.</param>
        public Uart(string SerialPort, int Baudrate = 19200)
        {
            this.SerialPort = SerialPort;
            this.Baudrate = Baudrate;
            _input_FIFO = new RingBuffer(8192);
            _readBuffer = new byte[256];

            _uart = new SerialPort(SerialPort, Baudrate, Parity.None, 8, StopBits.One);
            _uart.Handshake = Handshake.None;

            // The handler is attached before Open, so data arriving as soon as the port opens is
            // captured.
            _uart.DataReceived += new SerialDataReceivedEventHandler(dataReceived);
            _uart.Open();
        }

        public void Dispose()
        {
            try
            {
                if (!_disposed)
                {
                    _uart.Close();
                    _uart.Dispose();
                }
            }
            finally
            {
                // Set in finally so that a Dispose whose Close throws still counts; a second call
                // does not try again.
                _disposed = true;
            }
        }

        public void SendLine(byte[] bytes)
        {
            _uart.Write(bytes, 0, bytes.Length);
            _uart.Write(IridiumStrings.CRLF, 0, IridiumStrings.CRLF.Length);
        }

        public void SendRawData(byte[] bytes, int offset, int count)
        {
            _uart.Write(bytes, offset, count);
        }

        public void SendNewLine()
        {
            _uart.Write(IridiumStrings.CRLF, 0, IridiumStrings.CRLF.Length);
        }

        public void SendEscape()
        {
            _uart.Write(IridiumStrings.AT_ESCAPE, 0, IridiumStrings.AT_ESCAPE.Length);
        }
        public bool Available()
        {
            lock (_input_FIFO)
            {
                return !_input_FIFO.IsEmpty();
            }
        }

        public byte GetChar()
        {
            lock (_input_FIFO)
            {
                return _input_FIFO.Read();
            }
        }
        public void PushBackChar(byte ch)
        {
            lock (_input_FIFO)
            {
                _input_FIFO.PushBack(ch);
            }
        }
        /// <summary>
        /// Discards only the bytes already moved into the ring buffer; bytes the handler has not
        /// yet read from the port still arrive afterwards.
        /// </summary>
        public void FlushIn()
        {
            lock (_input_FIFO)
            {
                _input_FIFO.Clear();
            }
        }
    }
}
