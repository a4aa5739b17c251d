using System.IO;
using System.Linq;
using Xunit;
using Zennorio.Core;
using Zennorio.Core.Taxonomy;

namespace CalvoRa.Tests.Core
{
	public class CoreTaxonomyTests
	{
		[Fact]
		public void DatabaseSavesAndLoadsBackTheSameTree()
		{
			var db = EmbeddedTaxonomy.Load(CsvHelperFactory.Default);
			var text = new StringWriter();
			db.SaveTo(text);

			var reloaded = TaxonomyDatabase.LoadFrom(CsvHelperFactory.Default, new StringReader(text.ToString()));

			Assert.False(reloaded.HasError);
			Assert.Equal(db.NumNodes, reloaded.NumNodes);
			Assert.Equal(db.ConstantNames, reloaded.ConstantNames);
			var oak = reloaded.FindByID(1);
			Assert.Equal("Quercus robur", oak.Latin);
			Assert.Equal("Quercus", oak.Parent.Latin);
			Assert.Equal(db.FindByID(1).Constants, oak.Constants);
			Assert.Null(reloaded.FindByID(999));
		}

		[Fact]
		public void RecentListKeepsTheLastTenMostRecentFirstAndSurvivesJson()
		{
			var db = EmbeddedTaxonomy.Load(CsvHelperFactory.Default);
			var recent = TaxonomyRecentList.CreateEmpty();
			for (int id = 0; id < 12; id++)
				recent.Add(db.FindByID(id), db);
			recent.Add(db.FindByID(5), db);

			Assert.Equal(10, recent.Count);
			Assert.Equal(new[] { 5, 11, 10, 9, 8, 7, 6, 4, 3, 2 }, recent.Select(n => n.ID));

			var parsed = TaxonomyRecentList.Parse(recent.ToJSON());
			Assert.Equal(recent.Select(n => n.ID), parsed.Select(n => n.ID));
			Assert.Equal(recent[0].Latin, parsed[0].Latin);
			Assert.Equal(recent[0].Constants.OrderBy(c => c.Key), parsed[0].Constants.OrderBy(c => c.Key));
		}
	}
}
