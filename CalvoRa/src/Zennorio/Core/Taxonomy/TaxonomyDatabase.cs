/*
 * Reads a taxonomy from CSV into a forest of TaxonomyGraphNode trees, checks it, and offers
 * statistics, editing and output on it. LoadFrom does not throw on bad content: it parses the
 * header and rows into CsvEntry values, links each entry to its parent over repeated passes, and
 * records every problem in WarningsAndErrors, with HasError true when any entry is not a warning.
 * Nearly every query and edit walks the trees through ForEachNode, a depth-first walk that visits
 * a parent before its children. SaveTo, RemoveTranslationsIfSameAsLatin and FillDataBase throw
 * while HasError is true. FillDataBase fills missing constants with child averages going up the
 * tree, then copies values down to children that still lack them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Zennorio.Core.Taxonomy
{
    /// <summary>
    /// Read-only taxonomy database
    /// </summary>
    public partial class TaxonomyDatabase
    {
        /// <summary>
        /// Parent ID value that marks a root row; SaveTo writes it for parentless nodes, and
        /// validation reports a node whose own ID equals it as an error.
        /// </summary>
        private const int NoParentID = -1;

        /// <summary>
        /// Header texts of the three fixed leading columns; LoadFrom requires them as exact ordinal
        /// matches and SaveTo writes the same strings, so a saved file passes the header check when
        /// loaded again.
        /// </summary>
        private const char CsvDelimiter = ',';
        private const string CsvID = "ID";
        private const string CsvParentID = "Parent ID";
        private const string CsvLatin = "Latin";

        #region Read-only public properties
        /// <summary>
        /// List of warnings and errors that are detected during loading or validation.
        /// </summary>
        public ReadOnlyCollection<TaxonomyError> WarningsAndErrors { get; }

        /// <summary>
        /// Determine if at least one error is found.
        /// In such case the content of this instance is undefined.
        /// </summary>
        public bool HasError
        {
            get
            {
                // Computed on each call by a linear scan; the first entry that is not a warning
                // ends the scan with true, and a list holding only warnings yields false.
                for (var i = 0; i < WarningsAndErrors.Count; i++)
                {
                    if (!WarningsAndErrors[i].IsWarning)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// List of constants in the database.
        /// </summary>
        public ReadOnlyCollection<string> ConstantNames { get; }

        /// <summary>
        /// List of supported translation cultures.
        /// </summary>
        public ReadOnlyCollection<CultureInfo> Translations { get; }

        /// <summary>
        /// List of tree roots.
        /// </summary>
        public ReadOnlyCollection<TaxonomyGraphNode> Roots { get; }

        /// <summary>
        /// Determine the maximum depth.
        /// </summary>
        public int MaxDepth
        {
            get
            {
                var maxDepth = 0;
                // Roots are visited at depth 0, so a forest of single nodes gives 0, and so does
                // an empty forest.
                ForEachNode((node, depth) =>
                {
                    maxDepth = Math.Max(maxDepth, depth);
                });

                return maxDepth;
            }
        }

        /// <summary>
        /// Determine the minimum depth. This is the depth of the shallowest leaf node.
        /// </summary>
        public int MinDepth
        {
            get
            {
                // Without this guard an empty forest would return int.MaxValue, because no leaf
                // would ever lower the starting value.
                if (roots.Count == 0)
                {
                    return 0;
                }

                // Starts at the largest int so the first leaf found always replaces it; a node
                // without children counts as a leaf at any depth.
                var minDepth = int.MaxValue;
                ForEachNode((node, depth) =>
                {
                    if (node.Children.Count == 0)
                    {
                        minDepth = Math.Min(minDepth, depth);
                    }
                });

                return minDepth;
            }
        }

        /// <summary>
        /// Determine the maximum number of children.
        /// </summary>
        public int MaxChildren
        {
            get
            {
                var maxChildren = 0;
                ForEachNode((node, depth) =>
                {
                    maxChildren = Math.Max(maxChildren, node.Children.Count);
                });

                return maxChildren;
            }
        }

        /// <summary>
        /// Enumerate cultures in <see cref="Translations"/> and the number of non <see langword="null"/> translations.
        /// </summary>
        public Tuple<CultureInfo, int>[] NumTranslationsByCulture
        {
            get
            {
                // One counter per culture; position i in every node's Translations list is taken
                // to hold the text for culture i in the translations array.
                var numTranslations = new int[translations.Length];
                ForEachNode((node, depth) =>
                {
                    for (var i = 0; i < node.Translations.Count; i++)
                    {
                        // Only null counts as missing here; an empty string still counts. LoadFrom
                        // stores null for blank fields, so loaded data holds no empty strings.
                        if (!(node.Translations[i] is { }))
                        {
                            continue;
                        }

                        numTranslations[i]++;
                    }
                });

                // Pairs each culture with its count in the order of Translations, so a culture no
                // node translates appears with 0.
                var result = new Tuple<CultureInfo, int>[translations.Length];
                for (var i = 0; i < result.Length; i++)
                {
                    result[i] = Tuple.Create(translations[i], numTranslations[i]);
                }

                return result;
            }
        }

        /// <summary>
        /// Determine the total number of nodes.
        /// </summary>
        public int NumNodes
        {
            get
            {
                var count = 0;
                // Counts every node reachable from the roots, at any depth.
                ForEachNode((node, depth) => ++count);

                return count;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Kept so SaveTo can create a CSV writer long after loading; the private constructor
        /// rejects null for it.
        /// </summary>
        private readonly ICsvFactory csvFactory;
        /// <summary>
        /// Backing array for ConstantNames; constant i of every node lines up with name i.
        /// </summary>
        private readonly string[] constantNames;

        /// <summary>
        /// Construct empty error-containing database.
        /// </summary>
        /// <param name="factory">CSV factory</param>
        private TaxonomyDatabase(ICsvFactory factory)
        {
            // Builds an instance that holds only the CSV factory and an empty error list; LoadFrom
            // uses it to collect errors while parsing and returns it as is when parsing must stop.
            csvFactory = factory ?? throw new ArgumentNullException(nameof(factory));

            errors = new List<TaxonomyError>();
            // The read-only wrapper is a view over the errors list, so errors added later, also by
            // ValidateDatabase, show up in WarningsAndErrors.
            WarningsAndErrors = new ReadOnlyCollection<TaxonomyError>(errors);
        }

        /// <summary>
        /// Construct the database.
        /// </summary>
        /// <param name="csvFactory">CSV factory</param>
        /// <param name="roots">List of tree roots</param>
        /// <param name="constantNames">List of constant names</param>
        /// <param name="translations">List of translation cultures</param>
        public TaxonomyDatabase(ICsvFactory csvFactory, IEnumerable<TaxonomyGraphNode> roots, IEnumerable<string> constantNames, IEnumerable<CultureInfo> translations)
            : this(csvFactory)
        {
            // Each of the three sequences must be non-null, non-empty and free of null elements; a
            // null sequence gives ArgumentException here rather than ArgumentNullException.
            if (IsNullEmptyOrSparse(roots))
            {
                throw new ArgumentException("Null, empty or sparse: " + nameof(roots));
            }

            if (IsNullEmptyOrSparse(constantNames))
            {
                throw new ArgumentException("Null, empty or sparse: " + nameof(constantNames));
            }

            if (IsNullEmptyOrSparse(translations))
            {
                throw new ArgumentException("Null, empty or sparse: " + nameof(translations));
            }

            // ToList and ToArray take copies, so later changes to the caller's sequences do not
            // reach the database, while Sort's in-place reordering of the roots list is seen
            // through Roots.
            this.roots = roots.ToList();
            Roots = new ReadOnlyCollection<TaxonomyGraphNode>(this.roots);

            this.constantNames = constantNames.ToArray();
            ConstantNames = new ReadOnlyCollection<string>(this.constantNames);

            this.translations = translations.ToArray();
            Translations = new ReadOnlyCollection<CultureInfo>(this.translations);
        }
        #endregion

        #region Load, save and etc...
        /// <summary>
        /// Load database from CSV.
        /// </summary>
        /// <param name="csvFactory">CSV factory</param>
        /// <param name="textReader">Text reader</param>
        public static TaxonomyDatabase LoadFrom(ICsvFactory csvFactory, TextReader textReader)
        {
            if (csvFactory is null)
            {
                throw new ArgumentNullException(nameof(csvFactory));
            }

            if (textReader is null)
            {
                throw new ArgumentNullException(nameof(textReader));
            }

            // Read header
            using (var csvReader = csvFactory.ReadFrom(textReader, CsvDelimiter))
            {
                // Parsing errors go into this instance; on success they are copied into the
                // database that is returned, so warnings found during loading stay visible.
                var errorDB = new TaxonomyDatabase(csvFactory);

                // Read first record
                var recordNumber = 0;
                // The first record is the header, and it is reported as record 0; data rows are
                // numbered from 1.
                var record = csvReader.Read();
                if (record is null)
                {
                    // Input with no records at all gives an instance with a single error and no
                    // trees.
                    errorDB.errors.Add(new TaxonomyError("The file is emtpy!"));
                    return errorDB;
                }

                // Check for leading or trailing whitespaces
                CheckForLeadingOrTrailingWhitespaces(errorDB.errors, record, recordNumber);

                // Check header
                if (record.Length < 3)
                {
                    // Fewer than three columns cannot hold ID, Parent ID and Latin, so loading
                    // stops here.
                    errorDB.errors.Add(new TaxonomyError("There must be least 3 columns!", recordNumber));
                    return errorDB;
                }

                // Header checks compare untrimmed text, so a header field such as " ID" fails here
                // even though its whitespace alone would only be a warning.
                if (!CheckHeader(0, CsvID, record, recordNumber, errorDB))
                {
                    return errorDB;
                }

                if (!CheckHeader(1, CsvParentID, record, recordNumber, errorDB))
                {
                    return errorDB;
                }

                if (!CheckHeader(2, CsvLatin, record, recordNumber, errorDB))
                {
                    return errorDB;
                }

                // columnIndex is shared by both loops: culture columns run from index 3 up to the
                // first field that CultureInfo rejects with CultureNotFoundException, and that
                // field and every later one become constant names, even one that would parse as a
                // culture.
                var columnIndex = 3;
                var cultures = new List<CultureInfo>();
                for (; columnIndex < record.Length; columnIndex++)
                {
                    try
                    {
                        // Header fields are trimmed before they are parsed as culture names, and
                        // the same holds for constant names below.
                        cultures.Add(new CultureInfo(record[columnIndex].Trim()));
                    }
                    catch (CultureNotFoundException)
                    {
                        break;
                    }
                }

                var constantNames = new List<string>();
                for (; columnIndex < record.Length; columnIndex++)
                {
                    constantNames.Add(record[columnIndex].Trim());
                }

                // Read items
                var csvEntries = new List<CsvEntry>();
                // The header's field count is the width every data row must have.
                var numColumns = record.Length;

                // translations and constants are scratch buffers reused for each row; CreateCopy
                // later gives each entry its own arrays so the next row does not overwrite them.
                var translations = new string[cultures.Count];
                // A single all-null array handed to every row that has no translation at all, so
                // all such entries share this one array instance.
                var translationsAllNUll = new string[cultures.Count];
                var constants = new double[constantNames.Count];

                // Invariant culture keeps number parsing the same on every machine, with '.' as
                // decimal separator.
                var culture = CultureInfo.InvariantCulture;

                while ((record = csvReader.Read()) != null)
                {
                    // Counts every data row, including rows skipped for errors, so reported record
                    // numbers match row positions in the file.
                    recordNumber++;

                    // Check for leading or trailing whitespaces
                    CheckForLeadingOrTrailingWhitespaces(errorDB.errors, record, recordNumber);

                    // Parse and check taxons
                    if (record.Length != numColumns)
                    {
                        // A row with the wrong width is reported and skipped, and parsing goes on
                        // so more errors can be collected in one run.
                        errorDB.errors.Add(new TaxonomyError($"Record has invalid number of fields! Expected: {numColumns}; Actual: {record.Length}", recordNumber));
                        continue;
                    }

                    // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "
                    // -1 " parses as a root marker.
                    if (!int.TryParse(record[0], NumberStyles.Integer, culture, out var id))
                    {
                        errorDB.errors.Add(new TaxonomyError("Failed to parse ID! Field: " + record[0], recordNumber, 0));
                        continue;
                    }

                    if (!int.TryParse(record[1], NumberStyles.Integer, culture, out var parentID))
                    {
                        errorDB.errors.Add(new TaxonomyError("Failed to parse Parent ID! Field: " + record[1], recordNumber, 1));
                        continue;
                    }

                    // The Latin name is stored untrimmed; surrounding whitespace was already
                    // reported as a warning.
                    var latin = record[2];

                    var containsAtLeastOneTranslation = false;
                    // Culture column i lives at field 3 + i; a blank or whitespace-only field
                    // becomes null, anything else is trimmed and marks the row as having at least
                    // one translation.
                    for (columnIndex = 0; columnIndex < cultures.Count; columnIndex++)
                    {
                        var fieldText = record[3 + columnIndex];
                        if (string.IsNullOrWhiteSpace(fieldText))
                        {
                            translations[columnIndex] = null;
                        }
                        else
                        {
                            translations[columnIndex] = fieldText.Trim();
                            containsAtLeastOneTranslation = true;
                        }
                    }

                    // Constant column i comes after all culture columns, so with 2 cultures
                    // constant 0 is read from field 3 + 2 + 0 = 5.
                    for (columnIndex = 0; columnIndex < constantNames.Count; columnIndex++)
                    {
                        var index = 3 + cultures.Count + columnIndex;
                        var fieldText = record[index];
                        if (string.IsNullOrWhiteSpace(fieldText))
                        {
                            // NaN marks a missing constant; IsFull, FillDataBase, SaveTo and the
                            // export all treat NaN as absent.
                            constants[columnIndex] = double.NaN;
                        }
                        else
                        {
                            // Float style accepts a sign, decimal point and exponent but no
                            // thousands separators. A failed parse leaves 0 in the buffer and the
                            // row is still kept, but the error it adds is fatal.
                            if (!double.TryParse(fieldText, NumberStyles.Float, culture, out constants[columnIndex]))
                            {
                                errorDB.errors.Add(new TaxonomyError($"Failed to parse constant! Constant name: {constantNames[columnIndex]}; Field: {fieldText}", recordNumber, index));
                            }
                        }
                    }

                    // Rows without any translation share translationsAllNUll instead of receiving
                    // a copy of the scratch buffer.
                    csvEntries.Add(new CsvEntry(id, parentID, latin, containsAtLeastOneTranslation ? CreateCopy(translations) : translationsAllNUll, CreateCopy(constants)));
                }

                // Each extra occurrence of an ID gives its own error, so an ID seen three times
                // gives two errors.
                errorDB.ForEachDuplicate(csvEntries.Select(e => e.ID), duplicateID =>
                {
                    errorDB.errors.Add(new TaxonomyError(string.Format(CultureInfo.InvariantCulture, "Duplicate ID found: {0}!", duplicateID)));
                });

                // Build database hierarchy
                var addedIds = new Dictionary<int, TaxonomyGraphNode>();

                // Links entries to parents over repeated passes, so rows may come in any order.
                // Example: child 2 with parent 1 listed before root 1: pass one adds 1 and flags 2
                // as missing, pass two adds 2 with nothing missing, and the loop ends. A pass that
                // adds nothing ends the loop too, which stops rows whose parent never appears, or
                // that form a cycle, from looping forever.
                var anyMissingSomewhere = true;
                var anyAdded = true;
                while (anyMissingSomewhere && anyAdded)
                {
                    anyMissingSomewhere = false;
                    anyAdded = false;

                    foreach (var entry in csvEntries)
                    {
                        // A later row with an ID that is already linked is skipped here; duplicate
                        // IDs are reported above. Only the first row for each ID reaches the tree.
                        if (addedIds.ContainsKey(entry.ID))
                        {
                            continue;
                        }

                        // A row whose Parent ID is the root marker becomes a root whatever its own
                        // ID is.
                        if (entry.ParentID == NoParentID)
                        {
                            addedIds.Add(entry.ID, new TaxonomyGraphNode(entry.ID, null, entry.Latin, entry.Translations, entry.Constants));
                            anyAdded = true;
                        }
                        else
                        {
                            if (addedIds.TryGetValue(entry.ParentID, out var parent))
                            {
                                // The node only records its parent here; children lists are filled
                                // after every node exists.
                                addedIds.Add(entry.ID, new TaxonomyGraphNode(entry.ID, parent, entry.Latin, entry.Translations, entry.Constants));
                                anyAdded = true;
                            }
                            else
                            {
                                anyMissingSomewhere = true;
                            }
                        }
                    }
                }

                // Still true only when the last pass left entries unlinked, and those entries get
                // no node.
                if (anyMissingSomewhere)
                {
                    errorDB.errors.Add(new TaxonomyError("At least one record references a missing parent!"));
                }

                // Construct database
                var roots = new List<TaxonomyGraphNode>();
                // Fills each parent's writable children list and the root list from the Parent
                // link of every linked node.
                foreach (var node in addedIds.Values)
                {
                    if (node.Parent is { } parent)
                    {
                        parent.children.Add(node);
                    }
                    else
                    {
                        roots.Add(node);
                    }
                }

                // Return result
                if (roots.Count == 0 || cultures.Count == 0 || constantNames.Count == 0)
                {
                    // An empty forest or a header with no culture or no constant column ends
                    // loading with an error, which also keeps the public constructor below from
                    // throwing on empty lists.
                    errorDB.errors.Add(new TaxonomyError("The file has no valid records, translation columns or constant columns!"));
                    return errorDB;
                }

                // Culture and constant lists are non-null and non-empty here, so the constructor's
                // checks pass.
                var result = new TaxonomyDatabase(csvFactory, roots, constantNames, cultures);
                result.errors.AddRange(errorDB.errors);

                // ValidateDatabase throws when errors are present, so it runs only when parsing
                // found no fatal error, and its findings are added to the same list.
                if (!result.HasError)
                {
                    result.ValidateDatabase();
                }

                return result;
            }


            // Adds a warning, not an error, for each field that starts or ends with whitespace;
            // quotes in the field are doubled in the message so the shown content stays readable.
            static void CheckForLeadingOrTrailingWhitespaces(List<TaxonomyError> errors, string[] record, int recordNumber)
            {
                for (var fieldIndex = 0; fieldIndex < record.Length; fieldIndex++)
                {
                    var field = record[fieldIndex];
                    if (HasLeadingOrTrailingWhiteSpace(field))
                    {
                        errors.Add(new TaxonomyError($"Leading or trailing whitespace detected. Content: \"{field.Replace("\"", "\"\"")}\"", recordNumber, fieldIndex, isWarning: true));
                    }
                }
            }
        }

        /// <summary>
        /// Save database to CSV.
        /// </summary>
        /// <param name="textWriter">Text writer</param>
        public void SaveTo(TextWriter textWriter)
        {
            if (textWriter is null)
            {
                throw new ArgumentNullException(nameof(textWriter));
            }

            // A database with any fatal error cannot be saved.
            if (HasError)
            {
                throw CreateHasErrorException();
            }

            // The writer is disposed when the block ends, including when a write throws.
            using (var writer = csvFactory.WriteTo(textWriter, CsvDelimiter))
            {
                // Write header
                writer.WriteField(CsvID);
                // The header mirrors the layout LoadFrom expects: fixed columns, then culture
                // names, then constant names.
                writer.WriteField(CsvParentID);
                writer.WriteField(CsvLatin);
                // Culture Name is written, which is the form LoadFrom parses back with new
                // CultureInfo.
                foreach (var culture in translations)
                {
                    writer.WriteField(culture.Name);
                }

                foreach (var constant in constantNames)
                {
                    writer.WriteField(constant);
                }

                // Write records
                ForEachNode((node, depth) =>
                {
                    // NextRecord comes before each node's fields, closing the header or the
                    // previous row; rows are written parent before children, though LoadFrom
                    // accepts any order.
                    writer.NextRecord();

                    // Write taxon
                    writer.WriteField(node.ID.ToString(CultureInfo.InvariantCulture));
                    // Roots get the root marker so that loading the file links them as roots
                    // again.
                    if (node.Parent is null)
                    {
                        writer.WriteField(NoParentID.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        writer.WriteField(node.Parent.ID.ToString(CultureInfo.InvariantCulture));
                    }

                    writer.WriteField(node.Latin);
                    foreach (var translation in node.Translations)
                    {
                        // Null and empty translations both become empty fields, which LoadFrom
                        // reads back as null.
                        if (string.IsNullOrEmpty(translation))
                        {
                            writer.WriteField(string.Empty);
                        }
                        else
                        {
                            writer.WriteField(translation);
                        }
                    }

                    foreach (var constant in node.Constants)
                    {
                        // Missing constants become empty fields, which LoadFrom reads back as NaN.
                        if (double.IsNaN(constant))
                        {
                            writer.WriteField(string.Empty);
                        }
                        else
                        {
                            // The "R" round-trip format with invariant culture lets LoadFrom parse
                            // back the same double value.
                            writer.WriteField(constant.ToString("R", CultureInfo.InvariantCulture));
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Export database to Zennorio 3D text model file.
        /// </summary>
        /// <param name="storage">Storage</param>
        /// <param name="directoryPath">Directory path</param>
        public void ExportToZennorio3D(IPlatformStorage storage, IStoragePath directoryPath)
        {
            if (storage is null)
            {
                throw new ArgumentNullException(nameof(storage));
            }

            // A null path or a path that names a file is rejected before the storage is touched.
            if (directoryPath is null || directoryPath.IsFile)
            {
                throw new ArgumentException("Invalid directory!");
            }

            // Creates the target directory when it is absent.
            if (!storage.Exists(directoryPath))
            {
                storage.CreateDirectory(directoryPath);
            }

            // Remove all .txm files in this directory
            foreach (var entry in storage.GetEntries(directoryPath, true))
            {
                // Only file entries are considered; directories are left alone.
                if (!entry.IsFile)
                {
                    continue;
                }

                // The extension check ignores case, so ".TXM" files are removed as well.
                if (!string.Equals(Path.GetExtension(entry.Name), ".txm", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Clears old .txm output so files for cultures no longer present do not remain.
                storage.Delete(entry, recursive: false);
            }

            // Pairs the index of each required constant with the element name used in the export;
            // a missing name throws here, after the old .txm files have already been deleted.
            var constantIndices = new[]
            {
                Tuple.Create(FindConstantIndex("Density (kg/m3)"), "Density"),
                Tuple.Create(FindConstantIndex("A"), "A"),
                Tuple.Create(FindConstantIndex("Wessolly Drag Factor"), "DragFactor_Wessolly"),
                Tuple.Create(FindConstantIndex("Wessolly MOR N/mm2"), "YieldStrength"),
                Tuple.Create(FindConstantIndex("Wessolly MOR N/mm2 70%"), "YieldStrength70"),
            };

            // Index -1 writes default.txm with ranks and constants; each culture then gets its own
            // file carrying that culture's translations.
            WriteZennorio3DFile(storage, directoryPath, -1, constantIndices);
            for (var i = 0; i < Translations.Count; i++)
            {
                WriteZennorio3DFile(storage, directoryPath, i, constantIndices);
            }
        }


        /// <summary>
        /// Returns the first ordinal, case-sensitive match and throws a plain Exception listing
        /// every known name when there is none.
        /// </summary>
        private int FindConstantIndex(string name)
        {
            for (var i = 0; i < constantNames.Length; i++)
            {
                if (!string.Equals(constantNames[i], name, StringComparison.Ordinal))
                {
                    continue;
                }

                return i;
            }

            throw new Exception($"Could not find the specified constant! Constant: {name}; ConstantNames: {string.Join(", ", constantNames)}");
        }

        /// <summary>
        /// Writes one complete XML file: the settings close the storage stream when the writer is
        /// disposed and give UTF-8 output, two-space indents and CRLF line breaks.
        /// </summary>
        private void WriteZennorio3DFile(IPlatformStorage storage, IStoragePath directoryPath, int translationIndex, Tuple<int, string>[] constantIndices)
        {
            var settings = new System.Xml.XmlWriterSettings();
            settings.CloseOutput = true;
            settings.Encoding = System.Text.Encoding.UTF8;
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.NewLineChars = "\r\n";

            // A culture file is named after the culture, for example "de-DE.txm"; index -1 gives
            // "default.txm".
            var fileName = translationIndex >= 0 ? Translations[translationIndex].Name + ".txm" : "default.txm";

            using (var writer = System.Xml.XmlWriter.Create(storage.OpenWrite(directoryPath.Combine(fileName, false)), settings))
            {
                // Layout: an unnamed <o> root holding a Ranks object with four entries named ordo,
                // familia, genus and species, then a Trees object with one entry per root.
                writer.WriteStartDocument();

                // Write header object
                WriteSettingObjectStart(writer);

                // Write ranks
                WriteSettingObjectStart(writer, "Ranks");
                // Each rank is an unnamed object holding a single string value called Name.
                WriteSettingObjectStart(writer);
                WriteSettingValue(writer, "Name", "ordo");
                WriteSettingObjectEnd(writer);
                WriteSettingObjectStart(writer);
                WriteSettingValue(writer, "Name", "familia");
                WriteSettingObjectEnd(writer);
                WriteSettingObjectStart(writer);
                WriteSettingValue(writer, "Name", "genus");
                WriteSettingObjectEnd(writer);
                WriteSettingObjectStart(writer);
                WriteSettingValue(writer, "Name", "species");
                WriteSettingObjectEnd(writer);
                WriteSettingObjectEnd(writer);

                // Write trees
                WriteSettingObjectStart(writer, "Trees");
                // Trees are written in the order of the roots list, so calling Sort first gives
                // sorted output.
                foreach (var root in Roots)
                {
                    WriteZennorio3DTree(writer, root, translationIndex, constantIndices);
                }

                WriteSettingObjectEnd(writer); // End-of-trees

                // Write footer
                WriteSettingObjectEnd(writer);
            }
        }

        /// <summary>
        /// Writes a node as an unnamed object with its Latin Name, then either its translation
        /// (culture file) or its rank and constants (default file), then a Children object,
        /// recursing into each child.
        /// </summary>
        private static void WriteZennorio3DTree(XmlWriter writer, TaxonomyGraphNode node, int translationIndex, Tuple<int, string>[] constantIndices)
        {
            if (writer is null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // Checked again at every level of the recursion.
            if (IsNullEmptyOrSparse(constantIndices))
            {
                throw new ArgumentException("constantIndices is null, empty, or has null items!");
            }

            // Start tree
            WriteSettingObjectStart(writer);

            // Write name
            WriteSettingValue(writer, "Name", node.Latin);

            // Write name translation
            if (translationIndex >= 0)
            {
                // A null or empty translation is left out, so the node carries only its Latin name
                // in that file.
                if (!string.IsNullOrEmpty(node.Translations[translationIndex]))
                {
                    // One language export, write translation
                    WriteSettingValue(writer, "Translation", node.Translations[translationIndex]);
                }
            }
            else
            {
                // Multi language export, write rank
                switch (node.Depth)
                {
                    // Depth picks the rank: 0 ordo, 1 familia, 2 genus, 3 species.
                    case 0: WriteSettingValue(writer, "Rank", "ordo"); break;
                    case 1: WriteSettingValue(writer, "Rank", "familia"); break;
                    case 2: WriteSettingValue(writer, "Rank", "genus"); break;
                    case 3: WriteSettingValue(writer, "Rank", "species"); break;
                    // A node deeper than 3 throws, so a default export needs trees at most four
                    // levels deep; this only applies to the default file.
                    default: throw new Exception($"Invalid node depth: {node.Depth}!");
                }

                // Write constants (this is only written when multi-language export is used)
                var writeProperties = false;

                // The Properties element opens at the first constant that is not NaN, so a node
                // missing all the listed constants gets no Properties element; unlike the other
                // containers it has no t attribute.
                foreach (var constantData in constantIndices)
                {
                    if (!double.IsNaN(node.Constants[constantData.Item1]))
                    {
                        if (!writeProperties)
                        {
                            writeProperties = true;
                            writer.WriteStartElement("Properties");
                        }

                        // Item1 indexes the node's constants and Item2 names the element, for
                        // example the value at the index of "A" is written as element A.
                        WriteSettingValue(writer, constantData.Item2, node.Constants[constantData.Item1]);
                    }
                }

                if (writeProperties)
                {
                    // Closes Properties only if it was opened above.
                    writer.WriteFullEndElement();
                }
            }

            // Write children
            if (node.Children.Count != 0)
            {
                // The Children object is written only for nodes that have children.
                WriteSettingObjectStart(writer, "Children");

                foreach (var childNode in node.Children)
                {
                    WriteZennorio3DTree(writer, childNode, translationIndex, constantIndices);
                }

                WriteSettingObjectEnd(writer);
            }

            // End tree
            WriteSettingObjectEnd(writer);
        }

        /// <summary>
        /// Starts an unnamed object element &lt;o&gt;, as used for list entries.
        /// </summary>
        private static void WriteSettingObjectStart(System.Xml.XmlWriter writer)
        {
            if (writer is null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            writer.WriteStartElement("o");
        }

        /// <summary>
        /// Starts a named object: an element named after the setting with t="o"; names with
        /// surrounding whitespace are rejected before XmlWriter sees them.
        /// </summary>
        private static void WriteSettingObjectStart(System.Xml.XmlWriter writer, string name)
        {
            if (writer is null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            if (string.IsNullOrEmpty(name) || !string.Equals(name, name.Trim(), StringComparison.Ordinal))
            {
                throw new ArgumentException("Name is null, empty, or has leading or trailing whitespaces!");
            }

            writer.WriteStartElement(name);
            // The t attribute marks the entry type: "o" object, "s" string, "d" double.
            writer.WriteAttributeString("t", "o");
        }

        private static void WriteSettingObjectEnd(System.Xml.XmlWriter writer)
        {
            if (writer is null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // WriteFullEndElement writes an explicit end tag, so an empty object comes out as a
            // start and end tag pair rather than a self-closing element.
            writer.WriteFullEndElement();
        }

        /// <summary>
        /// Writes a string setting as an element with t="s" and the text in the v attribute; a null
        /// value throws.
        /// </summary>
        private static void WriteSettingValue(System.Xml.XmlWriter writer, string name, string value)
        {
            if (writer is null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            if (string.IsNullOrEmpty(name) || !string.Equals(name, name.Trim(), StringComparison.Ordinal))
            {
                throw new ArgumentException("Name is null, empty, or has leading or trailing whitespaces!");
            }

            if (value is null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            writer.WriteStartElement(name);
            writer.WriteAttributeString("t", "s");
            writer.WriteAttributeString("v", value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a double setting with t="d"; the value uses the round-trip "R" format with
        /// invariant culture, and callers skip NaN before calling.
        /// </summary>
        private static void WriteSettingValue(System.Xml.XmlWriter writer, string name, double value)
        {
            if (writer is null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            if (string.IsNullOrEmpty(name) || !string.Equals(name, name.Trim(), StringComparison.Ordinal))
            {
                throw new ArgumentException("Name is null, empty, or has leading or trailing whitespaces!");
            }

            writer.WriteStartElement(name);
            writer.WriteAttributeString("t", "d");
            writer.WriteAttributeString("v", value.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }
        #endregion

        #region Private helpers
        /// <summary>
        /// Returns a new array of the same length holding the same elements; the elements
        /// themselves are not copied.
        /// </summary>
        private static T[] CreateCopy<T>(T[] array)
        {
            var copy = new T[array.Length];
            Array.Copy(array, copy, copy.Length);

            return copy;
        }

        /// <summary>
        /// Looks only at the first and last character, so " a" and "a " match while "a b" does not;
        /// null and empty give false.
        /// </summary>
        private static bool HasLeadingOrTrailingWhiteSpace(string str)
        {
            if (str is null || str.Length == 0)
            {
                return false;
            }

            return char.IsWhiteSpace(str, 0) || char.IsWhiteSpace(str, str.Length - 1);
        }

        /// <summary>
        /// Shared by every member that refuses to run while HasError is true.
        /// </summary>
        private static Exception CreateHasErrorException()
        {
            return new InvalidOperationException("The taxonomy database has at least one fatal error, and can not be used!");
        }

        /// <summary>
        /// Calls action for each item already seen before, using the default equality of T, so an
        /// item that appears n times is reported n - 1 times.
        /// </summary>
        private void ForEachDuplicate<T>(IEnumerable<T> collection, Action<T> action)
        {
            if (collection is null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            if (action is null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var hashSet = new HashSet<T>();
            foreach (var item in collection)
            {
                if (hashSet.Contains(item))
                {
                    action(item);
                }
                else
                {
                    hashSet.Add(item);
                }
            }
        }
        #endregion

        #region Validation
        /// <summary>
        /// Adds findings to errors instead of throwing; LoadFrom calls it only when no fatal error
        /// exists, and the guard throws otherwise.
        /// </summary>
        private void ValidateDatabase()
        {
            if (HasError)
            {
                throw CreateHasErrorException();
            }

            // A null culture or an empty constant name ends validation at once, because later
            // checks read culture names and use constant names as keys.
            for (var i = 0; i < translations.Length; i++)
            {
                if (translations[i] is null)
                {
                    errors.Add(new TaxonomyError($"Null translation at index: {i}!"));
                    return;
                }
            }

            for (var i = 0; i < constantNames.Length; i++)
            {
                if (string.IsNullOrEmpty(constantNames[i]))
                {
                    errors.Add(new TaxonomyError($"Null or empty constant name at index: {i}!"));
                    return;
                }
            }

            // Check for duplicates
            ForEachDuplicate(translations, (duplicateCulture) =>
            {
                // Passes 0 as the record number, the number LoadFrom gives the header, where
                // cultures and constant names come from.
                errors.Add(new TaxonomyError($"Duplicate culture detected: {duplicateCulture.Name}!", 0));
            });

            ForEachDuplicate(constantNames, (duplicateConstName) =>
            {
                errors.Add(new TaxonomyError($"Duplicate constant name: {duplicateConstName}!", 0));
            });

            // Check for whitespaces
            for (var i = 0; i < constantNames.Length; i++)
            {
                var constantName = constantNames[i];
                // Repeats the emptiness check of the loop above, which would already have
                // returned.
                if (string.IsNullOrEmpty(constantName))
                {
                    errors.Add(new TaxonomyError($"Null or empty constant name: {constantName}! (index: {i})"));
                }

                if (HasLeadingOrTrailingWhiteSpace(constantName))
                {
                    errors.Add(new TaxonomyError($"Leading or trailing whitespace in constant name: \"{constantName}\"!"));
                }
            }

            // Check for en-US
            if (translations.FirstOrDefault(culture => string.Equals(culture.Name, "en-US", StringComparison.Ordinal)) is null)
            {
                // A missing en-US culture is only a warning.
                errors.Add(new TaxonomyError("en-US translation missing.", isWarning: true));
            }

            // Check nodes
            var ids = new HashSet<int>();
            // Collects the IDs per exact, case-sensitive Latin name, so duplicates can be reported
            // with all their IDs after the walk.
            var latinNames = new Dictionary<string, List<int>>(StringComparer.Ordinal);

            // Node count used afterwards to check that IDs cover 0 to count - 1.
            var numNodes = 0;
            ForEachNode((node, depth) =>
            {
                ++numNodes;

                // Check for duplicate or invalid IDs
                if (ids.Contains(node.ID))
                {
                    // A repeated ID is reported with the node's Latin path; only the first node
                    // seen with an ID goes on to the range checks.
                    errors.Add(new TaxonomyError($"Duplicate ID found: {node.ID}! (path: {node.LatinPath})"));
                }
                else
                {
                    ids.Add(node.ID);

                    // The root marker value is an error as an ID, while any other negative ID is
                    // only a warning.
                    if (node.ID == NoParentID)
                    {
                        errors.Add(new TaxonomyError($"Invalid ID found: {node.ID}! (path: {node.LatinPath})"));
                    }
                    else if (node.ID < 0)
                    {
                        errors.Add(new TaxonomyError($"Negative ID found: {node.ID}! (path: {node.LatinPath})", isWarning: true));
                    }
                }

                // Check latin
                if (!latinNames.TryGetValue(node.Latin, out var latinIds))
                {
                    latinIds = new List<int>();
                    latinNames.Add(node.Latin, latinIds);
                }

                // Every node adds its ID, so a Latin name used once ends with a list of one.
                latinIds.Add(node.ID);

                // Check translations
                for (var i = 0; i < node.Translations.Count; i++)
                {
                    var translation = node.Translations[i];
                    // An empty string counts as an error while null is accepted, since null is how
                    // a missing translation is stored.
                    if (translation is { } && translation.Length == 0)
                    {
                        errors.Add(new TaxonomyError($"Empty translation found! (language: {translations[i].Name}; id: {node.ID}; path: {node.LatinPath})"));
                    }

                    if (HasLeadingOrTrailingWhiteSpace(translation))
                    {
                        errors.Add(new TaxonomyError($"Leading or trailing whitespace in translation: \"{translation}\" (language: {translations[i].Name}; id: {node.ID}; path: {node.LatinPath})!", isWarning: true));
                    }

                    // Only a warning; RemoveTranslationsIfSameAsLatin clears these translations.
                    if (string.Equals(translation, node.Latin, StringComparison.Ordinal))
                    {
                        errors.Add(new TaxonomyError($"Translation is same as latin: {translation} (language: {translations[i].Name}; id: {node.ID}; path: {node.LatinPath})!", isWarning: true));
                    }
                }

                // Check constants
                for (var i = 0; i < node.Constants.Count; i++)
                {
                    var constant = node.Constants[i];

                    // Zero, negative and infinite values give warnings; NaN fails both tests, so
                    // missing constants are not reported.
                    if (double.IsInfinity(constant) || constant <= 0.0)
                    {
                        errors.Add(new TaxonomyError($"Invalid constant: {constant} (id: {node.ID}; path: {node.LatinPath})!", isWarning: true));
                    }
                }

                // Check parent
                if (node.Parent is null && depth != 0)
                {
                    // A node below the top level with no parent has lost its link.
                    errors.Add(new TaxonomyError($"Missing parent found! (id: {node.ID}; latin: {node.Latin})"));
                }

                // A node listed as its own parent is an error.
                if (ReferenceEquals(node.Parent, node))
                {
                    errors.Add(new TaxonomyError($"Node parent and node are the same! (id: {node.ID}; latin: {node.Latin})"));
                }
            });

            // Check all IDs are existing between <0-numNodes>
            for (var i = 0; i < numNodes; i++)
            {
                // Warns for each value in 0 to numNodes - 1 that no node uses; with three nodes
                // using IDs 0, 1 and 5, only 2 is reported, and 5 itself gives no warning.
                if (!ids.Contains(i))
                {
                    errors.Add(new TaxonomyError($"IDs not continuous! Missing ID: {i}!", isWarning: true));
                }
            }

            // Validate latin names
            foreach (var element in latinNames)
            {
                // Latin names shared by several nodes are warnings that list every ID using the
                // name.
                if (element.Value.Count > 1)
                {
                    errors.Add(new TaxonomyError($"Duplicate latin name found: {element.Key}! (IDs: {string.Join(", ", element.Value)})", isWarning: true));
                }
            }
        }
        #endregion

        #region Processes and tools
        /// <summary>
        /// Pre-order recursion: calls action on the node and then walks its children at depth + 1,
        /// so recursion depth equals tree depth.
        /// </summary>
        private static void ForEachNodeCore(TaxonomyGraphNode node, Action<TaxonomyGraphNode, int> action, int depth)
        {
            action(node, depth);

            for (var i = 0; i < node.Children.Count; i++)
            {
                ForEachNodeCore(node.Children[i], action, depth + 1);
            }
        }

        /// <summary>
        /// Enumerate all nodes.
        /// </summary>
        /// <param name="action">Action (node, depth) to call on each node</param>
        public void ForEachNode(Action<TaxonomyGraphNode, int> action)
        {
            if (action is null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // Roots are visited in list order, each starting at depth 0.
            for (var i = 0; i < roots.Count; i++)
            {
                ForEachNodeCore(roots[i], action, 0);
            }
        }

        /// <summary>
        /// Remove all translations if same as latin.
        /// </summary>
        public void RemoveTranslationsIfSameAsLatin()
        {
            // Editing is refused while the database has fatal errors.
            if (HasError)
            {
                throw CreateHasErrorException();
            }

            ForEachNode((node, depth) =>
            {
                for (var i = 0; i < node.Translations.Count; i++)
                {
                    if (!string.Equals(node.Latin, node.Translations[i], StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Writes to the node's own translation array; null means missing, so SaveTo
                    // writes an empty field and the export leaves the translation out.
                    node.translations[i] = null;
                }
            });
        }

        /// <summary>
        /// Sort trees and all child nodes.
        /// </summary>
        public void Sort()
        {
            // Snapshot before clearing: OrderBy is lazy, so ordering the list itself after Clear
            // would yield nothing. OrderBy is stable, so names equal when case is ignored keep
            // their previous order.
            var rootArray = roots.ToArray();
            roots.Clear();
            roots.AddRange(rootArray.OrderBy(n => n.Latin, StringComparer.OrdinalIgnoreCase));

            ForEachNode((node, depth) =>
            {
                // The walk calls this before visiting the node's children and then reads the
                // refilled children list, so every level is sorted in one walk; nothing checks
                // HasError here.
                var array = node.Children.ToArray();
                node.children.Clear();
                node.children.AddRange(array.OrderBy(n => n.Latin, StringComparer.OrdinalIgnoreCase));
            });
        }

        /// <summary>
        /// Determine if every node has all of its constants set.
        /// </summary>
        public bool IsFull
        {
            // False as soon as any node has a NaN constant; an empty forest gives true.
            get
            {
                var isFull = true;
                ForEachNode((node, depth) =>
                {
                    for (var i = 0; i < node.Constants.Count; i++)
                    {
                        if (double.IsNaN(node.Constants[i]))
                        {
                            isFull = false;
                        }
                    }
                });

                return isFull;
            }
        }

        /// <summary>
        /// Fill database.
        /// </summary>
        public void FillDataBase()
        {
            if (HasError)
            {
                throw CreateHasErrorException();
            }

            // Store processed nodes for faster checks
            var processedNodes = new HashSet<TaxonomyGraphNode>();

            // Store markings to check for missing values for each iteration
            var markedToProcess = new HashSet<TaxonomyGraphNode>();
            // processedNodes holds nodes whose constants are final, markedToProcess holds nodes
            // ready this round, and keepMarkingsFor holds ready nodes whose siblings were not all
            // ready yet and must wait for a later round.
            var keepMarkingsFor = new HashSet<TaxonomyGraphNode>();
            // Reused buffer of one constant's present values among a parent's children.
            var childConstants = new List<double>();

            // Marks every unprocessed node whose children are all processed; leaves qualify on the
            // first call because they have no children.
            Action startCheckNewNodes = () =>
            {
                ForEachNode((node, depth) =>
                {
                    if (processedNodes.Contains(node))
                    {
                        return;
                    }

                    var allChildrenAreProcessed = true;
                    for (var i = 0; i < node.Children.Count; i++)
                    {
                        if (!processedNodes.Contains(node.Children[i]))
                        {
                            allChildrenAreProcessed = false;
                            break;
                        }
                    }

                    if (allChildrenAreProcessed)
                    {
                        markedToProcess.Add(node);
                    }
                });
            };

            // A temporary parent of all roots, so the roots' average is computed the same way as
            // other parents; it is never added to roots, so it never shows up in walks, saves or
            // exports.
            var virtualRoot = new TaxonomyGraphNode(int.MaxValue, null, "virtual root", new string[translations.Length], new double[constantNames.Length]);
            // Constants start as NaN: a default of 0 would count as present, block the upward
            // average and be copied down into every root missing that constant.
            for (var i = 0; i < virtualRoot.Constants.Count; i++)
            {
                virtualRoot.constants[i] = double.NaN;
            }

            // Only the virtual root's children list is filled; each root's Parent stays null,
            // which is why the walk below falls back to virtualRoot.
            virtualRoot.children.AddRange(roots);

            startCheckNewNodes();
            do
            {
                // Upward pass: a marked node whose siblings are all marked triggers filling its
                // parent's missing constants from all of them.
                ForEachNode((node, depth) =>
                {
                    if (!markedToProcess.Contains(node))
                    {
                        return;
                    }

                    TaxonomyGraphNode parent;
                    if (node.Parent is { } nodeParent)
                    {
                        parent = nodeParent;
                    }
                    else
                    {
                        parent = virtualRoot;
                    }

                    // Waiting until every sibling is marked ensures that each sibling's own
                    // values, filled in earlier rounds, are final before the parent's average uses
                    // them.
                    var allChildrenAreMarked = true;
                    for (var i = 0; i < parent.Children.Count; i++)
                    {
                        if (!markedToProcess.Contains(parent.Children[i]))
                        {
                            allChildrenAreMarked = false;
                            break;
                        }
                    }

                    if (!allChildrenAreMarked)
                    {
                        // Stays marked so the node is tried again once its siblings are ready.
                        keepMarkingsFor.Add(node);
                        return;
                    }

                    for (var i = 0; i < parent.Constants.Count; i++)
                    {
                        // Only missing parent constants are filled; values loaded from the file
                        // are kept.
                        if (!double.IsNaN(parent.Constants[i]))
                        {
                            continue;
                        }

                        // Fill inn missing constant
                        childConstants.Clear();
                        // Later siblings reach this parent with its constants already filled, so
                        // those constants are skipped then.
                        foreach (var childNode in parent.Children)
                        {
                            if (!double.IsNaN(childNode.Constants[i]))
                            {
                                childConstants.Add(childNode.Constants[i]);
                            }
                        }

                        // If no child has a value, the parent stays NaN. Example: children 500,
                        // 700 and NaN give (500 + 700) / 2 = 600.
                        if (childConstants.Count != 0)
                        {
                            // Calculate average
                            var avg = childConstants[0];
                            for (var j = 1; j < childConstants.Count; j++)
                            {
                                avg += childConstants[j];
                            }

                            avg /= childConstants.Count;

                            // Store value!
                            parent.constants[i] = avg;
                        }
                    }
                });

                // Update markings
                foreach (var marking in markedToProcess)
                {
                    // Nodes handled this round become processed, which lets their parents be
                    // marked by the next check.
                    if (keepMarkingsFor.Contains(marking))
                    {
                        continue;
                    }

                    // We have completed the marking
                    processedNodes.Add(marking);
                }

                // Markings that had to wait carry over into the next round.
                markedToProcess.Clear();
                foreach (var marking in keepMarkingsFor)
                {
                    markedToProcess.Add(marking);
                }

                keepMarkingsFor.Clear();

                // Find new nodes that we want to complete now
                startCheckNewNodes();
            }
            while (markedToProcess.Count != 0);

            // Fill in constants for the children
            ForEachNodeCore(virtualRoot, (node, depth) =>
            {
                // Downward pass from the virtual root, parents before children: each present value
                // is copied into children missing it, and a child filled this way passes the value
                // on to its own children when they are visited next.
                for (var i = 0; i < node.Constants.Count; i++)
                {
                    if (double.IsNaN(node.Constants[i]))
                    {
                        continue;
                    }

                    for (var j = 0; j < node.Children.Count; j++)
                    {
                        if (!double.IsNaN(node.Children[j].Constants[i]))
                        {
                            continue;
                        }

                        node.Children[j].constants[i] = node.Constants[i];
                    }
                }
            }, depth: -1);
        }

        /// <summary>
        /// Find node by ID.
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns>A node with the given ID or <see langword="null"/> if this database does not contain node with the given ID.</returns>
        public TaxonomyGraphNode FindByID(int id)
        {
            // Walks the whole forest even after a match; the first node in pre-order with the ID
            // is kept, and null results when none matches.
            TaxonomyGraphNode result = null;
            ForEachNode((node, depth) =>
            {
                if (node.ID == id && result is null)
                {
                    result = node;
                }
            });

            return result;
        }
        #endregion

        internal static bool IsNullEmptyOrSparse<T>(IEnumerable<T> enumerable)
        {
            // Enumerates the sequence up to three times; for a non-nullable value type T the null
            // test never matches.
            return enumerable is null || enumerable.Count() == 0 || enumerable.Where(item => item is null).Count() != 0;
        }

        /// <summary>
        /// One parsed data row before linking; its translation and constant arrays are copies,
        /// apart from the shared all-null translation array.
        /// </summary>
        private struct CsvEntry
        {
            internal readonly int ID;
            internal readonly int ParentID;
            internal readonly string Latin;
            internal readonly string[] Translations;
            internal readonly double[] Constants;

            internal CsvEntry(int id, int parentID, string latin, string[] translations, double[] constants)
            {
                ID = id;
                ParentID = parentID;
                Latin = latin;
                Translations = translations;
                Constants = constants;
            }
        }

        private static bool CheckHeader(int columnIndex, string expectedValue, string[] record, int recordNumber, TaxonomyDatabase errorDB)
        {
            // Exact ordinal comparison; a mismatch records the header's record number and the
            // column index and returns false, so LoadFrom stops.
            if (!string.Equals(record[columnIndex], expectedValue, StringComparison.Ordinal))
            {
                errorDB.errors.Add(new TaxonomyError($"Invalid column header! Expected: {expectedValue}; Actual: {record[columnIndex]}", recordNumber, columnIndex));
                return false;
            }

            return true;
        }
    }
}
