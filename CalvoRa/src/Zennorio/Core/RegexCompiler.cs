using System.Text.RegularExpressions;

namespace Zennorio.Core
{
    /// <summary>
    /// Compiled regex provider.
    /// </summary>
    public class RegexCompiler : IRegexCompiler
    {
        /// <summary>
        /// The singleton instance.
        /// </summary>
        public static readonly RegexCompiler Default = new RegexCompiler();

        /// <summary>
        /// Compiles the specified regex.
        /// </summary>
        /// <param name="pattern">The pattern.</param>
        /// <param name="options">The options.</param>
        /// <returns>The regex.</returns>
        public Regex Compile(string pattern, RegexOptions options)
        {
            // Compiled is always added, so callers get a compiled regex whatever options they
            // pass.
            return new Regex(pattern, options | RegexOptions.Compiled);
        }
    }
}
