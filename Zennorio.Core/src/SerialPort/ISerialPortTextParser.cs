/*
 * Callbacks a line-oriented parser receives: each line read, timeouts, and closing.
 */
namespace Zennorio.Core.SerialPort
{
    public interface ISerialPortTextParser
    {
        SerialPortParameters DefaultParameters { get; }
        ParseResult OnLineRead( string line );
        void OnTimeout();
        void OnClosed();
    }
}
