using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CalvoRa.Model.Common.Project;
using CalvoRa.ViewModels;
using Zennorio.Utils;
using Mechanical3.Core;
using Mechanical3.MVVM;
using Unidecode.NET;

#region inline
namespace CalvoRa {
	/// <summary>
	/// Streams a single file as one multipart/form-data part over HttpWebRequest, with separate
	/// timeouts for opening the request stream, for socket reads and writes, and for the response.
	/// </summary>
	internal static class MultiPartHelper {
		private static readonly object syncLock = new();
		private static TimeSpan requestTimeout = TimeSpan.FromSeconds(100);
		private static TimeSpan networkStreamReadWriteTimeout = TimeSpan.FromMinutes(5);
		private static TimeSpan responseTimeout = TimeSpan.FromSeconds(100);

		/// <summary>
		/// Every timeout is read and written under syncLock because the values are static and
		/// shared by all callers. Negative values are rejected.
		/// </summary>
		public static TimeSpan RequestTimeout
		{
			get { lock (syncLock) return requestTimeout; }
			set {
				if (value < TimeSpan.Zero)
					throw new ArgumentOutOfRangeException();
				lock (syncLock)
					requestTimeout = value;
			}
		}

		public static TimeSpan NetworkSteamReadWriteTimeout
		{
			get { lock (syncLock) return networkStreamReadWriteTimeout; }
			set {
				if (value < TimeSpan.Zero)
					throw new ArgumentOutOfRangeException();
				lock (syncLock)
					networkStreamReadWriteTimeout = value;
			}
		}

		public static TimeSpan ResponseTimeout
		{
			get { lock (syncLock) return responseTimeout; }
			set {
				if (value < TimeSpan.Zero)
					throw new ArgumentOutOfRangeException();
				lock (syncLock)
					responseTimeout = value;
			}
		}

		/// <summary>
		/// Task.Delay cannot time out an awaited call on its own, so the call races a delay and the
		/// request is aborted if the delay finishes first.
		/// </summary>
		private static async Task<T> WithTimeout<T>(Func<Task<T>> asyncCall, TimeSpan timeout, CancellationToken token, WebRequest request) {
			Task timeoutTask = Task.Delay(timeout, token);
			Task<T> callTask = Task.Run(async () => {
				try {
					return await asyncCall();
				} catch {
					// Once the timeout has fired, the call's failure (usually caused by Abort) is
					// swallowed so the abandoned task does not fault unobserved.
					if (!timeoutTask.IsCompleted)
						throw;
					return default(T);
				}
			});
			Task t = await Task.WhenAny(timeoutTask, callTask);
			if (t == callTask)
				return callTask.Result;
			try {
				request?.Abort();
			} catch { }
			// A cancelled token also completes the delay task, so the token state decides whether
			// this is reported as RequestCanceled or Timeout.
			if (token.IsCancellationRequested) {
				var ex = new OperationCanceledException();
				throw new WebException(ex.Message, ex, WebExceptionStatus.RequestCanceled, null);
			} else {
				var ex = new TimeoutException();
				throw new WebException(ex.Message, ex, WebExceptionStatus.Timeout, null);
			}
		}

		private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);

