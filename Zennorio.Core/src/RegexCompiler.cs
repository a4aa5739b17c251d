using System.Text.RegularExpressions;

namespace Zennorio.Core
{
	/// <summary>
	/// An <see cref="IRegexCompiler"/> implementation for .NET/Mono that
	/// uses the built-in <see cref="Regex"/> class to compile patterns,
	/// always with <see cref="RegexOptions.Compiled"/> enabled.
	/// </summary>
	public class RegexCompiler : IRegexCompiler
	{
		public static readonly RegexCompiler Default = new RegexCompiler();

		#region IRegexCompiler implementation

		/// <summary>
		/// RegexOptions.Compiled is always added, which costs more at construction and makes
		/// matching faster.
		/// </summary>
		public Regex Compile(string pattern, RegexOptions options)
			=> new Regex(pattern, options | RegexOptions.Compiled);

		#endregion
	}
}
