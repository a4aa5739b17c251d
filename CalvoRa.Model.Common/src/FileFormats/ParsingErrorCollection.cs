/*
 * Gathers lines that failed to parse, grouped by a source made of format name plus file name.
 * Several threads can add to it, since every access locks the one shared dictionary. Collections
 * can be merged, sources held by another collection can be removed, and the contents can be read
 * back as a sorted snapshot or as CSV text. Both parts of a source compare ignoring case, so
 * sources that differ only in case pool their errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mechanical3.Core;

namespace CalvoRa.Model.Common.FileFormats
{
    public class ParsingErrorCollection
    {
        /// <summary>
        /// Marks errors that belong to no particular line. Error accepts it alongside positive line
        /// numbers.
        /// </summary>
        public const int InvalidLineNumber = -1;

        public struct ErrorSource : IEquatable<ErrorSource>, IComparable<ErrorSource>
        {
            public readonly string FormatName;
            public readonly string FileName;

            /// <summary>
            /// Both names are trimmed first, so whitespace-only input is rejected as empty. Only
            /// the last path part of fileName is kept, so "logs/a.txt" stores "a.txt" and
            /// same-named files from different folders share one source.
            /// </summary>
            internal ErrorSource(string formatName, string fileName)
            {
                formatName = formatName?.Trim();
                fileName = fileName?.Trim();

                if (string.IsNullOrEmpty(formatName)) { throw NamedArgumentException.Store(nameof(formatName), formatName); }
                if (string.IsNullOrEmpty(fileName)) { throw NamedArgumentException.Store(nameof(fileName), fileName); }

                this.FormatName = formatName;
                this.FileName = Path.GetFileName(fileName);
            }

            public bool Equals(ErrorSource other)
            {
                // Both parts compare ignoring case, the same way GetHashCode hashes them, so keys
                // equal here also hash alike in the dictionary.
                return ParserFactory.FileFormatNameComparer.Equals(this.FormatName, other.FormatName) && string.Equals(this.FileName, other.FileName, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object obj)
            {
                if (obj is ErrorSource)
                {
                    ErrorSource b = (ErrorSource)obj;
                    return this.Equals(b);
                }

                return false;
            }

            public override int GetHashCode()
            {
                return ParserFactory.FileFormatNameComparer.GetHashCode(this.FormatName) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.FileName);
            }

            public static bool operator ==(ErrorSource a, ErrorSource b) => a.Equals(b);
            public static bool operator !=(ErrorSource a, ErrorSource b) => !a.Equals(b);

            /// <summary>
            /// Orders by format name, then by file name, both ignoring case. ToArray sorts the
            /// sources with this.
            /// </summary>
            public int CompareTo(ErrorSource other)
            {
                var fmtComp = ParserFactory.FileFormatNameComparer.Compare(this.FormatName, other.FormatName);

                if (fmtComp != 0)
                {
                    return fmtComp;
                }

                return StringComparer.OrdinalIgnoreCase.Compare(this.FileName, other.FileName);
            }
        }

        public struct Error
        {
            public readonly int LineNumber;
            public readonly string RawLine;

            internal Error(int lineNum, string rawLine)
            {
                if (lineNum != InvalidLineNumber && lineNum < 1) { throw new ArgumentOutOfRangeException().Store("lineNum", lineNum); }
                if (rawLine.NullReference()) { throw new ArgumentNullException(nameof(rawLine)).StoreFileLine(); }

                this.LineNumber = lineNum;
                this.RawLine = rawLine;
            }
        }

        /// <summary>
        /// Maps each source to its errors. Every member locks this dictionary, and it is the only
        /// lock the class uses.
        /// </summary>
        private readonly Dictionary<ErrorSource, List<Error>> errors;

        public ParsingErrorCollection()
        {
            this.errors = new Dictionary<ErrorSource, List<Error>>();
        }

        public bool HasErrors
        {
            get
            {
                lock (this.errors)
                {
                    // A source whose list is empty does not count as an error.
                    foreach (var list in this.errors.Values)
                    {
                        if (list.Count > 0)
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }
        }

        private void Add(in ErrorSource source, in Error error)
        {
            lock (this.errors)
            {
                // The first error for a source creates its list.
                if (!this.errors.TryGetValue(source, out var collection))
                {
                    collection = new List<Error>();
                    this.errors.Add(source, collection);
                }

                collection.Add(error);
            }
        }

        public void Add(string formatName, string fileName, int lineNumber, string line)
        {
            ErrorSource source = new ErrorSource(formatName, fileName);
            Error error = new Error(lineNumber, line);
            this.Add(in source, in error);
        }

        public void Add(ParsingErrorCollection collection)
        {
            // Null is ignored. Passing this same collection doubles every entry, because the
            // snapshot is taken before appending.
            if (collection == null) { return; }

            // Copies the other collection under its own lock first, then locks this one, so no
            // two locks are held at once.
            KeyValuePair<ErrorSource, Error[]>[] others;
            lock (collection.errors)
            {
                others = collection.errors.Select(pair => new KeyValuePair<ErrorSource, Error[]>(pair.Key, pair.Value.ToArray())).ToArray();
            }

            lock (this.errors)
            {
                foreach (var otherPair in others)
                {
                    if (!this.errors.TryGetValue(otherPair.Key, out var sourceErrors))
                    {
                        sourceErrors = new List<Error>();
                        this.errors.Add(otherPair.Key, sourceErrors);
                    }

                    sourceErrors.AddRange(otherPair.Value);
                }
            }
        }

        private void RemoveSourcesWhere(Func<ErrorSource, bool> predicate)
        {
            if (predicate == null) { throw new ArgumentNullException(nameof(predicate)); }

            lock(this.errors)
            {
                // The keys are copied to an array first, because removing from a Dictionary while
                // enumerating its Keys would throw.
                foreach (var source in this.errors.Keys.ToArray())
                {
                    if (predicate(source))
                    {
                        this.errors.Remove(source);
                    }
                }   
            }
        }

        /// <summary>
        /// Removes each source that the other collection holds, together with all of its errors
        /// here, whatever errors the other collection lists for it. Matching ignores case.
        /// </summary>
        public void RemoveSources(ParsingErrorCollection collection)
        {
            if (collection == null) { throw new ArgumentNullException(nameof(collection)); }

            // The other collection's keys are copied under its own lock. Each removal then takes
            // this collection's lock separately.
            ErrorSource[] sources;
            lock (collection.errors)
            {
                sources = collection.errors.Keys.ToArray();
            }

            foreach (var source in sources)
            {
                this.RemoveSourcesWhere(s => s == source);
            }
        }

        /// <summary>
        /// Returns copies, so callers can read them without holding the lock. Errors within a
        /// source are sorted by line number, which puts InvalidLineNumber entries first.
        /// </summary>
        public KeyValuePair<ErrorSource, Error[]>[] ToArray()
        {
            lock (this.errors)
            {
                return this.errors
                    .OrderBy(pair => pair.Key)
                    .Select(pair => new KeyValuePair<ErrorSource, Error[]>(pair.Key, pair.Value.OrderBy(err => err.LineNumber).ToArray()))
                    .ToArray();
            }
        }

        public string ToSparseCSV()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("file format,file path,line number,line");

            foreach (var pair in this.ToArray())
            {
                bool first = true;
                string lastFileName = null;

                foreach (var err in pair.Value)
                {
                    string format = string.Empty;
                    if (first)
                    {
                        format = pair.Key.FormatName;
                        first = false;
                    }

                    string filename = string.Empty;
                    // lastFileName resets for each source while that source's FileName stays
                    // fixed, so this also holds only on the first row.
                    if (!string.Equals(lastFileName, pair.Key.FileName, StringComparison.OrdinalIgnoreCase))
                    {
                        filename = pair.Key.FileName;
                        lastFileName = filename;
                    }

                    sb.AppendLine();
                    sb.Append('\"');
                    sb.Append(format.Replace("\"", "\"\""));
                    sb.Append("\",\"");
                    sb.Append(filename);
                    sb.Append("\",");
                    sb.Append(err.LineNumber.ToString(CultureInfo.InvariantCulture));
                    sb.Append(",\"");
                    // Quotes inside the raw line are doubled, as CSV requires inside quoted
                    // fields.
                    sb.Append(err.RawLine.Replace("\"", "\"\""));
                    sb.Append('\"');
                }
            }

            return sb.ToString();
        }
    }
}
