using System;

namespace GaltaLia
{
    /// <summary>
    /// Thrown by every engine when the password is missing or does not open the data;
    /// Extractor.RunCore catches it and asks for another one.
    /// </summary>
    public class WrongPasswordException : Exception
    {
        public WrongPasswordException() : base("암호가 맞지 않습니다") { }
    }
}
