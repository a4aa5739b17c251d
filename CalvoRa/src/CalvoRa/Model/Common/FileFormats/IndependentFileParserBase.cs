using Zennorio.Core;
using Mechanical3.Core;
using Mechanical3.Core.Containers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CalvoRa.Model.Common.FileFormats
{
	/// <summary>Represents the specific implementation of the parser's behaviour when it is asked to act on a directory</summary>
	public abstract class IndependentFileParserBase<TData> : MultiFileParserBase<TData>
	{
		#region Configuration
		/// <summary>Gets whether this file name is formatted as it is expected by this parser for this format.</summary>
		/// <param name="fileName">The path to a file.</param>
		public abstract bool IsCompatibleFileName(string fileName);

		/// <summary>
		/// Parses the payload of a file and returns an array of the contained data.
		/// </summary>
		/// <param name="fileName">Name of the file being parsed. Required for correct error logging, checking that the file name is
		/// the expected one and setting the timestamp based on the file name.</param>
		/// <param name="fileStream">File contents</param>
		/// <param name="utcOffset">UTC offset of the data. UTC data should have a zero offset.</param>
		/// <param name="parsingErrors">Additional error information.</param>
		/// <returns>Parsed data</returns>
		public abstract TData[] ParseFile(string fileName, Stream fileStream, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors);
		#endregion
		#region Implementation
		/// <summary>
		/// Parses the folder and returns an array of the contained data.
		/// </summary>
		/// <param name="storage">Storage where the data is stored</param>
		/// <param name="directoryPath">The path to analize</param>
		/// <param name="utcOffset">UTC offset of the data. UTC data should have a zero offset. Ignored if the format does not use local time.</param>
		/// <param name="parsingErrors">Additional error information.</param>
		/// <returns>Parsed data</returns>
		public override TData[] ParseDirectory(IPlatformStorage storage, IStoragePath directoryPath, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors)
		{
			if (storage.NullReference())
				throw new ArgumentNullException(nameof(storage)).StoreFileLine();
			if (directoryPath.NullReference())
				throw new ArgumentNullException(nameof(directoryPath)).StoreFileLine();

			// Formats whose timestamps are in UTC get a zero offset, which the binary parsers
			// require.
			if (!this.FormatUsesLocalTime)
				utcOffset = TimeSpan.Zero;

			// Get only compatible, nonempty files
			IStoragePath[] files = storage.GetEntries(directoryPath, recursive: true).Where(path => this.IsCompatibleFileName(path.Name) && !IsEmptyFile(storage, path)).ToArray();

			// Read each file in answer. Notice that we cannot return immediately since we have to return something sequential. We have no option but to
			// buffer if we want to provide a simple raw array output.
			ConcurrentQueue<Tuple<string, TData[], ParsingErrorCollection>> queue = new ConcurrentQueue<Tuple<string, TData[], ParsingErrorCollection>>();
			// Files finish in any order, so results are queued and sorted afterwards; an exception
			// in any file fails the whole call with an AggregateException.
			Parallel.ForEach(files, currentPath =>
			{
				using (Stream stream = storage.OpenRead(currentPath))
				{
					TData[] result = ParseFile(currentPath.Name, stream, utcOffset, out var parsingErrors2);
					queue.Enqueue(Tuple.Create(currentPath.Name, result, parsingErrors2));
				}
			});

			// Flush queue into an output list
			List<TData> resultList = new List<TData>();
			parsingErrors = new ParsingErrorCollection();
			// Sorting by name without case restores time order, because the binary file names
			// start with a sortable yyyy-MM-dd HH_mm_ss. Per-file arrays are concatenated without
			// merging or deduplication.
			foreach (Tuple<string, TData[], ParsingErrorCollection> pair in queue.OrderBy(t => t.Item1, StringComparer.OrdinalIgnoreCase))
			{
				TData[] result = pair.Item2;
				resultList.AddRange(result);
				// Only collections that actually contain errors are kept.
				if (pair.Item3?.HasErrors ?? false)
					parsingErrors.Add(pair.Item3);
			}

			return resultList.ToArray();
		}
		#endregion
	}
}
