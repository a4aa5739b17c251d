/*
 * Sends GET and POST requests relative to a base URL fixed at construction and returns the status
 * code and body text as a pair, without turning non-success codes into errors. Each call builds
 * and disposes its own underlying client through CreateClient, so the timeout can differ per call
 * and no connection is kept between calls. Any failure, including argument checks, is caught and
 * rethrown as an ApiException. Its kind is ServerNotFound when a WebException with ConnectFailure
 * sits anywhere in the exception chain, and UnknownHttpError otherwise, with request details added
 * to its Data.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.IO;

namespace Zennorio.Core.Api
{
    public class HttpClient : IHttpClient
    {
        /// <summary>
        /// Used whenever a caller passes a null timeout.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

        public HttpClient(string _baseUrl)
        {
            // A null base URL stays null, so new Uri(baseUrl) in CreateClient throws on every
            // request, which callers receive as an UnknownHttpError ApiException.
            baseUrl = _baseUrl?.Trim();
        }

        /// <summary>
        /// Searches depth-first: the exception itself, then each inner exception of an
        /// AggregateException in order, then the InnerException chain, returning null if nothing
        /// matches. Example: for AggregateException wrapping HttpRequestException wrapping
        /// WebException, the aggregate branch recurses into HttpRequestException, whose
        /// InnerException then matches.
        /// </summary>
        private static TException FindFirstExceptionOfType<TException>(Exception exception) where TException : Exception
        {
            if (exception == null)
            {
                return null;
            }

            if (exception is TException tex)
            {
                return tex;
            }

            var aex = exception as AggregateException;
            if (aex != null && aex.InnerException != null)
            {
                for (var i = 0; i < aex.InnerExceptions.Count; ++i)
                {
                    var innerTex = FindFirstExceptionOfType<TException>(aex.InnerExceptions[i]);
                    if (innerTex != null)
                    {
                        return innerTex;
                    }
                }
            }

            // For non-aggregate exceptions this walks the plain inner chain and yields null once
            // it runs off the end.
            return FindFirstExceptionOfType<TException>(exception.InnerException);
        }

        /// <summary>
        /// Writes diagnostic entries into the caught exception's Data, not into the ApiException
        /// built later, and reports whether the failure was a connection failure.
        /// </summary>
        private static void AddErrorDetails(Exception exception, out bool serverNotFound)
        {
            serverNotFound = false;
            var se = FindFirstExceptionOfType<SocketException>(exception);
            if (se != null)
            {
                exception.Data.Add("SocketErrorCode", se.SocketErrorCode.ToString());
            }

            var we = FindFirstExceptionOfType<WebException>(exception);
            if (we != null)
            {
                exception.Data.Add("Status", we.Status.ToString());
                // Only ConnectFailure counts as server-not-found; a SocketException found without
                // a WebException leaves the flag false.
                serverNotFound = (we.Status == WebExceptionStatus.ConnectFailure);
            }
        }

        private System.Net.Http.HttpClient CreateClient(TimeSpan? timeout)
        {
            var actualTimeout = timeout ?? DefaultTimeout;
            // Zero or negative timeouts are rejected; since this runs inside the callers' try
            // blocks, it reaches them as an UnknownHttpError ApiException.
            if (actualTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentException("Invalid timeout!");
            }
            var client = new System.Net.Http.HttpClient
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = actualTimeout
            };
            return client;
        }

        private readonly string baseUrl;
        /// <summary>
        /// Encodes string bodies without a byte-order mark, so the sent bytes start directly with
        /// the content.
        /// </summary>
        private readonly UTF8Encoding Utf8WithoutBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        public async Task<Tuple<HttpStatusCode, string>> GetAsync(string requestPath, TimeSpan? timeout = null)
        {
            try
            {
                if (string.IsNullOrEmpty(requestPath) || requestPath[0] != '/')
                {
                    throw new ArgumentException("Invalid API format! (empty or missing leading '/')");
                }

                using (var client = CreateClient(timeout))
                {
                    // A 404 or 500 returns normally here; only transport failures and timeouts
                    // reach the catch block.
                    var resp = await client.GetAsync(requestPath);
                    var status = resp.StatusCode;
                    var body = await resp.Content.ReadAsStringAsync();
                    return Tuple.Create(status, body);
                }
            }
            catch (Exception ex)
            {
                // Validation ArgumentExceptions are wrapped the same way, so callers only ever see
                // ApiException.
                AddErrorDetails(ex, out bool serverNotFound);
                var result = serverNotFound
                        ? new ApiException(ApiErrorKind.ServerNotFound, "The server could not be found! Check internet and server availability.", ex)
                        : new ApiException(ApiErrorKind.UnknownHttpError, "An HTTP error occurred!", ex)
                        ;
                result.Data.Add("requestPath", requestPath);
                throw result;
            }
        }

        public async Task<Tuple<HttpStatusCode, string>> PostAsync(string requestPath, string requestBody, string contentType, TimeSpan? timeout = null)
        {
            try
            {
                if (string.IsNullOrEmpty(requestPath) || requestPath[0] != '/')
                {
                    throw new ArgumentException("Invalid API format! (empty or missing leading '/')");
                }
                // Whitespace-only bodies are rejected as well as null or empty ones.
                if (string.IsNullOrWhiteSpace(requestBody))
                {
                    throw new ArgumentException("Invalid request body!");
                }

                using (var content = new StringContent(requestBody, Utf8WithoutBom, contentType))
                {
                    using (var client = CreateClient(timeout))
                    {
                        var resp = await client.PostAsync(requestPath, content);
                        var status = resp.StatusCode;
                        var body = await resp.Content.ReadAsStringAsync();
                        return Tuple.Create(status, body);
                    }
                }
            }
            catch (Exception ex)
            {
                AddErrorDetails(ex, out bool serverNotFound);
                var result = serverNotFound
                        ? new ApiException(ApiErrorKind.ServerNotFound, "The server could not be found! Check internet and server availability.", ex)
                        : new ApiException(ApiErrorKind.UnknownHttpError, "An HTTP error occurred!", ex)
                        ;
                result.Data.Add("requestPath", requestPath);
                // Unlike the stream overload, the string body itself is kept for diagnostics.
                result.Data.Add("requestBody", requestBody);
                result.Data.Add("contentType", contentType);
                throw result;
            }
        }

        public async Task<Tuple<HttpStatusCode, string>> PostAsync(string requestPath, Stream requestBody, string contentType, TimeSpan? timeout = null)
        {
            try
            {
                if (string.IsNullOrEmpty(requestPath) || requestPath[0] != '/')
                {
                    throw new ArgumentException("Invalid API format! (empty or missing leading '/')");
                }
                if (requestBody == null || !requestBody.CanRead)
                {
                    throw new ArgumentException("Invalid request body!");
                }

                // StreamContent reads the caller's stream from its current position, and disposing
                // the content disposes that stream too.
                using (var content = new StreamContent(requestBody))
                {
                    using (var client = CreateClient(timeout))
                    {
                        // MediaTypeHeaderValue throws on a null or malformed content type, which
                        // is wrapped like any other failure.
                        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                        var resp = await client.PostAsync(requestPath, content);
                        var status = resp.StatusCode;
                        var body = await resp.Content.ReadAsStringAsync();
                        return Tuple.Create(status, body);
                    }
                }
            }
            catch (Exception ex)
            {
                AddErrorDetails(ex, out bool serverNotFound);
                var result = serverNotFound
                        ? new ApiException(ApiErrorKind.ServerNotFound, "The server could not be found! Check internet and server availability.", ex)
                        : new ApiException(ApiErrorKind.UnknownHttpError, "An HTTP error occurred!", ex);
                // The body is not recorded here because it is a stream and may already be
                // consumed.
                result.Data.Add("requestPath", requestPath);
                result.Data.Add("contentType", contentType);
                throw result;
            }
        }
    }
}
