using System;
using System.Globalization;

namespace Zennorio.Core.Taxonomy {
	//Represents an error/warning that took place while parsing the taxonomy file. 
	public class TaxonomyError {
		/// <param name="shortDescription">Describes the error in a short, human readable form.</param>
		public TaxonomyError(string shortDescription, int? recordNumber, int? columnNumber, bool isWarning) {
			// Null counts mean the error has no position; negative positions are rejected, but
			// zero is allowed because record 0 is the header.
			if(shortDescription == null) throw new ArgumentNullException("shortDescription");
			if(recordNumber != null && recordNumber.Value < 0) throw new ArgumentOutOfRangeException("recordNumber");
			if(columnNumber != null && columnNumber.Value < 0) throw new ArgumentOutOfRangeException("columnNumber");
			
			this.ShortDescription = shortDescription;
			this.RecordNumber = recordNumber;
			this.ColumnNumber = columnNumber;
			this.IsWarning = isWarning;
		}
		/// <summary>E.g.: "[E] Missing value Rec 10 Col 2"</summary>
		public override string ToString() {
			string rec = this.RecordNumber != null ? ("Rec "+this.RecordNumber.Value.ToString(CultureInfo.InvariantCulture)) : string.Empty;
			string col = this.ColumnNumber != null ? ("Col " + this.ColumnNumber.Value.ToString(CultureInfo.InvariantCulture)) : string.Empty;
			
			// Empty record or column parts leave double spaces in the middle; only trailing ones
			// are trimmed, so "[W] Odd value  Col 3" keeps two spaces before "Col".
			return ((IsWarning ? "[W]" : "[E]") + " " + ShortDescription + " " + rec + " " + col).TrimEnd();
		}


		public bool IsWarning { get; }
		public int? RecordNumber { get; }//0 for header.
		public int? ColumnNumber { get; }
		public string ShortDescription { get; } //Typically not null or empty. 
	}
}
