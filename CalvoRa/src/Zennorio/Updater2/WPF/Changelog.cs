using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Zennorio.Core;

namespace Zennorio.Updater2.WPF
{
	/// <summary>
	/// Release notes from a CSV file: header "Version,Date,en-US[,&lt;culture&gt;…]", then one row
	/// per release ("1.2.0,2024-05-01,Text,Text"; the date may be empty).
	/// </summary>
	public class Changelog
	{
		private const string DateFormat = "yyyy-MM-dd";

		private static readonly CultureInfo English = new CultureInfo("en-US");

		private readonly Entry[] entries;

		private Changelog(Entry[] entries)
		{
			this.entries = entries;
		}

		/// <summary>
		/// Downloads and parses the changelog; on failure logs a warning, sets null and returns false.
		/// </summary>
		public static bool TryDownloadFrom(string url, IUpdaterIntegration app, out Changelog changelog)
		{
			try
			{
				changelog = Parse(LatestAppInstaller.DownloadString(url));
				return true;
			}
			catch (Exception ex)
			{
				app?.LogWarning("Failed to get the changelog!", ex);
				changelog = null;
				return false;
			}
		}

		/// <exception cref="FormatException"></exception>
		internal static Changelog Parse(string csv)
		{
			List<Entry> list = new List<Entry>();
			using (ICsvReader reader = CsvHelperFactory.Default.ReadFrom(new StringReader(csv), ','))
			{
				string[] header = reader.Read();
				if (header == null || header.Length < 3
				    || !string.Equals(header[0], "Version", StringComparison.OrdinalIgnoreCase)
				    || !string.Equals(header[1], "Date", StringComparison.OrdinalIgnoreCase))
				{
					throw new FormatException("Bad changelog header! (Version,Date,<culture>… expected)");
				}

				CultureInfo[] languages = header.Skip(2).Select(name => new CultureInfo(name.Trim())).ToArray();

				string[] row;
				while ((row = reader.Read()) != null)
				{
					if (row.All(string.IsNullOrWhiteSpace))
					{
						continue;
					}

					Version version = Version.Parse(row[0].Trim());
					DateTime? date = string.IsNullOrWhiteSpace(row[1])
						? (DateTime?) null
						: DateTime.ParseExact(row[1].Trim(), DateFormat, CultureInfo.InvariantCulture);
					if (list.Any(e => Normalize(e.Version) == Normalize(version)))
					{
						throw new FormatException($"Version {version} is listed twice!");
					}

					Dictionary<CultureInfo, string> texts = new Dictionary<CultureInfo, string>();
					for (int i = 0; i < languages.Length && i + 2 < row.Length; i++)
					{
						if (!string.IsNullOrWhiteSpace(row[i + 2]))
						{
							texts[languages[i]] = row[i + 2];
						}
					}

					list.Add(new Entry(version, date, texts));
				}
			}

			return new Changelog(list.OrderByDescending(e => Normalize(e.Version)).ToArray());
		}

		/// <summary>
		/// The entries of versions after <paramref name="current"/> up to and including
		/// <paramref name="latest"/>, newest first (none for a downgrade or a reinstall).
		/// </summary>
		public Entry[] GetEntriesAfter(Version current, Version latest)
		{
			if (current == null)
			{
				throw new ArgumentNullException(nameof(current));
			}

			if (latest == null)
			{
				throw new ArgumentNullException(nameof(latest));
			}

			Version from = Normalize(current);
			Version to = Normalize(latest);
			return entries.Where(e => Normalize(e.Version) > from && Normalize(e.Version) <= to).ToArray();
		}

		/// <summary>
		/// Missing parts count as 0, so "1.2" and "1.2.0" are the same version.
		/// </summary>
		private static Version Normalize(Version v)
		{
			return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
		}

		public class Entry
		{
			private readonly Dictionary<CultureInfo, string> texts;

			internal Entry(Version version, DateTime? releaseDate, Dictionary<CultureInfo, string> texts)
			{
				Version = version;
				ReleaseDate = releaseDate;
				this.texts = texts;
			}

			public Version Version { get; }

			public DateTime? ReleaseDate { get; }

			public string HeaderText => ReleaseDate.HasValue
				? $"{Version} ({ReleaseDate.Value.ToString(DateFormat, CultureInfo.InvariantCulture)})"
				: Version.ToString();

			/// <summary>
			/// The text in <paramref name="language"/>, else in another country's variant of the same
			/// language, else in English, else in any language given.
			/// </summary>
			public string GetChangelogText(CultureInfo language)
			{
				if (language != null)
				{
					string text = texts.FirstOrDefault(pair => pair.Key.Name == language.Name).Value
					              ?? texts.FirstOrDefault(pair => pair.Key.TwoLetterISOLanguageName == language.TwoLetterISOLanguageName).Value;
					if (text != null)
					{
						return text;
					}
				}

				return texts.FirstOrDefault(pair => pair.Key.Name == English.Name).Value
				       ?? texts.Values.FirstOrDefault()
				       ?? string.Empty;
			}
		}
	}
}
