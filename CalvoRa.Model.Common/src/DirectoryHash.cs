using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CalvoRa.Model.Common
{
    /// <summary>
    /// Content hash of a directory tree: SHA-256 over the relative paths (sorted, '/' separated)
    /// and the bytes of every file. The result is lower-case hex, so it can serve as a file name.
    /// </summary>
    public static class DirectoryHash
    {
        public static string From(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
                throw new ArgumentException("Null or empty path!");
            if (!Directory.Exists(directoryPath))
                throw new DirectoryNotFoundException("Could not find directory: \"" + directoryPath + "\"!");

            string rootPath = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var files = Directory.GetFiles(rootPath, "*", SearchOption.AllDirectories)
                .Select(path => new { Path = path, RelativePath = path.Substring(rootPath.Length).Replace(Path.DirectorySeparatorChar, '/') })
                .OrderBy(file => file.RelativePath, StringComparer.Ordinal)
                .ToArray();

            using (var sha = SHA256.Create())
            {
                byte[] buffer = new byte[81920];
                foreach (var file in files)
                {
                    // The name and the length come first, so moving bytes from one file to the
                    // next changes the hash.
                    byte[] header = Encoding.UTF8.GetBytes(file.RelativePath + "\n" + new FileInfo(file.Path).Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
                    sha.TransformBlock(header, 0, header.Length, null, 0);

                    using (var stream = File.OpenRead(file.Path))
                    {
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            sha.TransformBlock(buffer, 0, read, null, 0);
                    }
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);

                var sb = new StringBuilder(sha.Hash.Length * 2);
                foreach (byte b in sha.Hash)
                    sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
