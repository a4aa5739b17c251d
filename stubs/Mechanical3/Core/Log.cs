// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.Log, writing JSON lines.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Mechanical3.IO.FileSystems;
using Newtonsoft.Json;

namespace Mechanical3.Core
{
    /// <summary>
    /// Application log. Each entry is one JSON object on its own line, appended to the log file set up
    /// by <c>WpfHelper.CreateAndUseNewJsonLogFile</c>. Before that (or without it) entries go to
    /// <see cref="System.Diagnostics.Debug"/>.
    /// </summary>
    public static class Log
    {
        private static readonly object SyncLock = new object();
        private static JsonLogFile logFile;

        public static void Debug(string message, Exception exception = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write("Debug", message, exception, filePath, memberName, lineNumber);
        }

        public static void Info(string message, Exception exception = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write("Info", message, exception, filePath, memberName, lineNumber);
        }

        public static void Warn(string message, Exception exception = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write("Warn", message, exception, filePath, memberName, lineNumber);
        }

        public static void Error(string message, Exception exception = null, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write("Error", message, exception, filePath, memberName, lineNumber);
        }

        /// <summary>
        /// Sends every later entry to <paramref name="file"/> (null: back to the debug output).
        /// </summary>
        internal static void UseLogFile(JsonLogFile file)
        {
            JsonLogFile old;
            lock (SyncLock)
            {
                old = logFile;
                logFile = file;
            }
            if (!ReferenceEquals(old, file))
                old?.Dispose();
        }

        private static void Write(string level, string message, Exception exception, string filePath, string memberName, int lineNumber)
        {
            string line;
            try
            {
                line = ToJsonLine(level, message, exception, filePath, memberName, lineNumber);
            }
            catch (Exception ex)
            {
                line = "{\"level\":\"Error\",\"message\":\"Failed to format log entry: " + ex.GetType().Name + "\"}";
            }

            lock (SyncLock)
            {
                if (logFile != null)
                {
                    try
                    {
                        logFile.AppendLine(line);
                        return;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("Failed to write log file: " + ex.Message);
                    }
                }
                System.Diagnostics.Debug.WriteLine(line);
            }
        }

        private static string ToJsonLine(string level, string message, Exception exception, string filePath, string memberName, int lineNumber)
        {
            var sb = new StringBuilder();
            using (var writer = new JsonTextWriter(new StringWriter(sb, CultureInfo.InvariantCulture)))
            {
                writer.Formatting = Formatting.None;
                writer.WriteStartObject();
                writer.WritePropertyName("time");
                writer.WriteValue(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
                writer.WritePropertyName("level");
                writer.WriteValue(level);
                writer.WritePropertyName("message");
                writer.WriteValue(message);
                writer.WritePropertyName("file");
                writer.WriteValue(filePath);
                writer.WritePropertyName("member");
                writer.WriteValue(memberName);
                writer.WritePropertyName("line");
                writer.WriteValue(lineNumber);
                if (exception != null)
                {
                    writer.WritePropertyName("exception");
                    WriteException(writer, exception, 0);
                }
                writer.WriteEndObject();
            }
            return sb.ToString();
        }

        private static void WriteException(JsonWriter writer, Exception exception, int depth)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("type");
            writer.WriteValue(exception.GetType().FullName);
            writer.WritePropertyName("message");
            writer.WriteValue(exception.Message);

            if (exception.Data.Count != 0)
            {
                writer.WritePropertyName("data");
                writer.WriteStartObject();
                foreach (DictionaryEntry entry in exception.Data)
                {
                    writer.WritePropertyName(SafeString.InvariantFormat("{0}", entry.Key));
                    writer.WriteValue(SafeString.InvariantFormat("{0}", entry.Value));
                }
                writer.WriteEndObject();
            }

            writer.WritePropertyName("stackTrace");
            writer.WriteValue(exception.StackTrace);

            if (depth < 16)
            {
                if (exception is AggregateException aggregate)
                {
                    writer.WritePropertyName("innerExceptions");
                    writer.WriteStartArray();
                    foreach (var inner in aggregate.InnerExceptions)
                        WriteException(writer, inner, depth + 1);
                    writer.WriteEndArray();
                }
                else if (exception.InnerException != null)
                {
                    writer.WritePropertyName("innerException");
                    WriteException(writer, exception.InnerException, depth + 1);
                }
            }
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// One JSON-lines log file in a directory of an <see cref="IFileSystem"/>.
    /// </summary>
    internal sealed class JsonLogFile : IDisposable
    {
        private readonly IFileSystem fileSystem;
        private readonly FilePath path;
        private readonly string hostPath;
        private Stream openStream;

        private JsonLogFile(IFileSystem fileSystem, FilePath path)
        {
            this.fileSystem = fileSystem;
            this.path = path;

            if (fileSystem.SupportsToHostPath)
            {
                // Appending and closing each time leaves the file readable by others (error reports copy it).
                using (fileSystem.CreateFile(path, false)) { }
                hostPath = fileSystem.ToHostPath(path);
            }
            else
            {
                openStream = fileSystem.CreateFile(path, false);
            }
        }

        /// <summary>
        /// Creates a new, empty "yyyy-MM-dd_HH-mm-ss_fff.json" file (UTC start time) in
        /// <paramref name="directory"/>, first deleting the oldest ".json" files there so that at most
        /// <paramref name="maxFileCount"/> remain together with the new one.
        /// </summary>
        internal static JsonLogFile CreateNew(IFileSystem fileSystem, int maxFileCount, FilePath directory)
        {
            if (fileSystem == null)
                throw new ArgumentNullException(nameof(fileSystem));
            if (maxFileCount < 1)
                throw new ArgumentOutOfRangeException(nameof(maxFileCount)).Store(nameof(maxFileCount), maxFileCount);
            if (directory != null && !directory.IsDirectory)
                throw new ArgumentException("Directory path expected!").Store(nameof(directory), directory);

            // A missing directory is created along with the new file.
            if (directory == null || fileSystem.Exists(directory))
            {
                var existing = new System.Collections.Generic.List<FilePath>();
                foreach (var p in fileSystem.GetPaths(directory))
                {
                    if (!p.IsDirectory && string.Equals(p.Extension, ".json", StringComparison.OrdinalIgnoreCase))
                        existing.Add(p);
                }
                existing.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                for (int i = 0; i < existing.Count - (maxFileCount - 1); i++)
                    fileSystem.Delete(existing[i]);
            }

            var now = DateTime.UtcNow;
            string baseName = now.ToString("yyyy-MM-dd_HH-mm-ss_fff", CultureInfo.InvariantCulture);
            FilePath newPath = FilePath.FromFileName(baseName + ".json").In(directory);
            for (int i = 2; fileSystem.Exists(newPath); i++)
                newPath = FilePath.FromFileName(baseName + "_" + i.ToString(CultureInfo.InvariantCulture) + ".json").In(directory);

            return new JsonLogFile(fileSystem, newPath);
        }

        internal void AppendLine(string line)
        {
            var bytes = new UTF8Encoding(false).GetBytes(line + "\n");
            if (hostPath != null)
            {
                using (var stream = new FileStream(hostPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    stream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                openStream.Write(bytes, 0, bytes.Length);
                openStream.Flush();
            }
        }

        public void Dispose()
        {
            openStream?.Dispose();
            openStream = null;
        }

        public override string ToString() => path.ToString();
    }
}
