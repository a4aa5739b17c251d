using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Zennorio.Core.Api
{
  /// <summary>
  /// Represents an abstract HTTP client for performing server requests. On Android, an Apache HTTP Client wrapper or some other platform-native
  /// HTTP library might be a good choice, with an adapter providing this interface. On Windows, the .NET Base Class Library includes an HTTP client
  /// via the <c>System.Net.Http.HttpClient</c> class.
  /// </summary>
  public interface IHttpClient
  {
    /// <summary>
    /// Handles a GET request.
    /// </summary>
    /// <returns>Returns a tuple of the HTTP status code and a string with the response contents (in UTF-8) in it.</returns>
    Task<Tuple<HttpStatusCode, string>> GetAsync(string requestPath, TimeSpan? timeout = null);

    /// <summary>
    /// Handles a POST request with the request body given as a string.
    /// </summary>
    /// <param name="requestBody">Must use UTF-8 encoding.</param>
    /// <returns>Returns a tuple of the HTTP status code and a string with the response contents (in UTF-8) in it.</returns>
    Task<Tuple<HttpStatusCode, string>> PostAsync(string requestPath, string requestBody, string contentType, TimeSpan? timeout = null);
    /// <summary>
    /// Handles a POST request with the request body given as a <see cref="Stream"/>.
    /// </summary>
    /// <param name="requestBody">Must use UTF-8 encoding.</param>
    /// <returns>Returns a tuple of the HTTP status code and a string with the response contents (in UTF-8) in it.</returns>
    Task<Tuple<HttpStatusCode, string>> PostAsync(string requestPath, Stream requestBody, string contentType, TimeSpan? timeout = null);
  }
}
