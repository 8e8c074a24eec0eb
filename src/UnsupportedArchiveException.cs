/*
 * Signals an archive format or method the reader cannot decode.
 */
using System;

namespace GaltaLia
{
    public class UnsupportedArchiveException : Exception
    {
        public UnsupportedArchiveException(string m) : base(m) { }
    }
}
