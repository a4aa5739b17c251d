/*
 * Adapts CsvHelper's parser to ICsvReader, returning each record as an array of fields.
 */
using CsvHelper;

using System;

namespace Zennorio.Core {
    
    /// <summary>
    /// Implements <see cref="ICsvReader"/> interface.
    /// </summary>
    internal class CsvHelperReader : ICsvReader {
        private readonly CsvParser parser;

        internal CsvHelperReader(CsvParser p) {
            this.parser = p ?? throw new ArgumentNullException("p");
        }

        /// <summary>
        /// Disposes the parser, which also closes the underlying text reader because the factory
        /// sets LeaveOpen to false.
        /// </summary>
        public void Dispose() => this.parser.Dispose();

        /// <summary>
        /// Returns null at the end of the input instead of throwing.
        /// </summary>
        public string[] Read() => this.parser.Read() ? this.parser.Record : null;
    }
}
