using System;

namespace Newtonsoft.Json.Utilities
{
    /// <summary>
    /// A growable char buffer. Position is the logical length, and setting it lower truncates
    /// without clearing the array.
    /// </summary>
    internal class StringBuffer
    {
        private static readonly char[] EmptyBuffer = new char[0];

        private char[] _buffer;
        private int _position;

        public int Position
        {
            get { return _position; }
            set { _position = value; }
        }
        
        public StringBuffer()
        {
            // This shares one empty array, and the first Append grows it.
            _buffer = EmptyBuffer;
        }

        public StringBuffer(int initalSize)
        {
            _buffer = new char[initalSize];
        }

        public void Append(char value)
        {
            // test if the buffer array is large enough to take the value
            if (_position == _buffer.Length)
            {
                EnsureSize(1);
            }
            // add the value to the buffer
            _buffer[_position++] = value;
        }

        public void Append(char[] buffer, int startIndex, int count)
        {
            // test if the buffer array is large enough to take the value
            if (_position + count >= _buffer.Length)
            {
                // The size check uses >=, so this also grows when the data would exactly fit.
                EnsureSize(count);
            }
            // add the value to the buffer
            Array.Copy(buffer, startIndex, _buffer, _position, count);
            _position += count;
        }

        public void Clear()
        {
            // Clear drops the array instead of keeping its capacity, so the next Append allocates
            // again.
            _buffer = EmptyBuffer;
            _position = 0;
        }

        /// <summary>
        /// The new capacity is twice the required size. For example, at position 10 appending 5,
        /// the new array holds 30 chars.
        /// </summary>
        private void EnsureSize(int appendLength)
        {
            // if the current size + the length of the string we want to add is
            // larger than the buffer then resize it
            char[] newBuffer = new char[(_position + appendLength) * 2];

            Array.Copy(_buffer, newBuffer, _position);

            _buffer = newBuffer;
        }

        public override string ToString()
        {
            return ToString(0, _position);
        }

        public string ToString(int start, int length)
        {
            return new string(_buffer, start, length);
        }

        /// <summary>
        /// Returns the live array. Contents past Position are stale, and a different array is used
        /// after growth or Clear.
        /// </summary>
        public char[] GetInternalBuffer()
        {
            return _buffer;
        }
    }
}
