/*
 * Data-received events in two forms, an untyped one passing only the source and a typed one with
 * data.
 */
using System;

namespace Zennorio.Core.SerialPort
{
    public interface ISerialPortDataSourceBase  
    {
        event Action<ISerialPortDataSourceBase> DataReceived;
    }

    public interface ISerialPortDataSource<TData> : ISerialPortDataSourceBase
    {
        /// <summary>
        /// Hides the base event with `new`, so implementers such as TextParserBase must expose both
        /// separately.
        /// </summary>
        new event EventHandler<TData> DataReceived;
    }

}
