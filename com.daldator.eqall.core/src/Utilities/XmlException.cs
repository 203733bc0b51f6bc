using System;

namespace com.daldator.eqall.core.Utilities
{
    /// <summary>
    /// A failed XML web request (phone book).
    /// </summary>
    public class XmlException : Exception
    {
        public XmlException(ExceptionType type, string message, Exception inner = null)
            : base(message, inner)
        {
            xmlExceptionType = type;
        }

        public ExceptionType xmlExceptionType { get; }
    }
}
