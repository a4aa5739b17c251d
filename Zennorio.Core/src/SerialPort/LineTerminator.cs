/*
 * Choices for the character sequence that ends one line of serial input.
 */
namespace Zennorio.Core.SerialPort
{
    public enum LineTerminator
    {
        CRLF,
        LF,
        CR,
        LFCR,
        Any
    }
}
