/*
 * Minimal disposable serial port: open with parameters, query name and state.
 */
using System;

namespace Zennorio.Core.SerialPort
{
    public interface ISerialPortBase : IDisposable
    {
        bool IsOpen { get; }

        string PortName { get; }

        void Open( SerialPortParameters parameters );
    }
}
