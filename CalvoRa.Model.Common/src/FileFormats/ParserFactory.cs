/*
 * Finds the parser classes for four kinds of measurement data by reflection and hands them out by
 * format name. On the first call to any Get method, EnsureParsersLoaded scans the assembly that
 * declares each parser base type. It creates one instance of every concrete subclass and stores it
 * in a per-type map keyed by FileFormatName, ignoring case. Later calls reuse those instances, so
 * each parser object is shared by all callers. Unknown names surface as KeyNotFoundException
 * carrying the requested name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mechanical3.Core;

namespace CalvoRa.Model.Common.FileFormats
{
    public static class ParserFactory
    {
        /// <summary>
        /// ParsingErrorCollection.ErrorSource uses this comparer too, so parser lookup and error
        /// grouping both treat format names that differ only in case as one name.
        /// </summary>
        public static readonly StringComparer FileFormatNameComparer = StringComparer.OrdinalIgnoreCase;

        private static readonly object SyncLock = new object();

        /// <summary>
        /// Each map stays null until EnsureParsersLoaded fills it.
        /// </summary>
        private static Dictionary<string, MultiFileParserBase<AnemometerData>> anemometerParsers;
        private static Dictionary<string, MultiFileParserBase<InclinometerData>> inclinometerParsers;
        private static Dictionary<string, MultiFileParserBase<ElastometerData>> elastometerParsers;
        private static Dictionary<string, MultiFileParserBase<GpsCoordinate>> gpsParsers;

        private static void EnsureParsersLoaded()
        {
            // The lock makes concurrent first calls build each map once. Each map is checked on
            // its own, so only the missing ones are built.
            lock (SyncLock)
            {
                if (anemometerParsers.NullReference())
                {
                    anemometerParsers = new Dictionary<string, MultiFileParserBase<AnemometerData>>(FileFormatNameComparer);
                    foreach (var parser in CreateInstancesOfTypesInheritingClass<MultiFileParserBase<AnemometerData>>())
                    {
                        // A null or empty name throws with the name and parser type attached,
                        // which stops the load.
                        if (IsInvalidFileFormat(parser.FileFormatName))
                        {
                            throw new Exception().Store("FileFormatName", parser.FileFormatName).Store("parserType", () => parser.GetType());
                        }

                        // Two parsers whose names differ only in case collide here, and
                        // Dictionary.Add throws ArgumentException.
                        anemometerParsers.Add(parser.FileFormatName, parser);
                    }
                }

                if (inclinometerParsers.NullReference())
                {
                    inclinometerParsers = new Dictionary<string, MultiFileParserBase<InclinometerData>>(FileFormatNameComparer);
                    foreach (var parser in CreateInstancesOfTypesInheritingClass<MultiFileParserBase<InclinometerData>>())
                    {
                        if (IsInvalidFileFormat(parser.FileFormatName))
                        {
                            throw new Exception().Store("FileFormatName", parser.FileFormatName).Store("parserType", () => parser.GetType());
                        }

                        inclinometerParsers.Add(parser.FileFormatName, parser);
                    }
                }

                if (elastometerParsers.NullReference())
                {
                    elastometerParsers = new Dictionary<string, MultiFileParserBase<ElastometerData>>(FileFormatNameComparer);
                    foreach (var parser in CreateInstancesOfTypesInheritingClass<MultiFileParserBase<ElastometerData>>())
                    {
                        if (IsInvalidFileFormat(parser.FileFormatName))
                        {
                            throw new Exception().Store("FileFormatName", parser.FileFormatName).Store("parserType", () => parser.GetType());
                        }

                        elastometerParsers.Add(parser.FileFormatName, parser);
                    }
                }

                if (gpsParsers.NullReference())
                {
                    gpsParsers = new Dictionary<string, MultiFileParserBase<GpsCoordinate>>(FileFormatNameComparer);
                    foreach (var parser in CreateInstancesOfTypesInheritingClass<MultiFileParserBase<GpsCoordinate>>())
                    {
                        if (IsInvalidFileFormat(parser.FileFormatName))
                        {
                            throw new Exception().Store("FileFormatName", parser.FileFormatName).Store("parserType", () => parser.GetType());
                        }

                        gpsParsers.Add(parser.FileFormatName, parser);
                    }
                }
            }
        }

        private static TBase[] CreateInstancesOfTypesInheritingClass<TBase>()
            where TBase : class
        {
            // The class constraint also admits interfaces, which this check rejects.
            if (!typeof(TBase).IsClass)
            {
                throw new ArgumentException("Invalid generic argument: not a class!").StoreFileLine();
            }

            List<TBase> instances = new List<TBase>();

            // Only the assembly that declares TBase is scanned, so parsers defined in other
            // assemblies are not found.
            Type[] types = typeof(TBase).Assembly.GetTypes()
                .Where(t => InheritsClass<TBase>(t))
                .ToArray();

            foreach (Type type in types)
            {
                // TBase itself also passes InheritsClass, so it too is instantiated unless it is
                // abstract.
                if (type.IsAbstract)
                {
                    continue;
                }

                // Each parser needs a public parameterless constructor; otherwise
                // Activator.CreateInstance throws.
                var instance = Activator.CreateInstance(type);
                instances.Add((TBase)instance);
            }

            return instances.ToArray();
        }

        private static bool InheritsClass<TBase>(Type type)
            where TBase : class
        {
            if (type.NullReference())
            {
                return false;
            }

            // Only the exact closed type matches. When TBase is
            // MultiFileParserBase<AnemometerData>, a class deriving from
            // MultiFileParserBase<GpsCoordinate> does not match.
            if (type == typeof(TBase))
            {
                return true;
            }

            // Walks up the base chain. Object's BaseType is null, which ends the recursion with
            // false.
            return InheritsClass<TBase>(type.BaseType);
        }

        public static bool IsInvalidFileFormat(string fileFormatName)
        {
            return fileFormatName.NullOrEmpty();
        }

        public static MultiFileParserBase<AnemometerData> GetAnemometerParser(string fileFormatName)
        {
            EnsureParsersLoaded();

            // The indexer throws KeyNotFoundException for an unknown name, and it is rethrown with
            // the requested name stored on it, keeping its stack trace. A null name instead makes
            // the indexer throw ArgumentNullException, which is not caught here.
            try
            {
                return anemometerParsers[fileFormatName];
            }
            catch (KeyNotFoundException ex)
            {
                ex.Store("fileFormatName", fileFormatName);
                throw;
            }
        }

        public static MultiFileParserBase<InclinometerData> GetInclinometerParser(string fileFormatName)
        {
            EnsureParsersLoaded();

            try
            {
                return inclinometerParsers[fileFormatName];
            }
            catch (KeyNotFoundException ex)
            {
                ex.Store("fileFormatName", fileFormatName);
                throw;
            }
        }

        public static MultiFileParserBase<ElastometerData> GetElastometerParser(string fileFormatName)
        {
            EnsureParsersLoaded();

            try
            {
                return elastometerParsers[fileFormatName];
            }
            catch (KeyNotFoundException ex)
            {
                ex.Store("fileFormatName", fileFormatName);
                throw;
            }
        }

        public static MultiFileParserBase<GpsCoordinate> GetGpsParser(string fileFormatName)
        {
            EnsureParsersLoaded();

            try
            {
                return gpsParsers[fileFormatName];
            }
            catch (KeyNotFoundException ex)
            {
                ex.Store("fileFormatName", fileFormatName);
                throw;
            }
        }
    }
}
