using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace norveRio
{
    /// <summary>
    /// Sends one request to the domains of a set in turn until a reply passes successStatus (any
    /// reply when it is null). A refused connection, a timeout or a rejected status moves on to the
    /// next domain. Failures are logged, never thrown; the context keeps the last try's reply.
    /// </summary>
    public static class wHttpClient
    {
        private static readonly HttpClient client = new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        /// <summary>
        /// GET without a body; a form POST for context.requestContent; a JSON POST for body.
        /// </summary>
        public static async Task request(string scheme, wDomainSet domainSet, string pathAndQuery, Func<HttpStatusCode, bool>? successStatus, wHttpClientContext context, object? body = null)
        {
            foreach (string domain in domainSet.getOrder())
            {
                var uri = new Uri(scheme + "://" + domain + pathAndQuery);

                context.requestUri = uri;
                context.responseStatusCode = 0;
                context.responseContentBytes = null;
                context.responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

                using var message = new HttpRequestMessage(context.requestContent == null && body == null ? HttpMethod.Get : HttpMethod.Post, uri);

                if (context.requestContent != null)
                {
                    message.Content = new StringContent(context.requestContent, Encoding.UTF8, "application/x-www-form-urlencoded");
                }
                else if (body != null)
                {
                    message.Content = new StringContent(wJson.serialize(body, false) ?? "null", Encoding.UTF8, "application/json");
                }

                foreach (var header in context.requestHeaders)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                try
                {
                    using var cancel = new CancellationTokenSource(context.requestTimeout);
                    using HttpResponseMessage response = await client.SendAsync(message, cancel.Token);

                    context.responseStatusCode = response.StatusCode;
                    context.responseHeaders = response.Headers.ToDictionary(i => i.Key, i => i.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
                    context.responseContentBytes = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                }
                catch (Exception e)
                {
                    wLogger.log(e, $"[wHttpClient] Request failed. (uri={uri})");
                    context.responseStatusCode = 0;
                    continue;
                }

                if (successStatus == null || successStatus(context.responseStatusCode))
                {
                    domainSet.setAnswered(domain);
                    return;
                }
            }
        }
    }
}
