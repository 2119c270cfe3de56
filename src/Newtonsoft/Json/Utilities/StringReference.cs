/*
 * Describes a slice of a character array by start index and length without copying any characters;
 * ToString builds a new string from just that slice, and only when called.
 */
namespace Newtonsoft.Json.Utilities
{
    internal struct StringReference
    {
        private readonly char[] _chars;
        private readonly int _startIndex;
        private readonly int _length;

        public char[] Chars
        {
            get { return _chars; }
        }

        public int StartIndex
        {
            get { return _startIndex; }
        }

        public int Length
        {
            get { return _length; }
        }

        /// <summary>
        /// No range check here, so a bad start or length only throws when ToString builds the
        /// string.
        /// </summary>
        public StringReference(char[] chars, int startIndex, int length)
        {
            _chars = chars;
            _startIndex = startIndex;
            _length = length;
        }

        public override string ToString()
        {
            return new string(_chars, _startIndex, _length);
        }
    }
}
