/*
 * Creates CSV readers and writers backed by CsvHelper, each set up with the caller's delimiter and
 * the invariant culture.
 */
using CsvHelper;
using CsvHelper.Configuration;

using System.Globalization;
using System.IO;

namespace Zennorio.Core {
    
    public class CsvHelperFactory : ICsvFactory {
        /// <summary>
        /// Shared instance; the factory holds no state, so one instance serves every caller.
        /// </summary>
        public static readonly CsvHelperFactory Default = new CsvHelperFactory();

        /// <summary>
        /// Comments are off and no trimming is applied, so lines starting with a comment character
        /// and any surrounding spaces are kept as data. Because LeaveOpen is false, disposing the
        /// returned reader or writer also disposes the caller's TextReader or TextWriter.
        /// </summary>
        private static CsvConfiguration GetConfiguration(char delimiter, bool leaveOpen) {
            return new CsvConfiguration(CultureInfo.InvariantCulture) {
                AllowComments = false,
                Delimiter = delimiter.ToString(),
                TrimOptions = TrimOptions.None,
                LeaveOpen = leaveOpen
            };
        }

        public ICsvReader ReadFrom(TextReader textReader, char delimiter) {
            return new CsvHelperReader(new CsvParser(textReader, GetConfiguration(delimiter, false)));
        }

        public ICsvWriter WriteTo(TextWriter textWriter, char delimiter) {
            return new CsvHelperWriter(new CsvWriter(textWriter, GetConfiguration(delimiter, false)));
        }
    }
}
