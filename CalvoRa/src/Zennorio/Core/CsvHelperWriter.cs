/*
 * Adapts CsvHelper's writer to ICsvWriter, writing one field at a time.
 */
using CsvHelper;

using System;

namespace Zennorio.Core {
    /// <summary>
    /// Implements <see cref="ICsvWriter"/> interface.
    /// </summary>
    internal class CsvHelperWriter : ICsvWriter {
        private readonly CsvWriter writer;
        
        internal CsvHelperWriter(CsvWriter w) {
            this.writer = w ?? throw new ArgumentNullException("w");
        }


        public void Dispose() => this.writer.Dispose();
        
        /// <summary>
        /// Ends the current row. The fields passed to WriteField since the previous call form that
        /// row.
        /// </summary>
        public void NextRecord() => this.writer.NextRecord();

        /// <summary>
        /// Escaping and quoting of the field are left to CsvHelper.
        /// </summary>
        public void WriteField(string field) => this.writer.WriteField(field);
    }
}
