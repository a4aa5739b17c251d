using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zennorio.Core.Api;
using HttpClient = Zennorio.Core.Api.HttpClient;

namespace CalvoRa.Tests.Core
{
	public class ApiHttpClientTests
	{
		private static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>Serves one request on 127.0.0.1 with the given handler; returns the base URL.</summary>
		private static string ServeOnce(Action<HttpListenerContext> handler, out Task served)
		{
			var url = $"http://127.0.0.1:{FreePort()}/";
			var listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			served = Task.Run(async () =>
			{
				try
				{
					// A client that gave up before sending its request never arrives: stop waiting then.
					var next = listener.GetContextAsync();
					if (await Task.WhenAny(next, Task.Delay(10000)) != next)
						return;
					var ctx = await next;
					handler(ctx);
					ctx.Response.Close();
				}
				finally { listener.Close(); }
			});
			return url;
		}

		private static void Reply(HttpListenerContext ctx, int status, string body)
		{
			ctx.Response.StatusCode = status;
			var bytes = Encoding.UTF8.GetBytes(body);
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		[Fact]
		public async Task GetReturnsStatusAndJsonThatParsesIntoResponse()
		{
			var time = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
			var url = ServeOnce(ctx => Reply(ctx, 200, ApiJson.ToString(new TimeResponse(time))), out var served);

			var (status, body) = await new HttpClient(url).GetAsync("/time");
			await served;

			Assert.Equal(HttpStatusCode.OK, status);
			Assert.Equal(time, ApiJson.ParseMessage<TimeResponse>(body).Timestamp);
		}

		[Fact]
		public async Task PostSendsUtf8BodyAndErrorStatusComesBackAsServerError()
		{
			string received = null, contentType = null;
			var url = ServeOnce(ctx =>
			{
				contentType = ctx.Request.ContentType;
				using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) received = r.ReadToEnd();
				Reply(ctx, 400, ApiJson.ToString(new ErrorResponse(ApiErrorMessage.BadSession)));
			}, out var served);

			var (status, body) = await new HttpClient(url).PostAsync("/login", "{\"name\":\"Müller\"}", "application/json");
			await served;

			Assert.Equal(HttpStatusCode.BadRequest, status);
			Assert.Equal("{\"name\":\"Müller\"}", received);
			Assert.StartsWith("application/json", contentType);
			var error = new ApiException(ApiJson.ParseMessage<ErrorResponse>(body));
			Assert.Equal(ApiErrorKind.BadSession, error.ErrorKind);
			Assert.Equal(ApiErrorKind.LowWindPressure,
				new ApiException(new ErrorResponse(ApiErrorMessage.GetLowWindPressure(12.5f))).ErrorKind);
		}

		[Fact]
		public async Task TransportFailuresAndBadInputBecomeApiExceptions()
		{
			var refused = await Assert.ThrowsAsync<ApiException>(() => new HttpClient($"http://127.0.0.1:{FreePort()}/").GetAsync("/time"));
			Assert.Equal("ConnectionRefused", refused.InnerException.Data["SocketErrorCode"]);
			Assert.Equal("/time", refused.Data["requestPath"]);

			var release = new ManualResetEventSlim();
			var url = ServeOnce(ctx => release.Wait(5000), out var served);
			var timeout = await Assert.ThrowsAsync<ApiException>(() => new HttpClient(url).GetAsync("/slow", TimeSpan.FromMilliseconds(300)));
			release.Set();
			await served;
			Assert.Equal(ApiErrorKind.UnknownHttpError, timeout.ErrorKind);
			Assert.IsAssignableFrom<TaskCanceledException>(timeout.InnerException);

			var badPath = await Assert.ThrowsAsync<ApiException>(() => new HttpClient(url).GetAsync("time"));
			Assert.IsType<ArgumentException>(badPath.InnerException);
			Assert.Throws<FormatException>(() => ApiJson.ParseMessage<TimeResponse>("{\"protocolMajor\":2}"));
		}
	}
}
