/*
 * Internal contract for adding and removing data sources and clearing subscribers.
 */
namespace Zennorio.Core.SerialPort
{
    internal interface IDataReceivedEventHub
    {
        void Add( object dataSource );

        void Remove( object dataSource );

        void ClearDataReceivedSubscribers();
    }
}