		public static async Task<string> PostAsync(string url, string filePath, string fileName, CancellationToken cancellationToken, string name = "file", string contentType = "application/octet-stream", Action<WebHeaderCollection> initRequestHeaders = null) {
			// The boundary comes from the clock ticks in hex, so it only has to avoid colliding
			// with the file contents in practice.
			string formDataBoundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
			byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + formDataBoundary + "\r\n");
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
			request.ContentType = "multipart/form-data; boundary=" + formDataBoundary;
			request.Method = "POST";
			request.KeepAlive = true;
			request.Credentials = CredentialCache.DefaultCredentials;
			// With buffering turned off, ContentLength must be set exactly before writing, and the
			// whole body is streamed straight to the socket.
			request.AllowWriteStreamBuffering = false;
			request.ReadWriteTimeout = (int) Math.Round(NetworkSteamReadWriteTimeout.TotalMilliseconds);
			initRequestHeaders?.Invoke(request.Headers);
			cancellationToken.ThrowIfCancellationRequested();
			using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				string headerTemplate = "Content-Disposition: form-data; name=\"" + name + "\"; filename=\"" + fileName + "\"\r\n" +
				"Content-Type: " + contentType + "\r\n\r\n";
				byte[] partHeaderBytes = Utf8WithoutBom.GetBytes(headerTemplate);
				byte[] partTrailerBytes = Encoding.ASCII.GetBytes("\r\n--" + formDataBoundary + "--\r\n");
				// Length = leading boundary + part header + file bytes + closing boundary. Any
				// extra or missing byte makes the request fail.
				request.ContentLength = boundarybytes.Length + partHeaderBytes.Length + fileStream.Length + partTrailerBytes.Length;
				cancellationToken.ThrowIfCancellationRequested();
				using (Stream requestStream = await WithTimeout(request.GetRequestStreamAsync, RequestTimeout, cancellationToken, request)) {
					cancellationToken.ThrowIfCancellationRequested();
					requestStream.Write(boundarybytes, 0, boundarybytes.Length);
					requestStream.Write(partHeaderBytes, 0, partHeaderBytes.Length);
					byte[] buffer = new byte[1024 * 4];
					int bytesRead = 0;
					while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0) {
						cancellationToken.ThrowIfCancellationRequested();
						requestStream.Write(buffer, 0, bytesRead);
					}
					requestStream.Write(partTrailerBytes, 0, partTrailerBytes.Length);
				}
			}
			cancellationToken.ThrowIfCancellationRequested();
			using (WebResponse response = await WithTimeout(request.GetResponseAsync, ResponseTimeout, cancellationToken, request)) {
				cancellationToken.ThrowIfCancellationRequested();
				string text;
				try {
					// A body that cannot be read only loses the error text. The status check below
					// still runs.
					using (Stream responseStream = response.GetResponseStream())
					using (var reader = new StreamReader(responseStream))
						text = await reader.ReadToEndAsync();
				} catch {
					text = null;
				}
				var httpResponse = (HttpWebResponse) response;
				// Only 200 counts as success. Any other status throws, with the body text
				// included.
				if (httpResponse.StatusCode == HttpStatusCode.OK)
					return text;
				throw new WebException($"Response status code was not OK ({nameof(HttpStatusCode)}.{httpResponse.StatusCode}). Response string: \"{text}\"");
			}
		}
	}
}
#endregion

namespace CalvoRa {
	/// <summary>
	/// API client for the upload service. Does not throw exceptions - instead logs them as warnings, as all those calls are considered "fire & forget".
	/// </summary>
	public class ZennorioWebApi {
		private readonly LoginViewModel loginVM;

		private readonly string baseUrl;
		private static readonly Encoding authenticationEncoding;
		private bool firstError = true;
		private readonly HashSet<string> cachedDirHashes = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// These shorter timeouts replace the helper defaults for the whole process the first time
		/// this class is used.
		/// </summary>
		static ZennorioWebApi() {
			authenticationEncoding = Encoding.GetEncoding("ISO-8859-1");
			MultiPartHelper.RequestTimeout = TimeSpan.FromSeconds(30);
			MultiPartHelper.NetworkSteamReadWriteTimeout = TimeSpan.FromSeconds(60);
			MultiPartHelper.ResponseTimeout = TimeSpan.FromSeconds(30);
		}

		/// <summary>
		/// Creates a new instance of <see cref="ZennorioWebApi"/>.
		/// </summary>
		/// <param name="loginViewModel">A <see cref="LoginViewModel"/> used to get current username/password.</param>
		/// <param name="_baseUrl">Customize server base address. If omitted "<c>https://service.example/ralrivio-upload/</c>" is used.</param>
		public ZennorioWebApi(LoginViewModel loginViewModel, string _baseUrl) {
			loginVM = loginViewModel ?? throw new ArgumentNullException(nameof(loginViewModel));
			// An empty base URL falls back to the default address. Otherwise a trailing slash is
			// forced so that ToUrl can simply append relative paths.
			if (string.IsNullOrEmpty(_baseUrl))
				baseUrl = "https://service.example/ralrivio-upload/";
			else {
				if (_baseUrl[_baseUrl.Length - 1] != '/')
					_baseUrl += "/";
				baseUrl = _baseUrl;
			}
			// Error reports go to the same service.
			Zennorio.ErrorReport.ErrorReportDirectory.UploadUrl = new Uri(ToUrl("v1/upload"));
			// The queue starts its background worker here, so every instance owns one long-running
			// worker.
			Queue = new ApiQueue(this);
		}

