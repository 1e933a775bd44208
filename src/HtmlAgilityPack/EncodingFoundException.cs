/*
 * Exception whose only payload is an Encoding, given at construction and exposed read-only through
 * the Encoding property.
 */
using System;
using System.Text;

namespace HtmlAgilityPack
{
    internal class EncodingFoundException : Exception
    {
        private Encoding _encoding;

        internal EncodingFoundException(Encoding encoding)
        {
            _encoding = encoding;
        }

        /// <summary>
        /// The found encoding
        /// </summary>
        internal Encoding Encoding
        {
            get { return _encoding; }
        }
    }
}
