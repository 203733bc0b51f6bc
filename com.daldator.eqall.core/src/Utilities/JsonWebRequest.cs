using com.daldator.eqall.core.Model;
using log4net;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace com.daldator.eqall.core.Utilities
{
    /// <summary>
    /// Fetches a line's configuration (JSON) from the provisioning server.
    /// </summary>
    public static class JsonWebRequest
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JsonWebRequest));

        /// <summary>
        /// GETs the URI and parses the answer into a QxConfig. A 404 answer means the server does
        /// not know the line: LineNotFoundException, without the WebException inside, so it is
        /// not taken for a protocol error. Any other failure to fetch is FetchFailed with the
        /// WebException inside, and an answer that does not parse is InvalidData.
        /// </summary>
        public static async Task<QxConfig> MakeConfigurationWebRequestAsync(string uri)
        {
            string json;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.Accept = "application/json";
                using (var response = await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException we)
            {
                LOG.Error($"Configuration request {uri} failed: {we.Message}");
                if ((we.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new JsonException(ExceptionType.LineNotFoundException, uri, we.Message, null);
                }
                throw new JsonException(ExceptionType.FetchFailed, uri, we.Message, we);
            }
            catch (Exception ex) when (ex is UriFormatException || ex is NotSupportedException || ex is ArgumentNullException)
            {
                throw new JsonException(ExceptionType.FetchFailed, uri, ex.Message, ex);
            }
            try
            {
                return new JavaScriptSerializer().Deserialize<QxConfig>(json);
            }
            catch (Exception ex)
            {
                LOG.Error($"Configuration from {uri} is not valid: {ex.Message}");
                throw new JsonException(ExceptionType.InvalidData, uri, ex.Message, ex);
            }
        }
    }
}