		private string ToUrl(string relativeUrl) {
			return baseUrl + relativeUrl;
		}

		/// <summary>
		/// Gets the "Basic" authorization header for the user name/password.
		/// </summary>
		/// <returns></returns>
		private string GetBasicAuthorizationValue() {
			// see: RFC 2617 https://www.ietf.org/rfc/rfc2617.txt
			// 1. user-pass   = <userid yperiod password>
			// 2. userid      = *<TEXT excluding yperiod>
			// 3. password    = *TEXT
			// 4. TEXT        = <any OCTET except CTLs, but including LWS>
			// 6. LWS         = [CRLF] 1*( SP | HT )
			// 8. OCTET       = <any 8-bit sequence of data>
			// 9. CHAR        = <any US-ASCII character (octets 0 - 127)>
			
			// (2) and (3) applies to this library, however https://stackoverflow.com/a/7243050 stated that UTF-8-bytes should be given to the Base64 encoder
			// (2) and (3) do applies to ISO-8859-1. this SO answer (https://stackoverflow.com/a/2706026) states that the correct base64 character string should be achievable using any method that converts directly to ISO-8859-1 bytes (i.e. from UTF8) and from that on, does a direct conversion to base64 string.
			// ^ However, recent experiements PROVE this to be wrong. The only encoding that does display the same string in the .NET code, HTTP requests in Fiddler (almost the same), and in server logs (C#, Python) is the ISO-8859-1 (aka US-ASCII/Latin1/ANSI) encoding AND using an ASCII, *NON-LOCALIZED* username.
			// ISO reserves bytes 128 to 159 for future use, but many real-world applications actually use those bytes as printable characters anyway.
			// No other encodings - ASCII, UTF-8, UTF-16, etc works. (Or the HTTP request is rejected, or the username itself is displayed incorrectly, or cannot log in to the server on some languages, like Hungarian).
			byte[] byteArray = authenticationEncoding.GetBytes($"{loginVM.Email?.ToLowerInvariant()}:{loginVM.TryGetLastPassword()}"); // see: RFC 2617, section 3.2.1. "string concatenation", 5. "case sensitivity"
			string val = Convert.ToBase64String(byteArray);
			return $"Basic {val}";
		}

		private void AddAuthentication(System.Net.Http.Headers.HttpRequestHeaders headers) {
			if (headers == null)
				throw new ArgumentNullException(nameof(headers));
			headers.Add("Authorization", GetBasicAuthorizationValue());
		}
		private void AddAuthentication(WebHeaderCollection headers) {
			if (headers == null)
				throw new ArgumentNullException(nameof(headers));
			headers.Add("Authorization", GetBasicAuthorizationValue());
		}

		/// <summary>
		/// Gets the background upload queue.
		/// </summary>
		public ApiQueue Queue { get; }

		/// <summary>
		/// falseStatusCode lets a given status, such as 403 for auth, mean false instead of an
		/// error.
		/// </summary>
		private async Task<bool> GetBooleanAsync(string url, CancellationToken cancellationToken, HttpStatusCode? falseStatusCode = null) {
			using (var client = new HttpClient()) {
				AddAuthentication(client.DefaultRequestHeaders);
				using (var response = await client.GetAsync(url, cancellationToken)) {
					if (falseStatusCode.HasValue && response.StatusCode == falseStatusCode.Value)
						return false;
					await ThrowIfNotOkAsync(response);
					return await GetBooleanResponse(response);
				}
			}
		}

		private static async Task ThrowIfNotOkAsync(HttpResponseMessage response) {
			if (response == null)
				throw new ArgumentNullException(nameof(response));
			if (response.StatusCode == HttpStatusCode.OK)
				return;
			string responseContent = string.Empty;
			try {
				responseContent = await response.Content.ReadAsStringAsync();
			} catch {
			}
			throw new WebException($"Response status code was not OK! ({nameof(HttpStatusCode)}.{response.StatusCode})\nResponse content: \"{responseContent}\"");
		}

