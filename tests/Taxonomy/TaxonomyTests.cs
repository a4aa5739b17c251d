using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using Zennorio.Core;
using Zennorio.Taxonomy2;
using CoreTaxonomy = Zennorio.Core.Taxonomy;

namespace CalvoRa.Tests.Taxonomy
{
	public class TaxonomyTests
	{
		private static readonly CultureInfo German = new CultureInfo("de-DE");
		private static readonly CultureInfo English = new CultureInfo("en-US");

		[Fact]
		public void EmbeddedTableGivesSpeciesByIdWithFilledConstants()
		{
			TaxonomyDatabase db = LatestTaxonomy.GetOrWaitForDB();

			TaxonomyNode oak = db.FindNode(1);
			Assert.Equal("Quercus robur", oak.FirstLatin);
			Assert.Equal("Stieleiche", oak.GetDisplayName(German));
			Assert.Equal(0.24, oak.ElasticLimit);
			Assert.Equal(690, oak.Constants["Density (kg/m3)"]);
			// Translations come in a fixed order, en-US before de-DE.
			Assert.Equal(new[] { "en-US", "de-DE" }, oak.Translations.Keys.Select(c => c.Name));
			// The genus row has no constants in the file; FillDataBase gives it its species' values.
			Assert.Equal(0.24, db.FindNode(0).ElasticLimit);
			// An unknown id gives null, not an exception.
			Assert.Null(db.FindNode(999));
		}

		[Fact]
		public void SearchFindsSpeciesByPartOfCommonOrLatinName()
		{
			TaxonomyDatabase db = LatestTaxonomy.GetOrWaitForDB();

			var byCommon = db.FindNodesMatching("STIELEI", German, CompareOptions.IgnoreCase).Single();
			Assert.Equal(1, byCommon.Node.Id);
			// Without a culture, the display string is the Latin name.
			Assert.Equal("Quercus robur", byCommon.GetDisplayString(null, true, true));
			Assert.Equal("Stieleiche", byCommon.GetDisplayString(German, true, true));

			var byLatin = db.FindNodesMatching("fagus sylv", English, CompareOptions.IgnoreCase).Single();
			Assert.Equal("Fagus sylvatica", byLatin.Node.FirstLatin);
			Assert.Equal("European beech", byLatin.GetDisplayString(English, true, true));

			// Genus and species both carry "oak"; the other language's names are not searched.
			Assert.Equal(new[] { "Quercus", "Quercus robur" }, db.FindNodesMatching("oak", English, CompareOptions.IgnoreCase).Select(r => r.Node.FirstLatin));
			Assert.Empty(db.FindNodesMatching("oak", German, CompareOptions.IgnoreCase));
			// A blank query matches nothing.
			Assert.Empty(db.FindNodesMatching(" ", English, CompareOptions.IgnoreCase));
		}

		[Fact]
		public void MalformedTableReportsItsErrors()
		{
			const string csv = "ID,Parent ID,Latin,en-US,Density (kg/m3)\n"
				+ "0,-1,Quercus,oak,\n"
				+ "x,0,Quercus robur,English oak,690\n"
				+ "2,0,Quercus petraea\n"
				+ "3,7,Fagus sylvatica,beech,720\n"
				+ "4,0,Quercus rubra,red oak,abc\n";

			var db = CoreTaxonomy.TaxonomyDatabase.LoadFrom(CsvHelperFactory.Default, new StringReader(csv));

			Assert.True(db.HasError);
			var errors = db.WarningsAndErrors.Where(e => !e.IsWarning).ToList();
			// Record numbers count data rows from 1, leaving out the header, and columns from 0:
			// the "x" row is record 2 and Density is column 4.
			Assert.Contains(errors, e => e.RecordNumber == 2 && e.ColumnNumber == 0 && e.ShortDescription.StartsWith("Failed to parse ID"));
			Assert.Contains(errors, e => e.RecordNumber == 3 && e.ShortDescription.StartsWith("Record has invalid number of fields"));
			Assert.Contains(errors, e => e.RecordNumber == 5 && e.ColumnNumber == 4 && e.ShortDescription.StartsWith("Failed to parse constant"));
			Assert.Contains(errors, e => e.ShortDescription.StartsWith("Parent not found") && e.ShortDescription.Contains("id: 3;"));
			// Four errors: bad ID, too few fields, bad constant and missing parent 7; the genus
			// row's empty Density cell is not one.
			Assert.Equal(4, errors.Count);

			// A repeated ID and a table without rows are errors too, not a lost row or an exception.
			const string header = "ID,Parent ID,Latin,en-US,Density (kg/m3)\n";
			var duplicate = CoreTaxonomy.TaxonomyDatabase.LoadFrom(CsvHelperFactory.Default, new StringReader(header + "0,-1,Quercus,oak,\n0,-1,Fagus,beech,\n"));
			Assert.Contains(duplicate.WarningsAndErrors, e => !e.IsWarning && e.ShortDescription.StartsWith("Duplicate ID found: 0"));
			Assert.True(CoreTaxonomy.TaxonomyDatabase.LoadFrom(CsvHelperFactory.Default, new StringReader(header)).HasError);
		}
	}
}
