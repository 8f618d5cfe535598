using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace norveRio
{
    /// <summary>
    /// One request for wHttpClient: what to send, and the reply of its last try.
    /// responseStatusCode stays 0 when no server answered.
    /// </summary>
    public class wHttpClientContext
    {
        internal readonly List<KeyValuePair<string, string?>> requestHeaders = new List<KeyValuePair<string, string?>>();
        internal Dictionary<string, string[]> responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Milliseconds for each try, reply body included.
        /// </summary>
        public int requestTimeout { get; set; } = 10000;

        /// <summary>
        /// A form body (a=b&amp;c=d); when set, the request is a form POST.
        /// </summary>
        public string? requestContent { get; set; }

        public Uri? requestUri { get; internal set; }
        public HttpStatusCode responseStatusCode { get; internal set; }
        public byte[]? responseContentBytes { get; internal set; }

        public string? responseContentStringUTF8 => responseContentBytes == null ? null : Encoding.UTF8.GetString(responseContentBytes);
        public string? responseContent => responseContentStringUTF8;
        public bool ok => responseStatusCode == HttpStatusCode.OK;

        public void addRequestHeader(string name, string? value)
        {
            requestHeaders.Add(new KeyValuePair<string, string?>(name, value));
        }

        public string? tryGetFirstResponseHeader(string name)
        {
            return responseHeaders.TryGetValue(name, out string[]? values) ? values.FirstOrDefault() : null;
        }
    }
}
