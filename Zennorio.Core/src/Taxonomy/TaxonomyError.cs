/*
 * Immutable description of a problem found in taxonomy data. Each one is marked as an error or a
 * warning, may carry non-negative record and column numbers, and renders as one line.
 */
using System;
using System.Globalization;

namespace Zennorio.Core.Taxonomy
{
	public class TaxonomyError
	{
		public TaxonomyError(string shortDescription, int? recordNumber = null, int? columnNumber = null, bool isWarning = false)
		{
			if (shortDescription == null)
				throw new ArgumentNullException(nameof(shortDescription));
			if (recordNumber != null && recordNumber < 0)
				throw new ArgumentOutOfRangeException(nameof(recordNumber));
			if (columnNumber != null && columnNumber < 0)
				throw new ArgumentOutOfRangeException(nameof(columnNumber));

			ShortDescription = shortDescription;
			RecordNumber = recordNumber;
			ColumnNumber = columnNumber;
			IsWarning = isWarning;
		}

		public bool IsWarning { get; }

		public int? RecordNumber { get; }

		public int? ColumnNumber { get; }

		public string ShortDescription { get; }

		/// <summary>
		/// Absent parts leave extra spaces, and TrimEnd removes them only at the end. A warning
		/// "Bad name" with column 3 and no record gives "[W] Bad name  Col 3", with two spaces
		/// before "Col".
		/// </summary>
		public override string ToString()
		{
			var warningPrefix = IsWarning ? "[W]" : "[E]";
			var recordSuffix = RecordNumber == null ? string.Empty : "Rec " + RecordNumber.Value.ToString(CultureInfo.InvariantCulture);
			var columnSuffix = ColumnNumber == null ? string.Empty : "Col " + ColumnNumber.Value.ToString(CultureInfo.InvariantCulture);
			return (warningPrefix + " " + ShortDescription + " " + recordSuffix + " " + columnSuffix).TrimEnd();
		}
	}
}
