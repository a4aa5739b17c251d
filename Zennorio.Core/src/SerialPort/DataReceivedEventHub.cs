using System;
using System.Collections.Generic;

namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Provides an easy to use model of <see cref="ISerialPortDataSource{TData}.DataReceived"/> subscriptions.
    /// </summary>
    public class DataReceivedEventHub
    {
        /// <summary>
        /// Synchronizes access of shared objects.
        /// </summary>
        private readonly object syncLock = new object();

        /// <summary>
        /// The hub for <see cref="ISerialPortDataSourceBase.DataReceived"/> subscribers.
        /// </summary>
        private readonly DataReceivedEventHubRelay baseHub = new DataReceivedEventHubRelay();

        /// <summary>
        /// The type-specific <see cref="ISerialPortDataSource{TData}.DataReceived"/> hubs.
        /// </summary>
        private readonly Dictionary<Type, IDataReceivedEventHub> hubs = new Dictionary<Type, IDataReceivedEventHub>();

        /// <summary>
        /// The current set of data sources.
        /// </summary>
        private readonly List<WeakReference<object>> dataSources = new List<WeakReference<object>>();

        /// <summary>
        /// Gets or adds a typed <see cref="IDataReceivedEventHub"/>.
        /// </summary>
        private DataReceivedEventRelay<TData> AddOrGetHub<TData>()
        {
            // Each data type gets exactly one relay, created on first use. A subscribe or
            // unsubscribe call for a new type creates it.
            Type t = typeof(TData);
            IDataReceivedEventHub result;
            if (!this.hubs.TryGetValue(t, out result))
            {
                result = new DataReceivedEventRelay<TData>();
                this.hubs.Add(t, result);
                // A new relay must be connected to every source tracked so far, or handlers for
                // this type would miss sources added before the first subscription.
                int count = this.dataSources.Count;
                // The loop goes forward only on a live entry. It removes dead weak references in
                // place and reduces count, so no entry is skipped.
                for (int i = 0; i < count;)
                {
                    object src;
                    if (this.dataSources[i].TryGetTarget(out src))
                    {
                        result.Add(src);
                        ++i;
                    }
                    else
                    {
                        this.dataSources.RemoveAt(i);
                        --count;
                    }
                }
            }
            // The cast holds because this dictionary only ever stores
            // DataReceivedEventRelay<TData> under typeof(TData).
            return (DataReceivedEventRelay<TData>)result;
        }

        /// <summary>
        /// Gets the index of the <see cref="WeakReference{T}"/> instance that is currently tracking the specified <paramref name="dataSource"/>.
        /// </summary>
        /// <returns>The index of the <paramref name="dataSource"/> or -1 if <paramref name="dataSource"/> is not currently tracked.</returns>
        private int IndexOf(object dataSource)
        {
            // The search also prunes entries whose targets were collected, so the list does not
            // grow with dead sources.
            for (int i = 0; i < this.dataSources.Count;)
            {
                object src;
                if (this.dataSources[i].TryGetTarget(out src))
                {
                    // This compares references, so two equal but distinct source objects are
                    // tracked separately.
                    if (src == dataSource)
                        return i;
                    ++i;
                }
                else
                {
                    this.dataSources.RemoveAt(i);
                }
            }
            return -1;
        }

        /// <summary>
        /// Adds a new subscription source to all event hubs.
        /// </summary>
        /// <param name="dataSource">The source to add.</param>
        internal void Add(object dataSource)
        {
            // A null source is ignored, so callers such as the Parser setter can pass null without
            // checking.
            if (dataSource == null)
                return;

            lock (this.syncLock)
            {
                // A source that is already tracked is not added again, which keeps each relay from
                // subscribing twice and raising duplicate events.
                if (this.IndexOf(dataSource) == -1)
                {
                    // Holding the source through a weak reference means the hub alone does not
                    // keep a parser alive.
                    this.dataSources.Add(new WeakReference<object>(dataSource));
                    this.baseHub.Add(dataSource);
                    foreach (IDataReceivedEventHub hub in this.hubs.Values)
                        hub.Add(dataSource);
                }
            }
        }

        /// <summary>
        /// Removes a previously added subscription source.
        /// </summary>
        internal void Remove(object dataSource)
        {
            if (dataSource == null)
                return;

            lock (this.syncLock)
            {
                int index = this.IndexOf(dataSource);
                if (index != -1)
                {
                    // The entry is removed before unsubscribing. A source that was never added, or
                    // was already collected, leaves every hub unchanged.
                    this.dataSources.RemoveAt(index);
                    this.baseHub.Remove(dataSource);
                    foreach (IDataReceivedEventHub hub in this.hubs.Values)
                        hub.Remove(dataSource);
                }
            }
        }

        /// <summary>
        /// Clears all data reception subscribers.
        /// </summary>
        internal void ClearDataReceivedSubscribers()
        {
            lock (this.syncLock)
            {
                // The clear runs under the lock so it does not overlap with a relay being created
                // or a source being added.
                this.baseHub.ClearDataReceivedSubscribers();
                foreach (IDataReceivedEventHub hub in this.hubs.Values)
                    hub.ClearDataReceivedSubscribers();
            }
        }

        /// <summary>
        /// Subscribes to the <paramref name="eventHandler"/> to be invoked with data of type <typeparamref name="TData"/>, once received.
        /// </summary>
        public void Subscribe<TData>(EventHandler<TData> eventHandler)
        {
            if (eventHandler == null)
                throw new ArgumentNullException("eventHandler");
            // AddOrGetHub is called here under syncLock, so subscribing does not run at the same time
            // as Add or Remove.
            lock (this.syncLock)
                this.AddOrGetHub<TData>().DataReceived += eventHandler;
        }

        /// <summary>
        /// Unsubscribes from the <paramref name="eventHandler"/> to be invoked with data of type <typeparamref name="TData"/>, once received.
        /// </summary>
        public void Unsubscribe<TData>(EventHandler<TData> eventHandler)
        {
            if (eventHandler == null)
                throw new ArgumentNullException("eventHandler");
            lock (this.syncLock)
                this.AddOrGetHub<TData>().DataReceived -= eventHandler;
        }

        /// <summary>
        /// Subscribes to the <paramref name="eventHandler"/> to be invoked with generic serial port data once received.
        /// </summary>
        public void Subscribe(Action<ISerialPortDataSourceBase> eventHandler)
        {
            if (eventHandler == null)
                throw new ArgumentNullException("eventHandler");
            // The base relay always exists, so no relay has to be created for untyped
            // subscriptions.
            this.baseHub.DataReceived += eventHandler;
        }

        /// <summary>
        /// Unsubscribes from the <paramref name="eventHandler"/> to be invoked with generic serial port data once received.
        /// </summary>
        public void Unsubscribe(Action<ISerialPortDataSourceBase> eventHandler)
        {
            if (eventHandler == null)
                throw new ArgumentNullException("eventHandler");
            this.baseHub.DataReceived -= eventHandler;
        }
    }
}
