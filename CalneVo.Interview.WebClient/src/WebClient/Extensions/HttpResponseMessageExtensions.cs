/*
 * Turns a non-success HttpResponseMessage into a SimpleHttpRequestException, in async and sync
 * forms. A status from 200 to 299 returns at once. Any other status disposes the content and then
 * throws.
 */
using CalneVo.Interview.WebClient.Exceptions;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace CalneVo.Interview.WebClient.Extensions
{
    public static class HttpResponseMessageExtensions
    {
        public static async Task EnsureSuccessStatusCodeExAsync(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            var responseString = await response.Content.ReadAsStringAsync();

            if (response.Content != null)
            {
                response.Content.Dispose();
            }

            // For example, a 503 with reason "Service Unavailable" gives "(503) Service
            // Unavailable".
            throw new SimpleHttpRequestException(response.StatusCode, $"({(int)response.StatusCode}) {response.ReasonPhrase}");
        }

        public static void EnsureSuccessStatusCodeEx(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            var responseString = string.Empty;

            if (response.Content != null)
            {
                response.Content.Dispose();
            }

            // responseString is still empty here, so a 404 gives "(404) Not Found " with a
            // trailing space.
            throw new SimpleHttpRequestException(response.StatusCode, $"({(int)response.StatusCode}) {response.ReasonPhrase} {responseString}");
        }
    }
}
