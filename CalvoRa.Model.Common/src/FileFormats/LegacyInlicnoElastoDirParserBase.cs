using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zennorio.Core;
using Mechanical3.Core;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>
	/// Base class for "Legacy Elasto" parsers which parse "final data" Elasto files with an ".inl" extension.
	/// The files get parsed from a directory and reordered according to their file names.
	/// </summary>
	/// <typeparam name="TData">Returned data item type.</typeparam>
	public abstract class LegacyInlicnoElastoDirParserBase<TData> : MultiFileParserBase<TData>
	{
		#region Inheritance of MultiFileParserBase

		/// <summary>
		/// Returns whether the specified file name is compatible with this format.
		/// </summary>
		public abstract bool IsCompatibleFileName (string fileName);

		/// <summary>
		/// Parses the specified data file and returns its data.
		/// </summary>
		public abstract TData[] ParseFile (string fileName, Stream fileStream, TimeSpan utcOffset, out DateTime fileTimestamp, out ParsingErrorCollection parsingErrors);

		/// <summary>
		/// Parses all compatible data files inside a directory and returns their data.
		/// </summary>
		public override TData[] ParseDirectory (IPlatformStorage storage, IStoragePath directoryPath, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
		{
			if (storage.NullReference ()) throw new ArgumentNullException ("storage").StoreFileLine ();
			if (directoryPath.NullReference ()) throw new ArgumentNullException ("directoryPath").StoreFileLine ();

			// Not relevant here, but just to avoid confusion
			if (!FormatUsesLocalTime) utcOffset = TimeSpan.Zero;
			// Only files whose names match this format and which are not empty are parsed; every
			// other directory entry is skipped without an error.
			IStoragePath[] entries = storage.GetEntries (directoryPath, true).Where (path => IsCompatibleFileName (path.Name) && !IsEmptyFile (storage, path)).ToArray ();
			ConcurrentQueue<Tuple<string, DateTime, TData[], ParsingErrorCollection>> allParsedFiles = new ConcurrentQueue<Tuple<string, DateTime, TData[], ParsingErrorCollection>> ();
			// Files are parsed one after another. The concurrent queue only collects results, and
			// their order here does not matter because they are sorted by file name below.
			entries.ToList ().ForEach (currentPath =>
			{
				using (Stream stream = storage.OpenRead (currentPath))
				{
					TData[] data = ParseFile (currentPath.Name, stream, utcOffset, out DateTime fileTimestamp, out ParsingErrorCollection fileParsingErrors);
					// A file that yields null or no items is left out completely. It therefore
					// takes no part in the gap detection, and its parsing errors are dropped.
					if ((data == null) || (data.Length == 0)) return;
					allParsedFiles.Enqueue (Tuple.Create (currentPath.Name, fileTimestamp, data, fileParsingErrors));
				}
			});
			parsingErrors = new ParsingErrorCollection ();
			// If no file produced data, the result is an empty array and the error collection is
			// empty but not null.
			if (allParsedFiles.Count == 0) return new TData[0];

			// Order by filename
			// We don't simply order by path here because file names are generated in a clever way:
			// HH_mm_ss-SSSSSSS.inl
			// So order by filename
			Tuple<string, DateTime, TData[], ParsingErrorCollection>[] orderedByFileName = allParsedFiles.OrderBy (t => t.Item1, StringComparer.OrdinalIgnoreCase).ToArray ();
			// Only the longest run of files without a long pause is kept. Files in shorter runs
			// are dropped together with their data and errors.
			Tuple<string, DateTime, TData[], ParsingErrorCollection>[] clippedFiles = RemoveShortPartitions (orderedByFileName);

			List<TData> allData = new List<TData> ();
			foreach (Tuple<string, DateTime, TData[], ParsingErrorCollection> parsedFile in clippedFiles)
			{
				allData.AddRange (parsedFile.Item3);

				// Only error collections that actually hold errors are merged into the result.
				if (parsedFile.Item4?.HasErrors ?? false) parsingErrors.Add (parsedFile.Item4);
			}
			return allData.ToArray ();
		}

		#endregion
		#region Helper Functions

		/// <summary>
		/// Sorts a copy so the caller's array keeps its order. With an even count it averages the
		/// two middle values: {1,3,5,7} ticks gives (3+5)/2 = 4.
		/// </summary>
		private static TimeSpan GetMedian (TimeSpan[] deltas)
		{
			TimeSpan[] clone = (TimeSpan[])deltas.Clone ();
			Array.Sort (clone);
			int idx = clone.Length / 2;
			if ((clone.Length % 2) == 0) return new TimeSpan ((clone[idx - 1].Ticks + clone[idx].Ticks) / 2);
			return clone[idx];
		}

		// Returns the longest partition as (index of first element, partition length)
		private static (int index, int length) GetLongestPartition (List<int> partitionIndices)
		{
			int longestPartitionLength = 0;
			int startIndex = -1;
			// Ignore last element of partitionIndices
			for (int i = 0; i < partitionIndices.Count - 1; i++)
			{
				int j = i + 1;
				if ((partitionIndices[j] - partitionIndices[i]) > longestPartitionLength)
				{
					startIndex = partitionIndices[i];
					longestPartitionLength = partitionIndices[j] - partitionIndices[i];
				}
			}
			return (startIndex, longestPartitionLength);
		}

		/// <summary>
		/// Input must already be sorted by file name. Fewer than two files are returned unchanged,
		/// and null is returned as null.
		/// </summary>
		private static Tuple<string, DateTime, TData[], ParsingErrorCollection>[] RemoveShortPartitions (Tuple<string, DateTime, TData[], ParsingErrorCollection>[] allParsedFiles)
		{
			if ((allParsedFiles?.Length ?? 0) < 2) return allParsedFiles;
			TimeSpan[] deltas = new TimeSpan[allParsedFiles.Length - 1];
			// Find median
			for (int i = 0; i < allParsedFiles.Length - 1; i++)
			{
				DateTime now = allParsedFiles[i].Item2;
				DateTime next = allParsedFiles[i + 1].Item2;
				int count = allParsedFiles[i].Item3.Length;
				// This is the per-item spacing implied by the gap to the next file's timestamp.
				// For example, a 10 s gap over 100 items gives 100 ms. A file with zero items here
				// would throw DivideByZeroException.
				deltas[i] = new TimeSpan ((next - now).Ticks / count);
			}
			// The median is used so that a few long pauses do not raise the reference spacing.
			TimeSpan median = GetMedian (deltas);

			// Find partitions (i.e. "islands" of data separated by a long pause)
			List<int> partitionIndices = new List<int> ();
			partitionIndices.Add (0);
			for (int i = 0; i < (allParsedFiles.Length - 1); i++)
			{
				TimeSpan delta = deltas[i];
				// Pause should be at least twice as long as median delta
				if (((delta.TotalMilliseconds / median.TotalMilliseconds) > 2)) partitionIndices.Add (i + 1);
			}
			// Boundaries run from 0 to the file count, so every file belongs to exactly one run.
			// Example: boundaries {0,3,10} give runs [0,3) and [3,10), and the second one is kept.
			partitionIndices.Add (allParsedFiles.Length);

			// Take longest partition
			(int startIndex, int length) = GetLongestPartition (partitionIndices);
			return allParsedFiles.Skip (startIndex).Take (length).ToArray ();
		}

		#endregion
	}
}