		private static async Task<bool> GetBooleanResponse(HttpResponseMessage response) {
			if (response == null)
				throw new ArgumentNullException(nameof(response));
			string s = await response.Content.ReadAsStringAsync();
			s = s?.Trim();
			// The body must be "true" or "false", ignoring case and surrounding whitespace.
			// Anything else is a FormatException.
			if (string.Equals(s, bool.TrueString, StringComparison.OrdinalIgnoreCase))
				return true;
			if (string.Equals(s, bool.FalseString, StringComparison.OrdinalIgnoreCase))
				return false;
			throw new FormatException($"Unexpected response: \"{response}\"!");
		}

		private async Task MultiPartPostAsync(string url, string sourceFilePath, CancellationToken cancellationToken, string fileName = null) {
			// A file that no longer exists is skipped silently, and nothing is posted.
			if (File.Exists(sourceFilePath)) {
				if (string.IsNullOrEmpty(fileName))
					fileName = Unidecoder.Unidecode(Path.GetFileName(sourceFilePath))?.Trim();
				await MultiPartHelper.PostAsync(url, sourceFilePath, fileName, cancellationToken, "file", "application/octet-stream", AddAuthentication);
				GC.Collect(); // https://stackoverflow.com/a/70472
			}
		}

		/// <summary>
		/// Calls the /auth endpoint on the API to check credentials on the server. The result value is the response.
		/// </summary>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<(bool? IsValid, string ErrorMessage)> TryAuthenticateAsync(CancellationToken cancellationToken) {
			// The system UUID is URL-encoded. When it cannot be read, an empty uid is sent.
			string uid = WebUtility.UrlEncode(ZennorioUtils.TryGetSystemUUID(RalriVioErrorReport.AppDataDirPath) ?? string.Empty);
			string authUrl = ToUrl($"v1/auth?uid={uid}");
			try {
				// A 403 response means the credentials were rejected (false). A null result means
				// an error or a cancellation.
				bool result = await GetBooleanAsync(authUrl, cancellationToken, HttpStatusCode.Forbidden);
				return (result, null);
			} catch (TaskCanceledException) {
				return (null, null); // task cancelled silently
			} catch (Exception ex) {
				Log.Warn($"Authentication failed!", ex);
				return (null, GetShortErrorMessage(ex));
			}
		}

		/// <summary>
		/// Builds a type-and-message line for each exception, adding one line per inner exception
		/// recursively. Any failure while formatting returns null.
		/// </summary>
		private static string GetShortErrorMessage(Exception ex) {
			try {
				if (ex == null)
					return null;
				string res = $"{ex.GetType().Name}: {ex.Message}";
				string innerRes = null;
				if (ex is AggregateException ae) {
					if ((ae.InnerExceptions?.Count ?? 0) > 0)
						innerRes = string.Join(Environment.NewLine, ae.InnerExceptions.Select(ie => GetShortErrorMessage(ie)));
					else
						innerRes = GetShortErrorMessage(ex.InnerException);
				} else
					innerRes = GetShortErrorMessage(ex.InnerException);
				if (!string.IsNullOrEmpty(innerRes))
					res = res + Environment.NewLine + innerRes;
				return res;
			} catch {
				return null;
			}
		}

		/// <summary>
		/// The cache is touched from both the UI path and the queue worker, so every access locks
		/// the set. Comparison ignores case.
		/// </summary>
		private bool IsDirHashCached(string dirHash) {
			lock (cachedDirHashes)
				return cachedDirHashes.Contains(dirHash);
		}
		private void AddDirHash(string dirHash) {
			if (string.IsNullOrEmpty(dirHash))
				return;
			lock (cachedDirHashes)
				cachedDirHashes.Add(dirHash);
		}

