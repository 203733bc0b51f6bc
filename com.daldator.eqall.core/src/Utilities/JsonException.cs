using System;

namespace com.daldator.eqall.core.Utilities
{
    /// <summary>
    /// A failed JSON web request (provisioning). RequestUri is the URI that was asked for;
    /// InnerException holds the WebException of an HTTP error.
    /// </summary>
    public class JsonException : Exception
    {
        public JsonException(ExceptionType type, string requestUri, string message, Exception inner = null)
            : base(message, inner)
        {
            jsonExceptionType = type;
            RequestUri = requestUri;
        }

        public ExceptionType jsonExceptionType { get; }
        public string RequestUri { get; }
    }
}
