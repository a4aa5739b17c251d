/*
 * Loads a taxonomy from a CSV table whose rows hold an ID, a parent ID, a Latin name, per-culture
 * translations and numeric constants, and links the rows by parent ID into a forest of
 * TaxonomyGraphNode objects. Problems are collected as TaxonomyError entries rather than thrown,
 * and LoadFrom only runs ValidateDatabase when loading itself added no error. SaveTo,
 * RemoveTranslationsIfSameAsLatin and FillDataBase throw once HasError is true. ForEachNode, a
 * depth-first pre-order walk over the roots list, drives saving, validation, statistics, sorting
 * and filling. ExportToZennorio3D writes the same forest as XML setting files: one default file
 * plus one file per translation culture.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Globalization;
using System.Xml;

namespace Zennorio.Core.Taxonomy
{
	public class TaxonomyDatabase
	{
		/// <summary>
		/// Parent ID that marks a root row in the CSV. SaveTo writes it back for every node that
		/// has no parent.
		/// </summary>
		private const int NoParentID = -1;
		private const char CsvDelimiter = ',';
		private const string CsvID = "ID";
		private const string CsvParentID = "Parent ID";
		private const string CsvLatin = "Latin";

		private readonly ICsvFactory csvFactory;
		private readonly List<TaxonomyError> errors;
		/// <summary>
		/// Backing list for Roots. Sort reorders it in place, and ForEachNode walks it in this
		/// order.
		/// </summary>
		private readonly List<TaxonomyGraphNode> roots;
		/// <summary>
		/// Only the public constructor sets this and the fields around it. The error-only instance
		/// that LoadFrom can return keeps roots, constantNames and translations null.
		/// </summary>
		private readonly string[] constantNames;
		private readonly CultureInfo[] translations;

		/// <summary>
		/// Sets only the factory and the error list. WarningsAndErrors wraps the live list, so
		/// every later Add shows through it.
		/// </summary>
		private TaxonomyDatabase(ICsvFactory factory)
		{
			csvFactory = factory ?? throw new ArgumentNullException(nameof(factory));
			errors = new List<TaxonomyError>();
			WarningsAndErrors = new ReadOnlyCollection<TaxonomyError>(errors);
		}

		/// <summary>
		/// Each sequence must be non-null, non-empty and free of null items. It is copied into a
		/// private list or array, and a read-only wrapper is exposed over that copy.
		/// </summary>
		public TaxonomyDatabase(ICsvFactory csvFactory, IEnumerable<TaxonomyGraphNode> roots, IEnumerable<string> constantNames, IEnumerable<CultureInfo> translations)
			: this(csvFactory)
		{
			if(IsNullOrEmptyOrSparse(roots))
				throw new ArgumentException("Null, empty or sparse: roots");
			if(IsNullOrEmptyOrSparse(constantNames))
				throw new ArgumentException("Null, empty or sparse: constantNames");
			if(IsNullOrEmptyOrSparse(translations))
				throw new ArgumentException("Null, empty or sparse: translations");

			this.roots = roots.ToList();
			Roots = new ReadOnlyCollection<TaxonomyGraphNode>(this.roots);
			this.constantNames = constantNames.ToArray();
			ConstantNames = new ReadOnlyCollection<string>(this.constantNames);
			this.translations = translations.ToArray();
			Translations = new ReadOnlyCollection<CultureInfo>(this.translations);
		}

		/// <summary>
		/// Header problems stop loading at once and return the error-only database. A data row with
		/// a wrong field count or an unparseable ID is skipped, but the rest of the file is still
		/// read.
		/// </summary>
		public static TaxonomyDatabase LoadFrom(ICsvFactory csvFactory, TextReader textReader)
		{
			if(csvFactory == null)
				throw new ArgumentNullException(nameof(csvFactory));
			if(textReader == null)
				throw new ArgumentNullException(nameof(textReader));

			using(var csvReader = csvFactory.ReadFrom(textReader, CsvDelimiter))
			{
				var errorDB = new TaxonomyDatabase(csvFactory);
				int recordNumber = 0;
				// A null first record means the reader found no records at all.
				string[] record = csvReader.Read();
				if(record == null)
				{
					errorDB.errors.Add(new TaxonomyError("The file is emtpy!"));
					return errorDB;
				}
				CheckForLeadingOrTrailingWhitespaces(errorDB.errors, record, recordNumber);
				// Columns 0 to 2 must exist before CheckColumnHeader indexes them.
				if(record.Length < 3)
				{
					errorDB.errors.Add(new TaxonomyError("There must be least 3 columns!", recordNumber: recordNumber));
					return errorDB;
				}

				// Header names must match exactly, including case and whitespace.
				if(!CheckColumnHeader(0, CsvID, ref record, ref recordNumber, errorDB))
					return errorDB;
				if(!CheckColumnHeader(1, CsvParentID, ref record, ref recordNumber, errorDB))
					return errorDB;
				if(!CheckColumnHeader(2, CsvLatin, ref record, ref recordNumber, errorDB))
					return errorDB;

				// The index is shared by both loops. Columns after Latin are read as culture names
				// until CultureInfo rejects one, and every column from there on is a constant
				// name. Example: ID,Parent ID,Latin,en-US,de-DE,Density (kg/m3),A gives two
				// translations and two constants. A culture name placed after the first constant
				// becomes a constant name.
				int i = 3;
				var translations = new List<CultureInfo>();
				for(; i < record.Length; i++)
				{
					try
					{
						translations.Add(new CultureInfo(record[i].Trim().ToString()));
					}
					catch(CultureNotFoundException)
					{
						break;
					}
				}
				var constantNames = new List<string>();
				for(; i < record.Length; i++)
				{
					constantNames.Add(record[i].Trim().ToString());
				}

				var csvEntries = new List<CsvEntry>();
				// Every data row must have exactly as many fields as the header.
				int numColumns = record.Length;
				// Stays all null and is handed to every row that has no translation text. Rows
				// with any text instead get their own copy of translationsNative.
				string[] translationsFriendly = new string[translations.Count];
				string[] translationsNative = new string[translations.Count];
				// Buffer reused for every row. CreateCopy gives each entry its own array.
				double[] constantsEntry = new double[constantNames.Count];
				while((record = csvReader.Read()) != null)
				{
					// The header counts as record 0, so the first data row is record 1.
					++recordNumber;
					CheckForLeadingOrTrailingWhitespaces(errorDB.errors, record, recordNumber);

					if(record.Length != numColumns)
					{
						errorDB.errors.Add(new TaxonomyError(String.Format(CultureInfo.InvariantCulture, "Record has invalid number of fields! Expected: {0}; Actual: {1}", numColumns, record.Length), recordNumber));
						continue;
					}

					int id;
					if(!Int32.TryParse(record[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
					{
						errorDB.errors.Add(new TaxonomyError("Failed to parse ID! Field: " + record[0], recordNumber, 0));
						continue;
					}
					int parentID;
					if(!Int32.TryParse(record[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parentID))
					{
						errorDB.errors.Add(new TaxonomyError("Failed to parse Parent ID! Field: " + record[1], recordNumber, 1));
						continue;
					}
					string latin = record[2];
					bool isValidTranslation = false;
					// Blank or whitespace-only cells become null, meaning no translation. Other
					// cells are trimmed, and isValidTranslation becomes true if at least one is
					// present.
					for(i = 0; i < translations.Count; i++)
					{
						string cell = record[3 + i];
						if(string.IsNullOrWhiteSpace(cell))
						{
							translationsNative[i] = null;
						}
						else
						{
							translationsNative[i] = cell.Trim();
							isValidTranslation = true;
						}
					}
					for(i = 0; i < constantNames.Count; i++)
					{
						int columnIndex = 3 + translations.Count + i;
						string cell = record[columnIndex];
						//We don't trim them, they're going to be checked later!
						if(string.IsNullOrWhiteSpace(cell))
						{
							// NaN marks a missing constant. SaveTo writes it as an empty field,
							// IsFull counts it as not full, and FillDataBase tries to fill it.
							constantsEntry[i] = Double.NaN;
						}
						else
						{
							// On failure the error is recorded but the row is still kept. TryParse
							// leaves 0 in that slot.
							if(!Double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out constantsEntry[i]))
								errorDB.errors.Add(new TaxonomyError("Failed to parse constant! Constant name: " + constantNames[i] + "; Field: " + cell, recordNumber, columnIndex));
						}
					}

					csvEntries.Add(new CsvEntry(id, parentID, latin, isValidTranslation ? CreateCopy(translationsNative) : translationsFriendly, CreateCopy(constantsEntry)));
				}

				// Reports once per extra occurrence, so an ID seen three times gives two errors.
				errorDB.ForEachDuplicate(csvEntries.Select(e => e.ID), duplicateID =>
				{
					errorDB.errors.Add(new TaxonomyError(String.Format(CultureInfo.InvariantCulture, "Duplicate ID found: {0}!", duplicateID)));
				});

				var id2Node = new Dictionary<int, TaxonomyGraphNode>();

				// Fixed-point loop: each pass places every row that is a root or whose parent is
				// already placed. It stops when nothing is missing or a pass adds nothing.
				// Example: rows 2→1, 1→0, 0→-1 in that order need three passes. Rows with an
				// absent parent or in a cycle are never placed.
				bool anyMissing = true;
				bool anyAdded = true;
				while(anyMissing && anyAdded)
				{
					anyMissing = false;
					anyAdded = false;
					foreach(CsvEntry csvEntry in csvEntries)
					{
						// A row whose ID is already placed is skipped here; duplicate IDs are
						// reported above, and only the first row with that ID becomes a node.
						if(id2Node.ContainsKey(csvEntry.ID))
							continue;

						if(csvEntry.ParentID == NoParentID)
						{
							id2Node.Add(csvEntry.ID, new TaxonomyGraphNode(csvEntry.ID, null, csvEntry.Latin, csvEntry.Translations, csvEntry.Constants));
							anyAdded = true;
							continue;
						}

						TaxonomyGraphNode parentNode;
						if(id2Node.TryGetValue(csvEntry.ParentID, out parentNode))
						{
							id2Node.Add(csvEntry.ID, new TaxonomyGraphNode(csvEntry.ID, parentNode, csvEntry.Latin, csvEntry.Translations, csvEntry.Constants));
							anyAdded = true;
							continue;
						}

						anyMissing = true;
					}
				}
				// Every row still unplaced after the loop gets its own error.
				if(anyMissing)
				{
					foreach(CsvEntry csvEntry in csvEntries)
					{
						if(!id2Node.ContainsKey(csvEntry.ID))
							errorDB.errors.Add(new TaxonomyError(String.Format(CultureInfo.InvariantCulture, "Parent not found or parent cycle detected! (id: {0}; parent id: {1}; latin: {2})", csvEntry.ID, csvEntry.ParentID, csvEntry.Latin)));
					}
				}

				//It's a forest!
				var roots = new List<TaxonomyGraphNode>();
				// Child lists are filled only after all nodes exist, through the node's internal
				// children list.
				foreach(TaxonomyGraphNode node in id2Node.Values)
				{
					if(node.Parent != null)
						node.Parent.children.Add(node);
					else
						roots.Add(node);
				}

				// The constructor rejects empty roots, translations or constants, so a file with only a
				// header row, only the three required columns, or whose rows all failed, returns the
				// database with errors instead.
				if(roots.Count == 0 || translations.Count == 0 || constantNames.Count == 0)
				{
					errorDB.errors.Add(new TaxonomyError("No valid records, translation columns or constant columns found!"));
					return errorDB;
				}
				// Loading errors are copied into the real database. ValidateDatabase is skipped if
				// any of them is fatal, because it throws in that case.
				var db = new TaxonomyDatabase(csvFactory, roots, constantNames, translations);
				db.errors.AddRange(errorDB.errors);
				if(!db.HasError)
					db.ValidateDatabase();
				return db;
			}
		}

		/// <summary>
		/// Checks each field on its own. Quotes in the content are doubled inside the quoted
		/// message.
		/// </summary>
		private static void CheckForLeadingOrTrailingWhitespaces(List<TaxonomyError> errors, string[] record, int recordNumber)
		{
			for(int i = 0; i < record.Length; ++i)
			{
				string el = record[i];
				if(HasLeadingOrTrailingWhiteSpace(el))
					errors.Add(new TaxonomyError("Leading or trailing whitespace detected. Content: \"" + el.Replace("\"", "\"\"") + "\"", recordNumber, i, true));
			}
		}

		/// <summary>
		/// Writes the header in the order LoadFrom expects. Rows follow in ForEachNode pre-order,
		/// so each parent row comes before its children and the file loads again in a single
		/// placement pass.
		/// </summary>
		public void SaveTo(TextWriter textWriter)
		{
			if(textWriter == null)
				throw new ArgumentNullException(nameof(textWriter));
			if(HasError)
				throw CreateHasErrorException();

			using(var csvWriter = csvFactory.WriteTo(textWriter, CsvDelimiter))
			{
				csvWriter.WriteField(CsvID);
				csvWriter.WriteField(CsvParentID);
				csvWriter.WriteField(CsvLatin);
				foreach(CultureInfo culture in translations)
					csvWriter.WriteField(culture.Name);
				foreach(string name in constantNames)
					csvWriter.WriteField(name);
				ForEachNode((node, depth) =>
				{
					// Called before each node row, which ends the header or the previous row.
					csvWriter.NextRecord();
					csvWriter.WriteField(node.ID.ToString(CultureInfo.InvariantCulture));
					if(node.Parent == null)
						csvWriter.WriteField(NoParentID.ToString(CultureInfo.InvariantCulture));
					else
						csvWriter.WriteField(node.Parent.ID.ToString(CultureInfo.InvariantCulture));
					csvWriter.WriteField(node.Latin);
					foreach(string translation in node.Translations)
					{
						// A null translation becomes an empty field, which LoadFrom reads back as
						// null.
						if(string.IsNullOrEmpty(translation))
							csvWriter.WriteField(string.Empty);
						else
							csvWriter.WriteField(translation);
					}
					foreach(double constant in node.Constants)
					{
						// NaN becomes empty, matching LoadFrom. "R" keeps enough digits for the
						// value to parse back to the same double.
						if(Double.IsNaN(constant))
							csvWriter.WriteField(string.Empty);
						else
							csvWriter.WriteField(constant.ToString("R", CultureInfo.InvariantCulture));
					}
				});
			}
		}

		/// <summary>
		/// Creates the directory if needed and deletes every .txm file at any depth below it. It
		/// then writes default.txm and one file per culture. FindConstantIndex throws after the
		/// deletions if any of the five constant names is absent.
		/// </summary>
		public void ExportToZennorio3D(IPlatformStorage storage, IStoragePath directoryPath)
		{
			if(storage == null)
				throw new ArgumentNullException(nameof(storage));
			if(directoryPath == null || directoryPath.IsFile)
				throw new ArgumentException("Invalid directory!");

			if(!storage.Exists(directoryPath))
				storage.CreateDirectory(directoryPath);
			foreach(IStoragePath entry in storage.GetEntries(directoryPath, topDirectoryOnly: false))
			{
				if(entry.IsFile && string.Equals(Path.GetExtension(entry.Name), ".txm", StringComparison.OrdinalIgnoreCase))
					storage.Delete(entry, recursive: false);
			}

			// Each pair holds a constant column index and the XML element name used for it in the
			// exported Properties block.
			var constantIndices = new[]
			{
				Tuple.Create(FindConstantIndex("Density (kg/m3)"), "Density"),
				Tuple.Create(FindConstantIndex("A"), "A"),
				Tuple.Create(FindConstantIndex("Wessolly Drag Factor"), "DragFactor_Wessolly"),
				Tuple.Create(FindConstantIndex("Wessolly MOR N/mm2"), "YieldStrength"),
				Tuple.Create(FindConstantIndex("Wessolly MOR N/mm2 70%"), "YieldStrength70")
			};

			// Index -1 selects the default file, which carries ranks and constants. The culture
			// files carry only names and translations.
			WriteZennorio3DFile(storage, directoryPath, -1, constantIndices);
			for(int i = 0; i < Translations.Count; i++)
				WriteZennorio3DFile(storage, directoryPath, i, constantIndices);
		}

		/// <summary>
		/// Returns the first exact ordinal match.
		/// </summary>
		private int FindConstantIndex(string name)
		{
			for(int i = 0; i < constantNames.Length; ++i)
			{
				if(string.Equals(constantNames[i], name, StringComparison.Ordinal))
					return i;
			}

			throw new Exception("Could not find the specified constant! Constant: " + name + "; ConstantNames: " + string.Join(", ", constantNames));
		}

		/// <summary>
		/// Culture files are named after the culture, for example de-DE.txm. CloseOutput makes
		/// disposing the writer also close the storage stream.
		/// </summary>
		private void WriteZennorio3DFile(IPlatformStorage storage, IStoragePath directoryPath, int translationIndex, Tuple<int, string>[] constantIndices)
		{
			var xmlWriterSettings = new XmlWriterSettings()
			{
				CloseOutput = true,
				Encoding = System.Text.Encoding.UTF8,
				Indent = true,
				IndentChars = "  ",
				NewLineChars = "\r\n"
			};

			string fileName;
			if(translationIndex >= 0)
				fileName = Translations[translationIndex].Name + ".txm";
			else
				fileName = "default.txm";

			using(XmlWriter writer = XmlWriter.Create(storage.OpenWrite(directoryPath.Combine(fileName, false)), xmlWriterSettings))
			{
				writer.WriteStartDocument();
				WriteSettingObjectStart(writer);
				//Ranks
				WriteSettingObjectStart(writer, "Ranks");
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
				//Children
				WriteSettingObjectStart(writer, "Trees");
				foreach(TaxonomyGraphNode child in Roots)
					WriteZennorio3DTree(writer, child, translationIndex, constantIndices);
				WriteSettingObjectEnd(writer);

				WriteSettingObjectEnd(writer);
			}
		}

		/// <summary>
		/// Recursive pre-order writer. The argument checks repeat at every node. A node deeper than
		/// depth 3 throws in the middle of writing the file.
		/// </summary>
		private static void WriteZennorio3DTree(XmlWriter writer, TaxonomyGraphNode node, int translationIndex, Tuple<int, string>[] constantIndices)
		{
			if(writer == null)
				throw new ArgumentNullException(nameof(writer));
			if(constantIndices == null || constantIndices.Length == 0 || constantIndices.Where(t => t == null).Count() != 0)
				throw new ArgumentException("constantIndices is null, empty, or has null items!");

			WriteSettingObjectStart(writer);

			WriteSettingValue(writer, "Name", node.Latin);
			if(translationIndex >= 0)
			{
				// Null or empty translations are left out, because WriteSettingValue throws on a
				// null value.
				if(!string.IsNullOrEmpty(node.Translations[translationIndex]))
					WriteSettingValue(writer, "Translation", node.Translations[translationIndex]);
			}
			else //Write ranks and constants only once.
			{
				switch(node.Depth)
				{
					case 0:
						WriteSettingValue(writer, "Rank", "ordo");
						break;
					case 1:
						WriteSettingValue(writer, "Rank", "familia");
						break;
					case 2:
						WriteSettingValue(writer, "Rank", "genus");
						break;
					case 3:
						WriteSettingValue(writer, "Rank", "species");
						break;
					default:
						throw new Exception(string.Format("Invalid node depth: {0}!", node.Depth));
				}
				bool hasConstants = false;
				// The Properties element is opened only when the first non-NaN selected constant
				// is found. It has no t attribute.
				foreach(Tuple<int, string> tuple in constantIndices)
				{
					if(!Double.IsNaN(node.Constants[tuple.Item1]))
					{
						if(!hasConstants)
						{
							hasConstants = true;
							writer.WriteStartElement("Properties");
						}
						WriteSettingValue(writer, tuple.Item2, node.Constants[tuple.Item1]);
					}
				}
				if(hasConstants)
				{
					writer.WriteFullEndElement();
				}
			}

			if(node.Children.Count > 0)
			{
				WriteSettingObjectStart(writer, "Children");
				foreach(TaxonomyGraphNode child in node.Children)
					WriteZennorio3DTree(writer, child, translationIndex, constantIndices);
				WriteSettingObjectEnd(writer);
			}

			WriteSettingObjectEnd(writer);
		}

		/// <summary>
		/// Plain object element "o" with no attributes, used for unnamed list items and the
		/// document root.
		/// </summary>
		private static void WriteSettingObjectStart(XmlWriter writer)
		{
			if(writer == null)
				throw new ArgumentNullException(nameof(writer));

			writer.WriteStartElement("o");
		}

		/// <summary>
		/// Named object: the element name plus t="o". The name must be non-empty with no
		/// surrounding whitespace.
		/// </summary>
		private static void WriteSettingObjectStart(XmlWriter writer, string name)
		{
			if(writer == null)
				throw new ArgumentNullException(nameof(writer));
			if(string.IsNullOrEmpty(name) || !string.Equals(name, name.Trim(), StringComparison.Ordinal))
				throw new ArgumentException("Name is null, empty, or has leading or trailing whitespaces!");

			writer.WriteStartElement(name);
			writer.WriteAttributeString("t", "o");
		}

		private static void WriteSettingObjectEnd(XmlWriter writer)
		{
			if(writer == null)
				throw new ArgumentNullException(nameof(writer));

			writer.WriteFullEndElement();
		}

		/// <summary>
		/// String value: element with t="s" and the text in the v attribute.
		/// </summary>
		private static void WriteSettingValue(XmlWriter writer, string name, string value)
		{
			if(writer == null)
				throw new ArgumentNullException(nameof(writer));
			if(string.IsNullOrEmpty(name) || !string.Equals(name, name.Trim(), StringComparison.Ordinal))
				throw new ArgumentException("Name is null, empty, or has leading or trailing whitespaces!");
			if(value == null)
				throw new ArgumentNullException(nameof(value));

			writer.WriteStartElement(name);
			writer.WriteAttributeString("t", "s");
			writer.WriteAttributeString("v", value);
			writer.WriteEndElement();
		}

		/// <summary>
		/// Double value with t="d". "R" with the invariant culture keeps a '.' decimal point and
		/// round-trip precision.
		/// </summary>
		private static void WriteSettingValue(XmlWriter writer, string name, double value)
		{
			if(writer == null)
				throw new ArgumentNullException(nameof(writer));
			if(string.IsNullOrEmpty(name) || !string.Equals(name, name.Trim(), StringComparison.Ordinal))
				throw new ArgumentException("Name is null, empty, or has leading or trailing whitespaces!");

			writer.WriteStartElement(name);
			writer.WriteAttributeString("t", "d");
			writer.WriteAttributeString("v", value.ToString("R", CultureInfo.InvariantCulture));
			writer.WriteEndElement();
		}

		/// <summary>
		/// Shallow copy: elements are copied, but reference-type elements are shared.
		/// </summary>
		private static T[] CreateCopy<T>(T[] array)
		{
			var copy = new T[array.Length];
			Array.Copy(array, copy, copy.Length);
			return copy;
		}

		/// <summary>
		/// Enumerates the sequence up to three times. Any null item makes it "sparse".
		/// </summary>
		internal static bool IsNullOrEmptyOrSparse<T>(IEnumerable<T> enumerable)
		{
			return enumerable == null || enumerable.Count() == 0 || enumerable.Where(item => item == null).Count() != 0;
		}

		/// <summary>
		/// Null and empty strings return false, so missing values are not flagged as whitespace.
		/// </summary>
		private static bool HasLeadingOrTrailingWhiteSpace(string str)
		{
			if(str == null || str.Length == 0)
				return false;
			return Char.IsWhiteSpace(str, 0) || Char.IsWhiteSpace(str, str.Length - 1);
		}

		/// <summary>
		/// The first mismatching column stops the header check, so only one header error is
		/// reported.
		/// </summary>
		private static bool CheckColumnHeader(int columnIndex, string expectedValue, ref string[] record, ref int recordNumber, TaxonomyDatabase errorDB)
		{
			if(string.Equals(record[columnIndex], expectedValue, StringComparison.Ordinal))
				return true;
			errorDB.errors.Add(new TaxonomyError("Invalid column header! Expected: " + expectedValue + "; Actual: " + record[columnIndex], recordNumber, columnIndex));
			return false;
		}

		private static Exception CreateHasErrorException()
		{
			return new InvalidOperationException("The taxonomy database has at least one fatal error, and can not be used!");
		}

		/// <summary>
		/// Calls the action for each occurrence after the first, using the default equality of T.
		/// </summary>
		private void ForEachDuplicate<T>(IEnumerable<T> collection, Action<T> action)
		{
			if(collection == null)
				throw new ArgumentNullException(nameof(collection));
			if(action == null)
				throw new ArgumentNullException(nameof(action));

			var hashSet = new HashSet<T>();
			foreach(T item in collection)
			{
				if(hashSet.Contains(item))
				{
					action(item);
					continue;
				}
				hashSet.Add(item);
			}
		}

		/// <summary>
		/// Stops early at the first null culture or empty constant name. Later checks add errors,
		/// and several of them are warnings that do not set HasError.
		/// </summary>
		private void ValidateDatabase()
		{
			if(HasError)
				throw CreateHasErrorException();

			for(int i = 0; i < translations.Length; ++i)
			{
				if(translations[i] == null)
				{
					errors.Add(new TaxonomyError(string.Format("Null translation at index: {0}!", i)));
					return;
				}
			}

			for(int i = 0; i < constantNames.Length; ++i)
			{
				if(string.IsNullOrEmpty(constantNames[i]))
				{
					errors.Add(new TaxonomyError(string.Format("Null or empty constant name at index: {0}!", i)));
					return;
				}
			}

			// Cultures and constant names are each checked for repeats here.
			ForEachDuplicate(translations, duplicateCulture =>
			{
				errors.Add(new TaxonomyError("Duplicate culture detected: " + duplicateCulture.Name + "!", 0));
			});
			ForEachDuplicate(constantNames, duplicateConstName =>
			{
				errors.Add(new TaxonomyError("Duplicate constant name: " + duplicateConstName + "!", 0));
			});
			for(int i = 0; i < constantNames.Length; ++i)
			{
				var cn = constantNames[i];
				if(string.IsNullOrEmpty(cn))
					errors.Add(new TaxonomyError(string.Format("Null or empty constant name: {0}! (index: {1})", cn, i)));
				if(HasLeadingOrTrailingWhiteSpace(cn))
					errors.Add(new TaxonomyError("Leading or trailing whitespace in constant name: \"" + cn + "\"!"));
			}

			// A missing en-US culture is only a warning.
			if(translations.FirstOrDefault(culture => string.Equals(culture.Name, "en-US", StringComparison.Ordinal)) == null)
				errors.Add(new TaxonomyError("en-US translation missing.", isWarning: true));

			// ids catches IDs repeated within the tree. latinNames groups node IDs by exact Latin
			// name so repeated names can be reported with all their IDs.
			var ids = new HashSet<int>();
			var latinNames = new Dictionary<string, List<int>>(StringComparer.Ordinal); //<latin, IDs> with the same latin name
			int numNodes = 0;
			ForEachNode((node, depth) =>
			{
				++numNodes;

				if(ids.Contains(node.ID))
				{
					errors.Add(new TaxonomyError(string.Format("Duplicate ID found: {0}! (path: {1})", node.ID, node.LatinPath)));
				}
				else
				{
					ids.Add(node.ID);
					// -1 is the root marker in the CSV, so such an ID is an error. Other negative
					// IDs only give a warning.
					if(node.ID == -1)
						errors.Add(new TaxonomyError(string.Format("Invalid ID found: {0}! (path: {1})", node.ID, node.LatinPath)));
					else if(node.ID < 0)
						errors.Add(new TaxonomyError(string.Format("Negative ID found: {0}! (path: {1})", node.ID, node.LatinPath), isWarning: true));
				}

				List<int> latinIDs;
				if(!latinNames.TryGetValue(node.Latin, out latinIDs))
				{
					latinIDs = new List<int>();
					latinNames.Add(node.Latin, latinIDs);
				}
				latinIDs.Add(node.ID);

				for(int i = 0; i < node.Translations.Count; ++i)
				{
					var translation = node.Translations[i];
					// Null means no translation and is allowed. An empty string is an error.
					if(translation != null && translation.Length == 0)
						errors.Add(new TaxonomyError(string.Format("Empty translation found! (language: {0}; id: {1}; path: {2})", translations[i].Name, node.ID, node.LatinPath)));
					if(HasLeadingOrTrailingWhiteSpace(translation))
						errors.Add(new TaxonomyError(string.Format("Leading or trailing whitespace in translation: \"{0}\" (language: {1}; id: {2}; path: {3})!", translation, translations[i].Name, node.ID, node.LatinPath), isWarning: true));
					if(string.Equals(translation, node.Latin, StringComparison.Ordinal))
						errors.Add(new TaxonomyError(string.Format("Translation is same as latin: {0} (language: {1}; id: {2}; path: {3})!", translation, translations[i].Name, node.ID, node.LatinPath), isWarning: true));
				}
				for(int i = 0; i < node.Constants.Count; ++i)
				{
					var constant = node.Constants[i];
					// NaN passes this test because comparisons with NaN are false, so missing
					// constants are not reported. Zero, negative values and infinities give
					// warnings.
					if(Double.IsInfinity(constant) || constant <= 0.0)
						errors.Add(new TaxonomyError(string.Format("Invalid constant: {0} (id: {1}; path: {2})!", constant, node.ID, node.LatinPath), isWarning: true));
				}

				// Roots are visited at depth 0, so a parentless node found deeper in the tree is
				// an error.
				if(node.Parent == null && depth != 0)
					errors.Add(new TaxonomyError(string.Format("Missing parent found! (id: {0}; latin: {1})", node.ID, node.Latin)));
				if(ReferenceEquals(node.Parent, node))
					errors.Add(new TaxonomyError(string.Format("Node parent and node are the same! (id: {0}; latin: {1})", node.ID, node.Latin)));
			});
			// Expects the IDs 0 to numNodes-1. Example: three nodes with IDs 0, 1 and 5 warn that
			// ID 2 is missing.
			for(int expectedID = 0; expectedID < numNodes; ++expectedID)
			{
				if(!ids.Contains(expectedID))
					errors.Add(new TaxonomyError(string.Format("IDs not continuous! Missing ID: {0}!", expectedID), isWarning: true));
			}
			foreach(var kv in latinNames)
			{
				if(kv.Value.Count > 1)
					errors.Add(new TaxonomyError(string.Format("Duplicate latin name found: {0}! (IDs: {1})", kv.Key, string.Join(", ", kv.Value)), isWarning: true));
			}
		}

		/// <summary>
		/// Visits the node before its children, and depth grows by one per level. Recursion goes as
		/// deep as the tree.
		/// </summary>
		private static void ForEachNodeCore(TaxonomyGraphNode node, Action<TaxonomyGraphNode, int> action, int depth)
		{
			action(node, depth);
			for(int i = 0; i < node.Children.Count; ++i)
				ForEachNodeCore(node.Children[i], action, depth + 1);
		}

		public ReadOnlyCollection<TaxonomyError> WarningsAndErrors { get; }

		/// <summary>
		/// True as soon as any entry is not a warning.
		/// </summary>
		public bool HasError
		{
			get
			{
				for(int i = 0; i < WarningsAndErrors.Count; ++i)
				{
					if(!WarningsAndErrors[i].IsWarning)
						return true;
				}
				return false;
			}
		}

		public ReadOnlyCollection<string> ConstantNames { get; }
		
		public ReadOnlyCollection<CultureInfo> Translations { get; }

		public ReadOnlyCollection<TaxonomyGraphNode> Roots { get; }

		/// <summary>
		/// Returns 0 for an empty forest or one with only roots.
		/// </summary>
		public int MaxDepth
		{
			get
			{
				int maxDepth = 0;
				ForEachNode((node, depth) =>
				{
					maxDepth = Math.Max(maxDepth, depth);
				});
				return maxDepth;
			}
		}

		/// <summary>
		/// Smallest depth of any leaf. Every finite non-empty tree has a leaf, so Int32.MaxValue is
		/// never returned.
		/// </summary>
		public int MinDepth
		{
			get
			{
				if(roots.Count == 0)
					return 0;

				int minDepth = Int32.MaxValue;
				ForEachNode((node, depth) =>
				{
					if(node.Children.Count == 0)
						minDepth = Math.Min(minDepth, depth);
				});
				return minDepth;
			}
		}

		public int MaxChildren
		{
			get
			{
				int maxChildren = 0;
				ForEachNode((node, depth) =>
				{
					maxChildren = Math.Max(maxChildren, node.Children.Count);
				});
				return maxChildren;
			}
		}

		/// <summary>
		/// Counts non-null translations per culture index. The result is in the same order as
		/// Translations.
		/// </summary>
		public Tuple<CultureInfo, int>[] NumTranslationsByCulture
		{
			get
			{
				int[] numTranslations = new int[translations.Length];
				ForEachNode((node, depth) =>
				{
					for(int i = 0; i < node.Translations.Count; ++i)
					{
						if(node.Translations[i] != null)
							++numTranslations[i];
					}
				});
				var result = new Tuple<CultureInfo, int>[translations.Length];
				for(int i = 0; i < result.Length; ++i)
					result[i] = Tuple.Create(translations[i], numTranslations[i]);
				return result;
			}
		}

		public int NumNodes
		{
			get
			{
				int count = 0;
				ForEachNode((node, depth) =>
				{
					++count;
				});
				return count;
			}
		}

		/// <summary>
		/// Each root starts at depth 0, in the current order of the roots list.
		/// </summary>
		public void ForEachNode(Action<TaxonomyGraphNode, int> action)
		{
			if(action == null)
				throw new ArgumentNullException(nameof(action));

			for(int i = 0; i < roots.Count; ++i)
				ForEachNodeCore(roots[i], action, 0);
		}

		/// <summary>
		/// Clears matching translations in the node's internal array, so they become null.
		/// </summary>
		public void RemoveTranslationsIfSameAsLatin()
		{
			if(HasError)
				throw CreateHasErrorException();

			ForEachNode((node, depth) =>
			{
				for(int i = 0; i < node.Translations.Count; ++i)
				{
					if(string.Equals(node.Latin, node.Translations[i], StringComparison.Ordinal))
						node.translations[i] = null;
				}
			});
		}

		/// <summary>
		/// Sorts roots, then every child list, by Latin name (ordinal, ignoring case). ForEachNode
		/// sorts a node's children before descending into them, so every level is covered. OrderBy
		/// is stable, so equal names keep their relative order.
		/// </summary>
		public void Sort()
		{
			var tmpRoots = roots.ToArray();
			roots.Clear();
			roots.AddRange(tmpRoots.OrderBy(n => n.Latin, StringComparer.OrdinalIgnoreCase));
			ForEachNode((node, depth) =>
			{
				var tmpChildren = node.Children.ToArray();
				node.children.Clear();
				node.children.AddRange(tmpChildren.OrderBy(n => n.Latin, StringComparer.OrdinalIgnoreCase));
			});
		}

		/// <summary>
		/// True for an empty forest, and false if any constant anywhere is NaN.
		/// </summary>
		public bool IsFull
		{
			get
			{
				bool isFull = true;
				ForEachNode((node, depth) =>
				{
					for(int i = 0; i < node.Constants.Count; ++i)
					{
						if(Double.IsNaN(node.Constants[i]))
							isFull = false;
					}
				});
				return isFull;
			}
		}

		/// <summary>
		/// Bottom-up pass: a parent's NaN constants become the mean of its children's non-NaN
		/// values, once all siblings are ready. Top-down pass: constants still NaN are then copied
		/// down from the nearest filled ancestor.
		/// </summary>
		public void FillDataBase()
		{
			if(HasError)
				throw CreateHasErrorException();

			var processedNodes = new HashSet<TaxonomyGraphNode>();
			var markedToProcess = new HashSet<TaxonomyGraphNode>();
			var keepMarkingsFor = new HashSet<TaxonomyGraphNode>();
			var childConstants = new List<double>();

			// Marks every unprocessed node whose children are all processed. Leaves qualify on the
			// first call.
			Action mark = () =>
			{
				ForEachNode((node, depth) =>
				{
					if(processedNodes.Contains(node))
						return;

					bool allChildrenAreProcessed = true;
					for(int i = 0; i < node.Children.Count; ++i)
					{
						if(!processedNodes.Contains(node.Children[i]))
						{
							allChildrenAreProcessed = false;
							break;
						}
					}
					if(allChildrenAreProcessed)
						markedToProcess.Add(node);
				});
			};

			// The virtual root is never in the roots list, so ForEachNode skips it. It serves as
			// the parent of real roots, so their mean can be computed and later handed down to
			// roots that are still NaN.
			var virtualRoot = new TaxonomyGraphNode(Int32.MaxValue, null, "virtual root", new string[translations.Length], new double[constantNames.Length]);
			for(int i = 0; i < virtualRoot.Constants.Count; ++i)
				virtualRoot.constants[i] = Double.NaN;
			virtualRoot.children.AddRange(roots);

			mark();
			do
			{
				ForEachNode((node, depth) =>
				{
					if(!markedToProcess.Contains(node))
						return;

					TaxonomyGraphNode parent;
					if(node.Parent != null)
						parent = node.Parent;
					else
						parent = virtualRoot;

					// A node waits in keepMarkingsFor until all its siblings are marked, so a
					// parent is averaged only from siblings that are complete.
					bool areAllSiblingsMarked = true;
					for(int i = 0; i < parent.Children.Count; ++i)
					{
						if(!markedToProcess.Contains(parent.Children[i]))
						{
							areAllSiblingsMarked = false;
							break;
						}
					}
					if(!areAllSiblingsMarked)
					{
						keepMarkingsFor.Add(node);
						return;
					}

					// Each sibling reaches this loop, but only the first fills the parent. After
					// that the slots are no longer NaN. Example: children 2.0, NaN and 4.0 give
					// the parent 3.0.
					for(int i = 0; i < parent.Constants.Count; ++i)
					{
						if(Double.IsNaN(parent.Constants[i]))
						{
							childConstants.Clear();
							foreach(TaxonomyGraphNode child in parent.Children)
							{
								if(!Double.IsNaN(child.Constants[i]))
									childConstants.Add(child.Constants[i]);
							}
							if(childConstants.Count > 0)
							{
								double avg = childConstants[0];
								for(int j = 1; j < childConstants.Count; ++j)
									avg += childConstants[j];
								avg /= childConstants.Count;
								parent.constants[i] = avg;
							}
						}
					}
				});

				// Marked nodes that were not held back become processed. Held nodes stay marked
				// for the next round, and the loop ends when no node qualifies.
				foreach(TaxonomyGraphNode node in markedToProcess)
				{
					if(!keepMarkingsFor.Contains(node))
						processedNodes.Add(node);
				}
				markedToProcess.Clear();
				foreach(TaxonomyGraphNode node in keepMarkingsFor)
					markedToProcess.Add(node);
				keepMarkingsFor.Clear();

				mark();
			} while(markedToProcess.Count > 0);

			// Starting at depth -1 from the virtual root, pre-order lets a value copied into a
			// child pass further down to its own children.
			ForEachNodeCore(virtualRoot, (node, depth) =>
			{
				for(int i = 0; i < node.Constants.Count; ++i)
				{
					if(!Double.IsNaN(node.Constants[i]))
					{
						for(int j = 0; j < node.Children.Count; ++j)
						{
							if(Double.IsNaN(node.Children[j].Constants[i]))
								node.Children[j].constants[i] = node.Constants[i];
						}
					}
				}
			}, -1);
		}

		/// <summary>
		/// Walks the whole forest even after a match and keeps the first node found in pre-order.
		/// Returns null if no node has the ID.
		/// </summary>
		public TaxonomyGraphNode FindByID(int id)
		{
			TaxonomyGraphNode result = null;
			ForEachNode((node, depth) =>
			{
				if(node.ID == id && result == null)
					result = node;
			});
			return result;
		}

		/// <summary>
		/// Holds one parsed row until all rows are read, so parent links can be resolved whatever
		/// the row order.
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
	}
}
