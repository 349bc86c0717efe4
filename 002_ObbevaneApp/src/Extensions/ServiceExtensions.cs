/*
 * Wraps HttpClient.GetAsync with a bounded retry when a request is canceled.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Obbevan.eApp.Extensions
{
    public static class ServiceExtensions
    {
        /// <summary>
        /// There are at most three attempts, spaced 3 seconds apart, while TaskCanceledException
        /// keeps occurring. A WebException, or a third cancellation, returns null, so callers must
        /// handle null. If the token itself is canceled during the delay, that exception leaves the
        /// method.
        /// </summary>
        public static async Task<HttpResponseMessage> ControlledGetAsync(this HttpClient client, string requestUri, CancellationToken token, int retry = 0)
        {
            HttpResponseMessage response = null;
            try
            {
                response = await client.GetAsync(requestUri, token);
            }
            catch (WebException)
            {
            }
            catch (TaskCanceledException e)
            {
                if (retry < 2)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                    return await client.ControlledGetAsync(requestUri, token, retry + 1);
                }
            }
            return response;
        }
    }
}
