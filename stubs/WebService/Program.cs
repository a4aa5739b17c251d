// Stand-in for the vendor's sign-in and upload web service (not available): answers exactly what
// CalvoRa/ZennorioWebApi.cs and the error-report upload ask, on http://localhost:<port>/.
//   dotnet run --project stubs/WebService -- <port> <accounts file> <upload folder>
// The accounts file, made by the user, holds one "email:password" line per account; the stand-in
// holds no account of its own. The trial account "training" is always refused, so its 30-day limit
// stays in force.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace WebService
{
    internal static class Program
    {
        private static string accountsFilePath = string.Empty;
        private static string uploadDirectoryPath = string.Empty;

        private static int Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: WebService <port> <accounts file> <upload folder>");
                return 1;
            }

            accountsFilePath = Path.GetFullPath(args[1]);
            uploadDirectoryPath = Path.GetFullPath(args[2]);
            Directory.CreateDirectory(uploadDirectoryPath);

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"Listening on http://localhost:{port}/ (accounts: {accountsFilePath}, uploads: {uploadDirectoryPath})");
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string path = request.Url!.AbsolutePath.TrimStart('/');
                if (request.HttpMethod == "GET" && path == "v1/auth")
                {
                    if (IsListedAccount(request.Headers["Authorization"]))
                        Write(response, 200, "true");
                    else
                        Write(response, 403, "false");
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("v1/is_uploaded/", StringComparison.Ordinal))
                {
                    string hash = Uri.UnescapeDataString(path.Substring("v1/is_uploaded/".Length));
                    bool uploaded = Directory.GetFiles(uploadDirectoryPath)
                        .Any(f => string.Equals(Path.GetFileNameWithoutExtension(f), hash, StringComparison.OrdinalIgnoreCase));
                    Write(response, 200, uploaded ? "true" : "false");
                }
                else if (request.HttpMethod == "POST" && path == "v1/upload")
                {
                    if (TryStoreFilePart(request))
                        Write(response, 200, "true");
                    else
                        Write(response, 400, "No \"file\" part found!");
                }
                else
                {
                    Write(response, 404, "Not found");
                }
                Console.WriteLine($"{request.HttpMethod} {request.Url!.PathAndQuery} -> {response.StatusCode}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{request.HttpMethod} {request.Url?.PathAndQuery} failed: {ex}");
                try { Write(response, 500, ex.Message); } catch { }
            }
        }

        /// <summary>
        /// "Basic base64(ISO-8859-1 email:password)": true when a line of the accounts file has that
        /// e-mail (ignoring case) and password.
        /// </summary>
        private static bool IsListedAccount(string? authorization)
        {
            const string scheme = "Basic ";
            if (authorization == null || !authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) || !File.Exists(accountsFilePath))
                return false;

            string credentials;
            try { credentials = Encoding.Latin1.GetString(Convert.FromBase64String(authorization.Substring(scheme.Length).Trim())); }
            catch (FormatException) { return false; }

            var (email, password) = Split(credentials);
            if (email.Length == 0 || string.Equals(email, "training", StringComparison.OrdinalIgnoreCase))
                return false;

            return File.ReadAllLines(accountsFilePath, Encoding.UTF8)
                .Select(Split)
                .Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase) && a.Password == password);
        }

        private static (string Email, string Password) Split(string line)
        {
            int i = line.IndexOf(':');
            return i < 0 ? (string.Empty, string.Empty) : (line.Substring(0, i).Trim(), line.Substring(i + 1).TrimEnd('\r', '\n'));
        }

        /// <summary>
        /// Reads a multipart/form-data body and stores its "file" part under the part's file name.
        /// </summary>
        private static bool TryStoreFilePart(HttpListenerRequest request)
        {
            string? contentType = request.ContentType;
            int b = contentType?.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase) ?? -1;
            if (b < 0)
                return false;
            string boundary = "--" + contentType!.Substring(b + "boundary=".Length).Split(';')[0].Trim().Trim('"');

            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }

            // Latin-1 maps every byte to one char, so string positions are byte positions.
            string text = Encoding.Latin1.GetString(body);
            int pos = text.IndexOf(boundary, StringComparison.Ordinal);
            while (pos >= 0)
            {
                pos += boundary.Length;
                if (string.CompareOrdinal(text, pos, "--", 0, 2) == 0)
                    break; // closing boundary
                int headerEnd = text.IndexOf("\r\n\r\n", pos, StringComparison.Ordinal);
                if (headerEnd < 0)
                    break;
                int next = text.IndexOf("\r\n" + boundary, headerEnd + 4, StringComparison.Ordinal);
                if (next < 0)
                    break;

                string headers = Encoding.UTF8.GetString(body, pos, headerEnd - pos);
                string? disposition = headers.Split("\r\n").FirstOrDefault(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase));
                if (disposition != null && GetParameter(disposition, "name") == "file")
                {
                    string fileName = Path.GetFileName(GetParameter(disposition, "filename") ?? string.Empty);
                    if (fileName.Length == 0)
                        return false;
                    File.WriteAllBytes(Path.Combine(uploadDirectoryPath, fileName), body.AsSpan(headerEnd + 4, next - headerEnd - 4).ToArray());
                    return true;
                }
                pos = next + 2;
            }
            return false;
        }

        /// <summary>
        /// The value of <c>name="value"</c> or <c>name=value</c> in a header line.
        /// </summary>
        private static string? GetParameter(string header, string name)
        {
            foreach (var part in header.Split(';').Skip(1))
            {
                var pair = part.Split('=', 2);
                if (pair.Length == 2 && string.Equals(pair[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return pair[1].Trim().Trim('"');
            }
            return null;
        }

        private static void Write(HttpListenerResponse response, int statusCode, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = statusCode;
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
