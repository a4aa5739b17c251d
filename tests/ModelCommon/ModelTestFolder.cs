using System;
using System.IO;
using System.Text;
using CalvoRa.Model.Common;
using CalvoRa.Model.Common.FileFormats;
using Zennorio.Core;

namespace CalvoRa.Tests.ModelCommon
{
	/// <summary>A fresh temp folder per test class instance, with small helpers to write input files and run parsers.</summary>
	public abstract class ModelTestFolder : IDisposable
	{
		/// <summary>ParserFactory hands out one elastometer parser per format; tests that set its C1/C2 run in this collection, one at a time.</summary>
		public const string SharedElastometerParsers = "Shared elastometer parsers";

		protected readonly string Root = Path.Combine(Path.GetTempPath(), "calvora_model_" + Guid.NewGuid().ToString("N"));

		protected ModelTestFolder() => Directory.CreateDirectory(Root);

		public void Dispose() => Directory.Delete(Root, true);

		/// <summary>Writes text lines to Root/relativePath and returns the folder of the file.</summary>
		protected string WriteLines(string relativePath, params string[] lines)
		{
			string path = Prepare(relativePath);
			File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
			return Path.GetDirectoryName(path);
		}

		protected string WriteBytes(string relativePath, byte[] bytes)
		{
			string path = Prepare(relativePath);
			File.WriteAllBytes(path, bytes);
			return Path.GetDirectoryName(path);
		}

		private string Prepare(string relativePath)
		{
			string path = Path.Combine(Root, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			return path;
		}

		protected static T[] Parse<T>(MultiFileParserBase<T> parser, string dir, TimeSpan utcOffset = default)
		{
			var storage = new DotNetStorage(dir);
			return parser.ParseDirectory(storage, storage.RootDirectory, utcOffset, out _);
		}

		protected static AnemometerData[] ParseAnemometer(string format, string dir, TimeSpan utcOffset = default)
			=> Parse(ParserFactory.GetAnemometerParser(format), dir, utcOffset);

		protected static InclinometerData[] ParseInclinometer(string format, string dir)
			=> Parse(ParserFactory.GetInclinometerParser(format), dir);

		protected static GpsCoordinate[] ParseGps(string format, string dir)
			=> Parse(ParserFactory.GetGpsParser(format), dir);

		/// <summary>The format names found by detection, as "ContentType:Format" in detection order.</summary>
		protected static string[] Describe(DirectoryContentDetector.ContentInfoCollection infos)
			=> infos.ConvertAll(i => i.ContentType + ":" + i.FileFormatName).ToArray();

		protected static DateTime Utc(int hour, int minute, int second, int millisecond = 0)
			=> new DateTime(2024, 5, 1, hour, minute, second, millisecond, DateTimeKind.Utc);
	}
}
