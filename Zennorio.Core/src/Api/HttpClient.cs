/*
 * Wraps System.Net.Http.HttpClient to send GET requests, and POST requests with a string or stream
 * body, to paths under a fixed base URL. Each call returns the status code and the response body
 * text as a tuple. Each call checks its arguments, builds a fresh client with the given or default
 * timeout, and disposes the client when done. Any failure, including an argument error, is caught
 * and rethrown as an ApiException. Its kind is ServerNotFound when a WebException with
 * ConnectFailure status is found in the exception tree, otherwise GenericError, and request
 * details are stored in its Data.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Zennorio.Core.Api
{
   /// <summary>
   /// Implements a generic HTTP client using UTF-8 without BOM (unlike .NET core).
   /// </summary>
   public class HttpClient : IHttpClient
   {
      public HttpClient(string _baseUrl)
      {
         // A null URL stays null here, so the failure only shows when CreateClient builds the Uri
         // inside a request's try block, and it surfaces as a GenericError ApiException.
         baseUrl = _baseUrl?.Trim();
      }

      /// <summary>
      /// Searches depth-first: the exception itself, then each inner exception of an
      /// AggregateException in order, then the InnerException chain; returns null when nothing in
      /// the tree matches.
      /// </summary>
      private static TException FindFirstExceptionOfType<TException>(Exception exception) where TException : Exception
      {
         if (exception is null)
         {
            return null;
         }
         else if (exception is TException)
         {
            return (TException)exception;
         }
         else if (exception is AggregateException ae && ae.InnerException != null)
         {
            for (int i = 0; i < ae.InnerExceptions.Count; ++i)
            {
               TException result = FindFirstExceptionOfType<TException>(ae.InnerExceptions[i]);
               if (result != null)
               {
                  return result;
               }
            }
         }

         // Also reached when no child of an AggregateException matched, so the search goes on down
         // the InnerException chain.
         return FindFirstExceptionOfType<TException>(exception.InnerException);
      }

      /// <summary>
      /// Writes the socket error code and the WebException status into the original exception's
      /// Data, so they travel with it as the inner exception of the ApiException.
      /// </summary>
      private static void AddErrorDetails(Exception exception, out bool serverNotFound)
      {
         serverNotFound = false;
         var socketException = FindFirstExceptionOfType<SocketException>(exception);
         if (socketException != null)
         {
            exception.Data.Add("SocketErrorCode", socketException.SocketErrorCode.ToString());
         }
         var webException = FindFirstExceptionOfType<WebException>(exception);
         if (webException != null)
         {
            exception.Data.Add("Status", webException.Status.ToString());
            // Only a connection failure counts as server not found; other statuses, such as a
            // timeout, stay generic errors.
            serverNotFound = ((webException.Status == WebExceptionStatus.ConnectFailure) == true);
         }
      }

      private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);


      /// <summary>
      /// Builds a new client for each request, and the caller's using block disposes it. Example: a
      /// null timeout gives 100 seconds, while zero or a negative value throws, which the caller
      /// wraps as a GenericError.
      /// </summary>
      private System.Net.Http.HttpClient CreateClient(TimeSpan? timeout)
      {
         var timeOut = timeout ?? DefaultTimeout;
         if (timeOut <= TimeSpan.Zero)
         {
            throw new ArgumentException("Invalid timeout!");
         }
         return new System.Net.Http.HttpClient
         {
            BaseAddress = new Uri(baseUrl),
            Timeout = timeOut
         };
      }

      /// <summary>
      /// Sends asynchronously an HTTP GET request and returns an asynchronous status string.
      /// Note: The request is closed regardless of the result.
      /// </summary>
      public async Task<Tuple<HttpStatusCode, string>> GetAsync(string requestPath, TimeSpan? timeout = null)
      {
         try
         {
            // check path
            if (string.IsNullOrEmpty(requestPath) || requestPath[0] != '/')
            {
               // Example: "status" or an empty path is rejected here while "/status" passes; the
               // exception is caught below and rethrown as a GenericError ApiException.
               throw new ArgumentException("Invalid API format! (empty or missing leading '/')");
            }

            using (var client = CreateClient(timeout))
            {
               // Error status codes such as 404 do not throw; they are returned with their body
               // for the caller to inspect.
               var response = await client.GetAsync(requestPath);
               var statusCode = response.StatusCode;
               var responseBody = await response.Content.ReadAsStringAsync();
               return Tuple.Create(statusCode, responseBody);
            }
         }
         catch (Exception ex)
         {
            AddErrorDetails(ex, out bool serverNotFound);
            var anex = serverNotFound
               ? new ApiException(ApiErrorKind.ServerNotFound, "The server could not be found! Check internet and server availability.", ex)
               : new ApiException(ApiErrorKind.GenericError, "An HTTP error occurred!", ex);
            // Adds the request path so the failing endpoint can be identified from the exception
            // alone.
            anex.Data.Add("requestPath", requestPath);
            throw anex;
         }
      }


      /// <summary>
      /// Sends asynchronously an HTTP POST request and returns an asynchronous status string.
      /// Note: The request is closed regardless of the result.
      /// </summary>
      public async Task<Tuple<HttpStatusCode, string>> PostAsync(string requestPath, string requestBody, string contentType, TimeSpan? timeout = null)
      {
         try
         {
            // check parameters
            if (string.IsNullOrEmpty(requestPath) || requestPath[0] != '/')
            {
               throw new ArgumentException("Invalid API format! (empty or missing leading '/')");
            }
            // Rejects null, empty or whitespace-only bodies before any client is created.
            if (string.IsNullOrWhiteSpace(requestBody))
            {
               throw new ArgumentException("Invalid request body!");
            }

            // Encodes the body as UTF-8 without a byte order mark, using the shared encoding
            // field.
            using (var content = new StringContent(requestBody, Utf8WithoutBom, contentType))
            {
               using (var client = CreateClient(timeout))
               {
                  // send request and wait for response
                  var response = await client.PostAsync(requestPath, content);
                  var statusCode = response.StatusCode;
                  var responseBody = await response.Content.ReadAsStringAsync();
                  return Tuple.Create(statusCode, responseBody);
               }
            }
         }
         catch (Exception ex)
         {
            AddErrorDetails(ex, out bool serverNotFound);
            var anex = serverNotFound
               ? new ApiException(ApiErrorKind.ServerNotFound, "The server could not be found! Check internet and server availability.", ex)
               : new ApiException(ApiErrorKind.GenericError, "An HTTP error occurred!", ex);
            anex.Data.Add("requestPath", requestPath);
            // Unlike the stream overload, this overload keeps the string body itself in the error
            // data.
            anex.Data.Add("requestBody", requestBody);
            anex.Data.Add("contentType", contentType);
            throw anex;
         }
      }

      /// <summary>
      /// Sends asynchronously an HTTP POST request with the application serialized JSON stream and returns an asynchronous status string.
      /// Note: The request is closed regardless of the result.
      /// </summary>
      public async Task<Tuple<HttpStatusCode, string>> PostAsync(string requestPath, Stream requestBody, string contentType, TimeSpan? timeout = null)
      {
         try
         {
            // check path
            if (string.IsNullOrEmpty(requestPath) || requestPath[0] != '/')
            {
               throw new ArgumentException("Invalid API format! (empty or missing leading '/')");
            }
            // Accepts only a readable stream; its content is sent from the stream's current
            // position.
            if (requestBody is null || !requestBody.CanRead)
            {
               throw new ArgumentException("Invalid request body!");
            }

            // Disposing this content at the end of the block also disposes the caller's stream.
            using (var content = new StreamContent(requestBody))
            {
               // Hands the content type unparsed to MediaTypeHeaderValue; a null or malformed
               // value throws inside the try and becomes a GenericError ApiException.
               using (var client = CreateClient(timeout))
               {
                  // set explicit content type
                  content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

                  // send request and wait for response
                  var response = await client.PostAsync(requestPath, content);
                  var statusCode = response.StatusCode;
                  var responseBody = await response.Content.ReadAsStringAsync();
                  return Tuple.Create(statusCode, responseBody);
               }
            }
         }
         catch (Exception ex)
         {
            AddErrorDetails(ex, out bool serverNotFound);
            var anex = serverNotFound
               ? new ApiException(ApiErrorKind.ServerNotFound, "The server could not be found! Check internet and server availability.", ex)
               : new ApiException(ApiErrorKind.GenericError, "An HTTP error occurred!", ex);
            anex.Data.Add("requestPath", requestPath);
            anex.Data.Add("contentType", contentType);
            throw anex;
         }
      }

      private readonly string baseUrl;

      /// <summary>
      /// Passing false means no BOM preamble is written, so the first bytes sent are the body's own
      /// characters.
      /// </summary>
      private readonly UTF8Encoding Utf8WithoutBom = new UTF8Encoding(false);

   }//end of HttpClient class
}//end of Zennorio.Core.Api namespace
