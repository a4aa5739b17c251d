/*
 * Text serial port that reads characters into a caller's buffer.
 */
using System;

namespace Zennorio.Core.SerialPort
{
    public interface ITextSerialPortReader : ISerialPortBase, IDisposable
    {
        int Read( char[ ] buffer, int startIndex, int count );
    }
}
