using Zennorio.Core;
using Mechanical3.Core;
using NmeaParser.Nmea.Gps;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>Represents the file parser that reads the GPS.txt files of the inclinometer</summary>
	public class GpsTxtParser : IndependentFileParserBase<GpsCoordinate>
	{
		private static readonly object GpsLibrarySyncLock = new object();

		/// <summary>Gets the format name for this parser</summary>
		public static string FormatName => "Zennorio Inclinometer GPS";

		/// <summary>Gets the pretty name of the file format used in this instance.</summary>
		public override string FileFormatName => FormatName;

		public override bool FormatUsesLocalTime => false;

		/// <summary>Gets the filter string that is used to build an open-/savefiledialog from it</summary>
		public override string FileDialogFilter => null;

		public static GpsCoordinate? GetPosition(GpsCoordinate[] array)
		{
			if (array.NullOrEmpty())
				return null;
			return array[array.Length - 1];
		}

		/// <summary>Gets whether this file name is formatted as it is expected by this parser for this format.</summary>
		/// <param name="fileName">The path to a file.</param>
		public override bool IsCompatibleFileName(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return false;
			// Only the extension is checked; files without RMC sentences simply yield nothing.
			return string.Equals(Path.GetExtension(fileName), ".txt", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Parses the .txt payload and returns an array of the contained data.
		/// </summary>
		/// <param name="fileName">Name of the file being parsed.</param>
		/// <param name="fileStream">File contents.</param>
		/// <param name="utcOffset">UTC offset of the data. UTC data should have a zero offset.</param>
		/// <param name="parsingErrors">Additional error information</param>
		/// <returns>Raw parsed data</returns>
		public override GpsCoordinate[] ParseFile(string fileName, Stream fileStream, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
		{
			if (string.IsNullOrEmpty(fileName))
				throw NamedArgumentException.Store(nameof(fileName), fileName);
			if (fileStream.NullReference())
				throw new ArgumentNullException(nameof(fileStream)).StoreFileLine();

			parsingErrors = new ParsingErrorCollection();

			using (StreamReader reader = new StreamReader(fileStream))
			{
				// Incremented before each line is handled, so the first line is counted as 2; it
				// is not used elsewhere.
				int globalLineNumber = 1;
				string line = null;

				List<GpsCoordinate> resultList = new List<GpsCoordinate>();
				while (true)
				{
					line = reader.ReadLine();
					globalLineNumber++;

					try
					{
						// A null line is end of stream. The break inside the try still exits the
						// loop.
						if (line.NullReference())
							break;

						// GNRMC is rewritten as GPRMC, likely because the parser's type is Gprmc;
						// this needs a fresh checksum.
						if (line.IndexOf("$GNRMC,", StringComparison.OrdinalIgnoreCase) != -1)
							line = ConvertGNRMCToGPRMC(line);
						if (line.IndexOf("$GPRMC,", StringComparison.OrdinalIgnoreCase) == -1)
							continue; // Only accept messages of this type

						// Parse with gps helper library
						Gprmc message;
						// Parsing is serialized with a static lock, because files are parsed in
						// parallel by the directory parser.
						lock (GpsLibrarySyncLock)
							message = (Gprmc)NmeaParser.Nmea.NmeaMessage.Parse(line.Trim());
						// The empty catch drops any malformed line, including a wrong cast or a
						// bad checksum, and parsing goes on with the next line.
						resultList.Add(new GpsCoordinate(message.Latitude, message.Longitude));
					}
					catch
					{
					}
				}

				return resultList.ToArray();
			}
		}

		private string ConvertGNRMCToGPRMC(string message)
		{
			message = message.Replace("$GNRMC,", "$GPRMC,");

			int index = message.IndexOf('*');
			// The old checksum and anything after it are removed, because the renamed talker
			// changes the sum.
			if (index >= 0)
				message = message.Substring(0, message.IndexOf('*'));

			// Calculate checksum based on the message content
			byte cs = 0;
			// The NMEA checksum XORs every character between '$' and '*'; starting at 1 skips the
			// '$'.
			for (int i = 1; i < message.Length; i++)
			{
				cs ^= System.Convert.ToByte(message[i]);
			}

			// Convert checksum back to string representation & add to the message
			message = message + "*" + cs.ToString("X2", CultureInfo.InvariantCulture);

			return message;
		}
	}
}
