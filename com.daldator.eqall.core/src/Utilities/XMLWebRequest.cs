/*
 * Sends a JSON body by HTTP POST and turns the XML answer into an object of the caller's type.
 * Fetching and parsing have separate catches, so the xmlExceptionType of the thrown XmlException
 * tells a caller which step failed. That XmlException is the project's own class, not the one in
 * System.Xml. Each failure is logged before it is thrown.
 */
using log4net;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace com.daldator.eqall.core.Utilities
{
    /// <summary>
    /// POSTs a JSON body and reads an XML answer (the phonebook download).
    /// </summary>
    public static class XMLWebRequest
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(XMLWebRequest));

        /// <summary>
        /// A failure to fetch is an XmlException of type FetchFailed, an answer that does not
        /// parse into T one of type InvalidData.
        /// </summary>
        public static async Task<T> MakePostWebRequestAsync<T>(string uri, string body)
        {
            // A null body is sent as an empty one, with a ContentLength of 0.
            byte[] content = Encoding.UTF8.GetBytes(body ?? string.Empty);
            string xml;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/xml";
                // This is set before the request stream is opened, and it must equal the number of
                // bytes written below.
                request.ContentLength = content.Length;
                // Disposing the stream ends the body before the response is requested.
                using (var stream = await request.GetRequestStreamAsync())
                {
                    await stream.WriteAsync(content, 0, content.Length);
                }
                using (var response = await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    xml = await reader.ReadToEndAsync();
                }
            }
            catch (Exception ex) when (ex is WebException || ex is UriFormatException || ex is NotSupportedException)
            {
                LOG.Error($"Request {uri} failed: {ex.Message}");
                throw new XmlException(ExceptionType.FetchFailed, ex.Message, ex);
            }
            try
            {
                using (var reader = new StringReader(xml))
                {
                    // XmlSerializer reports malformed or mismatched XML as an
                    // InvalidOperationException, which is what the catch below turns into
                    // InvalidData.
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (InvalidOperationException ex)
            {
                LOG.Error($"Answer of {uri} is not valid: {ex.Message}");
                throw new XmlException(ExceptionType.InvalidData, ex.Message, ex);
            }
        }
    }
}
