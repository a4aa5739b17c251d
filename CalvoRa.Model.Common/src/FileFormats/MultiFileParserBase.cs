/*
 * Abstract base for parsers that work from a storage and a directory path rather than a single
 * stream. It declares the format metadata and ParseDirectory, and provides a helper that decides
 * whether a file is empty.
 */
using System;
using Zennorio.Core;
using Mechanical3.Core;

namespace CalvoRa.Model.Common.FileFormats
{
    /// <summary>
    /// Base class for parsers that require access to other files, e.g. wind and inclinometer
    /// </summary>
    /// <typeparam name="TData">The data type</typeparam>
    public abstract class MultiFileParserBase<TData>
    {
        public abstract string FileFormatName { get; }

        public abstract bool FormatUsesLocalTime { get; }

        public abstract string FileDialogFilter { get; }


        public abstract TData[] ParseDirectory(IPlatformStorage storage, IStoragePath directoryPath, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors);


        /// <summary>
        /// A missing file counts as empty. Otherwise a single byte is read, and -1 means no
        /// content. Any exception is logged as a warning and also counted as empty, so this method
        /// does not throw.
        /// </summary>
        internal static bool IsEmptyFile(IPlatformStorage platformStorage, IStoragePath filePath)
        {
            try
            {
                if (!platformStorage.Exists(filePath))
                    return true;

                using (var inclinometerStream = platformStorage.OpenRead(filePath))
                {
                    int dummy = inclinometerStream.ReadByte();
                    return dummy == -1;
                }
            }
            catch (Exception error)
            {
                Log.Warn("Failed to determine if files is empty!", error);
                return true;
            }
        }
    }
}
