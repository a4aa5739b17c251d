/*
 * Puts building a Regex from a pattern and options behind a platform-supplied interface.
 */
using System.Text.RegularExpressions;

namespace Zennorio.Core
{
  public interface IRegexCompiler
  {
    Regex Compile(string pattern, RegexOptions options);
  }
}
