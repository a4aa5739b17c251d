using System.Globalization;
using System.IO;
using System.Text;
using Xunit;
using Zennorio.Translation2;

namespace CalvoRa.Tests.Translation2
{
	// Translation.Current is process-wide state; tests that set it share this collection.
	[CollectionDefinition("Translation.Current")]
	public class TranslationCurrentCollection { }

	[Collection("Translation.Current")]
	public class TranslationTests
	{
		[Fact]
		public void CsvTranslationsAnswerInChosenLanguageAndFallBackToEnglish()
		{
			const string csv = "Catalog,Key,en-US,de-DE\n"
				+ "MainWindow,Title,Main window,Hauptfenster\n"
				+ "MainWindow,Exit,Exit,\n";
			var translators = CsvTranslations.LoadFrom(new MemoryStream(Encoding.UTF8.GetBytes(csv)));
			Translation.Current.SetTranslations(translators);
			var german = new CultureInfo("de-DE");

			Assert.Equal("Hauptfenster", Translation.Current.Get("MainWindow", "Title", german, true));
			// The German cell is empty, so with fallback on the English text is returned.
			Assert.Equal("Exit", Translation.Current.Get("MainWindow", "Exit", german, true));
			// Without fallback the empty cell gives null rather than the English text.
			Assert.Null(Translation.Current.Get("MainWindow", "Exit", german, false));
		}
	}
}
