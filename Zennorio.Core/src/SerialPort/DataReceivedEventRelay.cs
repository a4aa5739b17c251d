using System;

namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Represents a strongly typed <see cref="ISerialPortDataSource{TData}.DataReceived"/> event subscription hub.
    /// </summary>
    /// <typeparam name="TData">The diret data type handled by the hub's event(s).</typeparam>
    internal class DataReceivedEventRelay<TData> : IDataReceivedEventHub
    {
        /// <summary>
        /// Invoked by the data sources to inform all <see cref="DataReceived"/> subscribers.
        /// </summary>
        /// <param name="sender">The direct sender of the event.</param>
        /// <param name="data">Event arguments.</param>
        private void OnDataReceived(object sender, TData data)
        {
            // A null check on the delegate field skips the call when there are no subscribers.
            // Handlers run on whichever thread the data source raises its event from.
            DataReceived?.Invoke(sender, data);
        }

        /// <summary>
        /// Occurs on the UI thread in response to a data reception event by the serial port's parser.
        /// </summary>
        internal event EventHandler<TData> DataReceived;

        /// <inheritdoc/>
        public void Add(object dataSource)
        {
            if (dataSource == null)
                throw new ArgumentNullException("dataSource");
            // A source that does not implement the interface for this TData is ignored silently,
            // so one hub can be handed every source regardless of its data type.
            ISerialPortDataSource<TData> src = dataSource as ISerialPortDataSource<TData>;
            if (src != null)
                src.DataReceived += this.OnDataReceived;
        }

        /// <inheritdoc/>
        public void Remove(object dataSource)
        {
            if (dataSource == null)
                throw new ArgumentNullException("dataSource");
            // The type test mirrors Add, so removing a source of another data type does nothing
            // instead of failing.
            ISerialPortDataSource<TData> src = dataSource as ISerialPortDataSource<TData>;
            if (src != null)
                src.DataReceived -= this.OnDataReceived;
        }

        /// <inheritdoc/>
        public void ClearDataReceivedSubscribers()
        {
            // Only the subscribers of this hub are dropped; the subscriptions to the data sources
            // stay in place, so later events still arrive here but reach no handler.
            this.DataReceived = null;
        }
    }
}
