/*
 * Result of parsing one line: success, error, or inconclusive.
 */
namespace Zennorio.Core.SerialPort
{
    public enum ParseResult
    {
        Success,
        Error,
        Inconclusive
    }
}
