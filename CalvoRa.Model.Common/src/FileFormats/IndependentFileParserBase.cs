/*
 * Turns a parser for single files into a directory parser. It selects entries whose name is
 * compatible and that are not empty, and parses each in parallel. The records are concatenated in
 * case-insensitive file-name order, and only non-empty error collections are merged. Subclasses
 * supply only IsCompatibleFileName and ParseFile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zennorio.Core;
using Mechanical3.Core;

namespace CalvoRa.Model.Common.FileFormats
{
    public abstract class IndependentFileParserBase<TData> : MultiFileParserBase<TData>
    {
        public abstract bool IsCompatibleFileName( string fileName );

        public abstract TData[] ParseFile( string fileName, Stream fileStream, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors );

        public override TData[] ParseDirectory( IPlatformStorage storage, IStoragePath directoryPath, TimeSpan utcOffset, out ParsingErrorCollection parsingErrors )
        {
            if( storage.NullReference() )
                throw new ArgumentNullException( "storage" ).StoreFileLine();

            if( directoryPath.NullReference() )
                throw new ArgumentNullException( "directoryPath" ).StoreFileLine();

            // Formats with UTC timestamps receive a zero offset, whatever the caller passed.
            if( !FormatUsesLocalTime )
                utcOffset = TimeSpan.Zero;

            var files =
                storage.GetEntries( directoryPath, true )
                .Where(
                    path =>
                    ( IsCompatibleFileName( path.Name ) )
                    && ( !IsEmptyFile( storage, path ) ) )
                .ToArray();

            var parserResults = new ConcurrentQueue<Tuple<string, TData[], ParsingErrorCollection>>(); // FileName, records, parsing errors

            // ParseFile may run on several threads at once for the same instance, so
            // implementations must tolerate concurrent calls. An exception from any file surfaces
            // as an AggregateException and discards all results.
            Parallel.ForEach(
                files,
                currentPath =>
                {
                    using( Stream stream = storage.OpenRead( currentPath ) )
                    {
                        ParsingErrorCollection localParsingErrors;
                        var recordsArray = ParseFile( currentPath.Name, stream, utcOffset, out localParsingErrors );
                        parserResults.Enqueue( Tuple.Create( currentPath.Name, recordsArray, localParsingErrors ) );
                    }
                } );

            var data = new List<TData>();
            parsingErrors = new ParsingErrorCollection();

            // Insert all results ordered by file name, so that the parsing errors follow the same order as the data.
            foreach( var result in parserResults.OrderBy( t => t.Item1, StringComparer.OrdinalIgnoreCase ) )
            {
                data.AddRange( result.Item2 );

                // A null collection is treated as having no errors.
                if( result.Item3?.HasErrors ?? false )
                    parsingErrors.Add( result.Item3 );
            }

            return data.ToArray();
        }
    }
}
