using System;

namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Represents a strongly typed <see cref="ISerialPortDataSourceBase.DataReceived"/> event subscription hub.
    /// </summary>
    internal class DataReceivedEventHubRelay : IDataReceivedEventHub
    {
        /// <summary>
        /// Invoked by the data sources to inform all <see cref="DataReceived"/> subscribers.
        /// </summary>
        /// <param name="sender">The direct sender of the event.</param>
        private void OnDataReceived(ISerialPortDataSourceBase sender)
        {
            // The sender is passed on without change, so subscribers get the parser that produced
            // the data.
            DataReceived?.Invoke(sender);
        }

        /// <summary>
        /// Occurs on the UI thread in response to a deceival event by the serial port's parser.
        /// </summary>
        internal event Action<ISerialPortDataSourceBase> DataReceived;

        /// <inheritdoc/>
        public void Add(object dataSource)
        {
            if (dataSource == null)
                throw new ArgumentNullException("dataSource");
            // Every ISerialPortDataSourceBase is accepted whatever its data type; this relay
            // raises one untyped notification for any source.
            ISerialPortDataSourceBase src = dataSource as ISerialPortDataSourceBase;
            if (src != null)
                src.DataReceived += this.OnDataReceived;
        }

        /// <inheritdoc/>
        public void Remove(object dataSource)
        {
            if (dataSource == null)
                throw new ArgumentNullException("dataSource");
            ISerialPortDataSourceBase src = dataSource as ISerialPortDataSourceBase;
            // Removing a source that was never added is harmless, because removing an unknown
            // delegate from an event does nothing.
            if (src != null)
                src.DataReceived -= this.OnDataReceived;
        }

        /// <inheritdoc/>
        public void ClearDataReceivedSubscribers()
        {
            // Only the handlers are cleared; the subscriptions to the data sources are kept.
            this.DataReceived = null;
        }
    }
}
