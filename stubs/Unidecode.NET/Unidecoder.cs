// Stand-in for Unidecode.NET's Unidecoder: transliterates Unicode text to ASCII. Letters are
// decomposed and their combining marks dropped; Latin letters without a decomposition, Greek,
// Cyrillic and common punctuation come from a table; anything else becomes '_'.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Unidecode.NET
{
	public static class Unidecoder
	{
		private static readonly Dictionary<char, string> Table = BuildTable();

		public static string Unidecode(this string input)
		{
			if (string.IsNullOrEmpty(input))
				return input;

			string decomposed = input.Normalize(NormalizationForm.FormKD);
			var sb = new StringBuilder(decomposed.Length);
			foreach (char c in decomposed)
			{
				if (c < 0x80)
				{
					sb.Append(c);
					continue;
				}

				UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
				if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.SpacingCombiningMark || category == UnicodeCategory.EnclosingMark || category == UnicodeCategory.Format)
					continue;

				if (Table.TryGetValue(c, out string ascii))
					sb.Append(ascii);
				else if (char.IsWhiteSpace(c))
					sb.Append(' ');
				else
					sb.Append('_');
			}
			return sb.ToString();
		}

		private static Dictionary<char, string> BuildTable()
		{
			var t = new Dictionary<char, string>();
			void Add(string chars, params string[] values)
			{
				for (int i = 0; i < chars.Length; i++)
					t[chars[i]] = values[i];
			}

			// Latin letters that have no canonical decomposition.
			Add("ßæÆœŒøØłŁđĐðÐþÞħĦıŀĿŉŋŊſ", "ss", "ae", "AE", "oe", "OE", "o", "O", "l", "L", "d", "D", "d", "D", "th", "TH", "h", "H", "i", "l", "L", "'n", "ng", "NG", "s");

			// Punctuation and symbols.
			Add("‘’‚‛“”„‟‹›«»–—―‐‑‒…•·×÷°€£¥©®™¡¿§¶", "'", "'", ",", "'", "\"", "\"", ",,", "\"", "<", ">", "<<", ">>", "-", "-", "-", "-", "-", "-", "...", "*", ".", "x", "/", "deg", "EUR", "GBP", "JPY", "(c)", "(r)", "TM", "!", "?", "SS", "P");

			// Greek (accents are removed by the decomposition).
			Add("αβγδεζηθικλμνξοπρσςτυφχψω", "a", "b", "g", "d", "e", "z", "e", "th", "i", "k", "l", "m", "n", "x", "o", "p", "r", "s", "s", "t", "y", "f", "ch", "ps", "o");
			Add("ΑΒΓΔΕΖΗΘΙΚΛΜΝΞΟΠΡΣΤΥΦΧΨΩ", "A", "B", "G", "D", "E", "Z", "E", "Th", "I", "K", "L", "M", "N", "X", "O", "P", "R", "S", "T", "Y", "F", "Ch", "Ps", "O");

			// Cyrillic (Russian, Ukrainian, Serbian and Bulgarian letters).
			Add("абвгдежзийклмнопрстуфхцчшщъыьэюяёєіїґђјљњћџў",
				"a", "b", "v", "g", "d", "e", "zh", "z", "i", "i", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "y", "", "e", "iu", "ia", "e", "ie", "i", "i", "g", "dj", "j", "lj", "nj", "c", "dz", "u");
			Add("АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯЁЄІЇҐЂЈЉЊЋЏЎ",
				"A", "B", "V", "G", "D", "E", "Zh", "Z", "I", "I", "K", "L", "M", "N", "O", "P", "R", "S", "T", "U", "F", "Kh", "Ts", "Ch", "Sh", "Shch", "", "Y", "", "E", "Iu", "Ia", "E", "Ie", "I", "I", "G", "Dj", "J", "Lj", "Nj", "C", "Dz", "U");

			return t;
		}
	}
}
