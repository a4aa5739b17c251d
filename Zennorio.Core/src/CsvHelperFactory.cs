/*
 * Adapts the CsvHelper library to the program's ICsvReader and ICsvWriter interfaces. Each reader
 * or writer gets a configuration with the given delimiter, invariant culture, no comment lines and
 * no trimming of fields. The wrappers forward reads, fields and record ends, and dispose the
 * CsvHelper object they hold.
 */
using System;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace Zennorio.Core
{
	public class CsvHelperFactory : ICsvFactory
	{
		public static readonly CsvHelperFactory Default = new CsvHelperFactory();

		private static Configuration GetConfiguration(char delimiter)
		{
			return new Configuration
			{
				AllowComments = false,
				CultureInfo = CultureInfo.InvariantCulture,
				Delimiter = delimiter.ToString(),
				TrimOptions = TrimOptions.None
			};
		}

		public ICsvReader ReadFrom(TextReader textReader, char delimiter)
			=> new CsvHelperReader(new CsvParser(textReader, GetConfiguration(delimiter), false));

		public ICsvWriter WriteTo(TextWriter textWriter, char delimiter)
			=> new CsvHelperWriter(new CsvWriter(new CsvSerializer(textWriter, GetConfiguration(delimiter), false)));
	}

	internal class CsvHelperReader : ICsvReader
	{
		private readonly CsvParser parser;

		internal CsvHelperReader(CsvParser p)
		{
			this.parser = p ?? throw new ArgumentNullException(nameof(p));
		}

		public void Dispose()
		{
			this.parser.Dispose();
		}

		/// <summary>
		/// Returns the fields of the next record, or null at end of input.
		/// </summary>
		public string[] Read() => this.parser.Read();
	}

	internal class CsvHelperWriter : ICsvWriter
	{
		private readonly CsvWriter writer;

		internal CsvHelperWriter(CsvWriter w)
		{
			this.writer = w ?? throw new ArgumentNullException(nameof(w));
		}

		public void Dispose()
		{
			this.writer.Dispose();
		}

		public void NextRecord() => this.writer.NextRecord();

		public void WriteField(string field) => this.writer.WriteField(field);
	}
}