		[Conditional("DEBUG")]
		private void ShowDebugOnlyErrorMessageBox(string url, Exception ex) {
			// Only the first error in this instance's lifetime shows the box.
			if (!firstError)
				return;
			firstError = false;
			UI.Invoke(() => { // be sure to display the message box on the UI thread, otherwise the app will probably crash
				string report = RalriVioErrorReport.Print(ex);
				var result = MessageBox.Show($"url: {url}\ntype: {ex.GetType().Name}\nmessage: {ex.Message}\n\nBreak to see exception details?", "ZennorioWebApi exception!", MessageBoxButton.OKCancel, MessageBoxImage.Hand, MessageBoxResult.OK);
				if (result == MessageBoxResult.OK) {
					Debugger.Break();
					GC.KeepAlive(report); // inspect it, then click "Show Next Statement" to continue; it is in the higher stack frame
				}
			});
		}

		/// <summary>
		/// Checks the dir. hash. First it checks if the specified dir. hash was not yet checked, and if it wasn't - it will check it on the server.
		/// </summary>
		/// <param name="directoryHash"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<bool> WasDirHashUploadedAsync(string directoryHash, CancellationToken cancellationToken) {
			// An empty hash counts as already uploaded, so nothing is sent for it.
			if (string.IsNullOrEmpty(directoryHash))
				return true;
			string dirHashUrl = ToUrl("v1/is_uploaded/");
			try {
				if (IsDirHashCached(directoryHash))
					return true;
				if (cancellationToken.IsCancellationRequested)
					return false;
				dirHashUrl += directoryHash;
				bool res = await GetBooleanAsync(dirHashUrl, cancellationToken);
				// note: server-side false/formatexception/unexpected result is not handled/cached
				if (cancellationToken.IsCancellationRequested)
					return false;
				// Only a positive answer is cached. A false answer is asked about again next time.
				if (res)
					AddDirHash(directoryHash);
				return res;
			} catch (TaskCanceledException) {
				return false; // task cancelled silently
			} catch (Exception ex) {
				Log.Warn($"API call failed!", ex);
				return false;
			}
		}

		/// <summary>
		/// API queue (as a concurrent queue and single background worker).
		/// </summary>
		public class ApiQueue {
			private readonly ZennorioWebApi parent;
			private readonly BlockingCollection<string> queue;
			private readonly Task backgroundTask;
			private readonly CancellationTokenSource cts;

			internal ApiQueue(ZennorioWebApi _parent) {
				parent = _parent ?? throw new ArgumentNullException(nameof(_parent));
				queue = new BlockingCollection<string>();
				cts = new CancellationTokenSource();
				// note: truly an "EndlessQueueThread + async method" hybrid - the background task runs indefinetly, and also calls async methods
				backgroundTask = Task.Factory.StartNew(BackgroundWorkAsync, TaskCreationOptions.LongRunning);
			}

			/// <summary>
			/// Take throws InvalidOperationException once adding is completed and the queue is
			/// empty, which ends the loop.
			/// </summary>
			private async Task BackgroundWorkAsync() {
				while (true) {
					string filePath;
					try {
						filePath = queue.Take();
					} catch (InvalidOperationException) {
						break;
					}
					// After shutdown starts, any items still queued are not uploaded but their
					// files are still deleted.
					if (!queue.IsAddingCompleted)
						await TryUploadAsync(filePath);
					// The temporary file is deleted whether the upload succeeded, failed or was
					// skipped.
					TryDelete(filePath);
				}
				Log.Debug($"Api queue: finished.");
			}

			private async Task TryUploadAsync(string filePath) {
				// Lean project copies skip the hash check. For other files, the file name without
				// extension is taken as the directory hash.
				bool isLeanProject = string.Equals(Path.GetExtension(filePath), ".leanfdr", StringComparison.OrdinalIgnoreCase);
				string hash = null; // don't check folders twice if ZIP upload fails, or simply something else in this method works
				if (!isLeanProject) {
					// avoid re-uploading the same thing
					try {
						hash = Path.GetFileNameWithoutExtension(filePath);
						if (await parent.WasDirHashUploadedAsync(hash, cts.Token))
							return;
					} catch (TaskCanceledException) { // task cancelled silently
						return;
					} catch (Exception ex) {
						Log.Warn($"Failed to check if hash is known! ({hash})", ex);
						return;
					}
				}

				// upload
				string url = parent.ToUrl("v1/upload");
				try {
					await parent.MultiPartPostAsync(url, filePath, cts.Token);
				} catch (TaskCanceledException) { // task cancelled silently
					return;
				} catch (Exception ex) {
					if (isLeanProject) {
						Log.Warn($"Failed to upload lean project file!", ex);
						return;
					}
					Log.Warn($"Failed to upload dirhash ZIP file! ({hash})", ex);
					return;
				}
				// The hash is cached only after a successful upload, so a failed upload is retried
				// when the item is enqueued again.
				if (!isLeanProject)
					parent.AddDirHash(hash);
			}

			/// <summary>
			/// Enqueues the RalriVio project's Anemometer and Inclinometer ".dirhash.zip" upload, if that hash was not yet uploaded.
			/// </summary>
			/// <param name="project"></param>
			public void EnqueueDirHashUpload(RalriVioProject project) {
				if (project == null)
					return;
				// Once shutdown has started, no new files are created for upload.
				if (queue.IsAddingCompleted)
					return;
				try {
					string anemometerDirHash = project.Anemometer.GetDirectoryHash(out bool analysisRequiresReload);
					// The cache is checked first so that no zip file is written for a hash already
					// known to be uploaded.
					if (!string.IsNullOrEmpty(anemometerDirHash) && !parent.IsDirHashCached(anemometerDirHash)) {
						string filePath = project.Anemometer.SaveDirHashZip(); // "file should already exist, but it doesn't" - defensive measure to not throw exceptions, and dir. hash only contains ASCII characters
						if (!TryEnqueueUpload(filePath))
							TryDelete(filePath);
					}
					string inclinometerDirHash = project.Inclinometer.GetDirectoryHash(out analysisRequiresReload);
					if (!string.IsNullOrEmpty(inclinometerDirHash) && !parent.IsDirHashCached(inclinometerDirHash)) {
						string filePath = project.Inclinometer.SaveDirHashZip(); // "file should already exist, but it doesn't" - defensive measure to not throw exceptions, and dir. hash only contains ASCII characters
						if (!TryEnqueueUpload(filePath))
							TryDelete(filePath);
					}
				} catch (Exception ex) {
					Log.Warn($"Dir. hash enqueue failed!", ex);
				}
			}

			/// <summary>
			/// Save a copy of the <see cref="RalriVioProject"/> as a .leanfdr file, enqueues it for upload, and (in <see cref="BackgroundWorkAsync"/>) it will be removed after upload.
			/// </summary>
			/// <param name="project"></param>
			public void EnqueueLeanProjectUpload(RalriVioProject project) {
				if (project == null)
					return;
				if (queue.IsAddingCompleted)
					return;
				string filePath = project.SaveLeanProjectCopy();
				if (string.IsNullOrEmpty(filePath))
					return;
				// If the file cannot be queued, it is deleted here because the worker will never
				// see it.
				if (!TryEnqueueUpload(filePath))
					TryDelete(filePath);
			}

			private bool TryEnqueueUpload(string value) {
				try {
					queue.Add(value);
					return true;
				} catch (InvalidOperationException ex) { // application is closing, exception ignored
					// A failure during shutdown is expected and is not logged.
					if (!queue.IsAddingCompleted)
						Log.Warn($"Failed to enqueue!", ex);
					return false;
				}
			}

			/// <summary>
			/// Stops accepting new uploads and cancels the pending ones.
			/// </summary>
			public void BeginShutdown() {
				if (queue.IsAddingCompleted)
					return;
				// CompleteAdding comes before Cancel, so the worker sees IsAddingCompleted and
				// stops uploading the remaining items.
				queue.CompleteAdding();
				cts.Cancel();
				// note: this is a fire & forget thread pool thread, we don't wait for it to finish
			}

			/// <summary>
			/// Deletion failures are ignored, so a leftover temporary file never breaks the caller.
			/// </summary>
			private static void TryDelete(string filePath) {
				try {
					if (File.Exists(filePath))
						File.Delete(filePath);
				} catch { // file may be locked by another thread
				}
			}
		}
	}
}
