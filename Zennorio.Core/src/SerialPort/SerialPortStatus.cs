/*
 * States a serial port connection reports while opening, reading and closing.
 */
namespace Zennorio.Core.SerialPort
{
    public enum SerialPortStatus
    {
        Closed,
        Opening,
        Open,
        DataParsed,
        ParserError,
        SerialError,
        Closing
    }
}
