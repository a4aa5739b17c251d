using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Provides listening to multiple serial ports on connect/disconnect.
    /// </summary>
    /// <typeparam name="TSerialPort">The type of <see cref="ITextSerialPortReader"/> to create for listening to the serial port.</typeparam>
    public class MultiPortTextListener<TSerialPort> : SerialPortHandlerBase where TSerialPort : class, ITextSerialPortReader, new()
    {
        /// <summary>
        /// Repsesents all managed objects related to a single serial port listener.
        /// </summary>
        private class SinglePortListener
        {
            internal SinglePortListener(string portName, SerialPortTextListener<TSerialPort> listener, ISerialPortTextParser parser)
            {
                // An empty or whitespace name is rejected because ports are matched by name when
                // deciding whether a listener already exists.
                if (string.IsNullOrWhiteSpace(portName))
                    throw new ArgumentException("Invalid serial port name!");
                this.PortName = portName;
                this.Listener = listener;
                this.Parser = parser;
            }

            /// <summary>
            /// Gets the name of the serial port.
            /// </summary>
            internal string PortName { get; }

            /// <summary>
            /// Gets the serial port listener instance.
            /// </summary>
            internal SerialPortTextListener<TSerialPort> Listener { get; }

            /// <summary>
            /// Gets the serial port parser instance.
            /// </summary>
            internal ISerialPortTextParser Parser { get; }
        }

        /// <summary>
        /// Represents a collection of serial port listeners that is safe to access from multiple threads simultaneously.
        /// </summary>
        private class ListenerCollection
        {
            /// <summary>
            /// Contains the actual serial port listener collection.
            /// </summary>
            private readonly List<SinglePortListener> list = new List<SinglePortListener>();

            /// <summary>
            /// Adds a new listener to this collection.
            /// </summary>
            /// <param name="listener">The listener to add.</param>
            internal void Add(SinglePortListener listener)
            {
                if (listener == null)
                    throw new ArgumentNullException("listener");
                // The list itself is the lock object and is never exposed, so no outside code can
                // take the same lock.
                lock (this.list)
                    this.list.Add(listener);
            }

            /// <summary>
            /// Creates a snapshot of the current collection.
            /// </summary>
            /// <returns>An array of listeners that correspond to the collection's items.</returns>
            internal SinglePortListener[] CreateSnapshot()
            {
                // Callers iterate the copy outside the lock, so they may call back into this
                // collection without deadlock.
                lock (this.list)
                    return this.list.ToArray();
            }

            /// <summary>
            /// Clears the collection.
            /// </summary>
            internal void Clear()
            {
                lock (this.list)
                    this.list.Clear();
            }

            /// <summary>
            /// Attempts to find the listener with the specified serial port name.
            /// </summary>
            /// <returns>The first listener with the specified serial port name or null for no matches.</returns>
            internal SinglePortListener Find(string portName)
            {
                // The name match ignores case, so "COM3" and "com3" count as the same port and
                // only one listener is started.
                lock (this.list)
                    foreach (SinglePortListener listener in this.list)
                        if (string.Equals(listener.PortName, portName, StringComparison.OrdinalIgnoreCase))
                            return listener;
                return null;
            }

            /// <summary>
            /// Attempts to find the listener with the specified serial port parser instance.
            /// </summary>
            /// <returns>The first listener with the specified serial port parser instance or null for no matches.</returns>
            internal SinglePortListener Find(ISerialPortTextParser parser)
            {
                lock (this.list)
                    foreach (SinglePortListener listener in this.list)
                        if (parser == listener.Parser)
                            return listener;
                return null;
            }
        }

        /// <summary>
        /// Represents the delegate that returns current port names.
        /// </summary>
        private readonly Func<string[]> findSerialPorts;

        /// <summary>
        /// Contains all current serial port listeners.
        /// </summary>
        private readonly ListenerCollection listeners;

        /// <summary>
        /// The delegate that creates a new parser for each new port.
        /// </summary>
        private Func<ISerialPortTextParser> parserFactory;

        /// <summary>
        /// Provides the ability to cancel the port search.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// Represents the port search operation.
        /// </summary>
        private Task portSearchTask;

        /// <summary>
        /// Stores a reference to the last seen parser instance.
        /// </summary>
        private ISerialPortTextParser lastParser;

        /// <summary>
        /// Set only once before the <see cref="cts"/> is canceled.
        /// </summary>
        private bool disposeSerialPort, disposeParser;

        /// <summary>
        /// A simple concurrency counter for the number of open serial ports (not yet finished closing).
        /// </summary>
        private int notClosedCounter;

        /// <summary>
        /// A simple concurrency counter for the number of currently open serial ports.
        /// </summary>
        private int openCounter;

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        /// <param name="uiHandler">See <see cref="SerialPortHandlerBase(IUIThreadHandler, DataReceivedEventHub)"/></param>
        /// <param name="findSerialPorts">Retrieves the current set of serial ports (port names).</param>
        public MultiPortTextListener(IUIThreadHandler uiHandler, Func<string[]> findSerialPorts) : base(uiHandler)
        {
            // Port discovery is left to the caller, so this class does not depend on any platform
            // port enumeration.
            if (findSerialPorts == null)
                throw new ArgumentNullException("findSerialPorts");
            this.findSerialPorts = findSerialPorts;
            this.listeners = new ListenerCollection();
        }

        /// <summary>
        /// Continuously searches for new serial ports to open and handle.
        /// </summary>
        private void PortSearchWorker()
        {
            try
            {
                // Opening stays set until the first listener reports Open (see openCounter).
                this.Status = SerialPortStatus.Opening;

                // ports found here are opened and handled
                while (!(this.cts.IsCancellationRequested))
                {
                    // obtain port names
                    string[] ports;
                    try
                    {
                        // The delegate is called again on every loop pass, roughly once per
                        // PortSearchDelay, so ports that appear later are picked up.
                        ports = this.findSerialPorts.Invoke();
                    }
                    catch (Exception ex)
                    {
                        // do not crash; report and continue
                        this.LastError = "Searching for serial ports failed!\n\n" + ex.ToString();
                        this.Status = SerialPortStatus.SerialError;
                        // Waiting on the token's handle instead of sleeping lets a close request
                        // end the delay at once.
                        cts.Token.WaitHandle.WaitOne(SerialPortParameters.PortSearchDelay);
                        continue;
                    }
                    // This is checked again after the possibly slow search, so no listener is
                    // started after close was requested.
                    if (this.cts.IsCancellationRequested)
                        break;

                    // check if we need to start new serial port listeners
                    if (ports != null)
                        foreach (string portName in ports)
                            if (this.listeners.Find(portName) == null)
                            {
                                // start new serial port listener
                                SerialPortTextListener<TSerialPort> newListener = this.CreateNewListener(portName);
                                // Each port gets its own parser instance so that parser state is
                                // never shared between ports.
                                ISerialPortTextParser newParser = this.parserFactory();
                                // The listener is added before BeginOpen. A status change raised
                                // during opening can then already find it, and the next search
                                // will not start a second listener for the same port.
                                this.listeners.Add(new SinglePortListener(portName, newListener, newParser));
                                // The parser's default settings are used with only the port name
                                // replaced.
                                newListener.BeginOpen(newParser.DefaultParameters.WithPortName(portName), newParser);
                                // Counted only once the listener is opening, because only then does
                                // it later report Closed. A listener whose setup threw is not counted.
                                Interlocked.Increment(ref this.notClosedCounter);
                            }

                    // pause
                    this.cts.Token.WaitHandle.WaitOne(SerialPortParameters.PortSearchDelay);
                }

                // wait until closed
                this.Status = SerialPortStatus.Closing;
                // The loop works on a snapshot, so listener callbacks that reach the collection
                // cannot deadlock against it.
                foreach (SinglePortListener singlePortListener in this.listeners.CreateSnapshot())
                {
                    // Only the listener whose port is currently published through this.SerialPort
                    // follows the caller's dispose flags. Every other listener always disposes its
                    // port and parser, because nothing outside holds them.
                    bool shared = this.SerialPort == singlePortListener.Listener.SerialPort;
                    singlePortListener.Listener.BeginClose(this.CloseReason, 
                        disposeSerialPort: this.disposeSerialPort || !shared,
                        disposeParser: this.disposeParser || !shared);
                }
                // notClosedCounter rises once per listener that began opening and falls when that
                // listener reports Closed. Polling every 100 ms blocks this worker thread until
                // every port has finished closing.
                while (Interlocked.CompareExchange(ref this.notClosedCounter, 0, 0) > 0)
                    Task.Delay(100).GetAwaiter().GetResult();
                this.listeners.Clear();

                // dispose old serial port?
                if (this.disposeSerialPort)
                    this.SerialPort = null;
                if (this.disposeParser)
                    this.Parser = null;

                // done
                this.Status = SerialPortStatus.Closed;
                // Waiting for the UI thread lets the Closed notification be delivered before
                // handlers are removed.
                this.uiHandler.Wait();
                this.ClearPropertyChanged();
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                // This path reports the error and then steps through Closing to Closed, so
                // observers always see a final Closed state.
                this.LastError = "Unexpected error!\n\n" + ex.ToString();
                this.Status = SerialPortStatus.SerialError;
                this.Status = SerialPortStatus.Closing;
                // Listeners already started are closed and forgotten, so their ports are released
                // and a later open starts them again.
                foreach (SinglePortListener singlePortListener in this.listeners.CreateSnapshot())
                    singlePortListener.Listener.BeginClose(CloseReason.SerialError, disposeSerialPort: true, disposeParser: true);
                while (Interlocked.CompareExchange(ref this.notClosedCounter, 0, 0) > 0)
                    Task.Delay(100).GetAwaiter().GetResult();
                this.listeners.Clear();
                this.SerialPort = null;
                this.Parser = null;
                this.Status = SerialPortStatus.Closed;
            }
        }

        /// <summary>
        /// Creates a new listener instance and initializes property changed handling.
        /// </summary>
        private SerialPortTextListener<TSerialPort> CreateNewListener(string portName)
        {
            // Passing this handler's hub means subscribers registered on the multi-port listener
            // receive data from every port.
            SerialPortTextListener<TSerialPort> result = new SerialPortTextListener<TSerialPort>(this.uiHandler, this.DataReceived);
            result.PropertyChanged += this.OnListenerPropertyChanged;
            result.DataReceived.Subscribe(OnDataReceived);
            return result;
        }

        /// <summary>
        /// Provides SerialPortStatus information from the listeners to this one.
        /// </summary>
        private void OnListenerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                SerialPortTextListener<TSerialPort> listener = sender as SerialPortTextListener<TSerialPort>;
                if (listener == null)
                    return;

                if (string.Equals(e.PropertyName, nameof(this.Status), StringComparison.Ordinal))
                    switch (listener.Status)
                    {
                        case SerialPortStatus.ParserError:
                        case SerialPortStatus.SerialError:
                            // Errors are passed up only from the port currently published as
                            // SerialPort. Failures on other ports stay inside their own listeners.
                            if (this.SerialPort == listener.SerialPort && this.SerialPort != null)
                                this.Status = listener.Status;
                            break;
                        case SerialPortStatus.Open:
                            // Only the first port to open switches the status from Opening to
                            // Open. Later ports only raise the count.
                            if (Interlocked.Increment(ref this.openCounter) == 1 && this.Status == SerialPortStatus.Opening)
                                this.Status = SerialPortStatus.Open;
                            break;
                        case SerialPortStatus.Closing:
                            // Each listener is expected to report Closing once for each time it
                            // reports Open. If that pairing breaks, the count drifts.
                            Interlocked.Decrement(ref this.openCounter);
                            break;
                        case SerialPortStatus.Closed:
                            // The port search worker waits for this decrement before it completes
                            // its close.
                            Interlocked.Decrement(ref this.notClosedCounter);
                            break;
                    }

                if (string.Equals(e.PropertyName, nameof(this.LastError), StringComparison.Ordinal))
                    if (this.SerialPort == listener.SerialPort && this.SerialPort != null)
                        this.LastError = listener.LastError;
            }
            catch (Exception ex)
            {
                this.LastError = "Failed to handle PropertyChanged!\n\n" + ex.ToString();
                this.Status = SerialPortStatus.SerialError;
            }
        }

        /// <summary>
        /// Provides data from to the listeners to this one.
        /// </summary>
        private void OnDataReceived(ISerialPortDataSourceBase sender)
        {
            try
            {
                SinglePortListener singlePortListener = this.listeners.Find(sender as ISerialPortTextParser);
                if (singlePortListener == null)
                    return;
                // The most recent port to deliver data becomes the published SerialPort and
                // Parser, which also decides whose errors are passed up.
                this.SerialPort = singlePortListener.Listener.SerialPort;
                this.Parser = singlePortListener.Parser;
                this.Status = SerialPortStatus.DataParsed;
            }
            catch (Exception ex)
            {
                this.LastError = "Failed to handle ISerialPortDataSourceBase.DataReceived!\n\n" + ex.ToString();
                this.Status = SerialPortStatus.SerialError;
            }
        }

        /// <summary>
        /// Triggers the port search worker to close all listeners via <see cref="SerialPortTextListener{TSerialPort}.BeginClose(CloseReason, bool, bool)"/>, nothing if it is already closing.
        /// </summary>
        /// <seealso cref="SerialPortHandlerBase.BeginClose(CloseReason, bool, bool)"/>
        public override void BeginClose(CloseReason closeReason, bool disposeSerialPort, bool disposeParser)
        {
            // The value is checked against the enum because a cast integer could hold a value that
            // is not defined.
            if (!Enum.IsDefined(typeof(CloseReason), closeReason))
                throw new ArgumentOutOfRangeException("closeReason", closeReason, "Unknown CloseReason!");
            if (closeReason == CloseReason.None)
                throw new ArgumentOutOfRangeException("closeReason");
            // The uiHandler is used as the lock, the same one BeginOpen takes, so open and close
            // cannot interleave.
            lock (this.uiHandler)
                if (this.Status != SerialPortStatus.Closed)
                    if (this.cts?.IsCancellationRequested == false)
                    {
                        this.CloseReason = closeReason;
                        this.disposeSerialPort = disposeSerialPort;
                        this.disposeParser = disposeParser;
                        this.cts.Cancel();
                    }
        }

        /// <summary>
        /// Gets the current parser instance or null if no connection is established or in any "idle" state.
        /// </summary>
        public ISerialPortTextParser Parser
        {
            get
            {
                return Interlocked.CompareExchange(ref this.lastParser, null, null);
            }
            private set
            {
                // An event is raised only when the reference actually changes. Setting the same
                // parser again stays silent.
                if (Interlocked.Exchange(ref this.lastParser, value) != value)
                    this.RaisePropertyChanged(nameof(this.Parser));
            }
        }

        /// <summary>
        /// Begins searching for serial ports according to the port name delegate passed to the constructor.
        /// </summary>
        /// <param name="parserFactory">Creates a parser for each new serial port instance found.</param>
        public void BeginOpen(Func<ISerialPortTextParser> parserFactory)
        {
            if (parserFactory == null)
                throw new ArgumentNullException("parserFactory");
            // The status is checked and set under the same lock, so two callers cannot both start
            // a search worker.
            lock (this.uiHandler)
                if (this.Status != SerialPortStatus.Closed)
                    throw new InvalidOperationException("Serial port already open (or currently in the process of being opened or closed)!");
                else
                {
                    this.Status = SerialPortStatus.Opening;
                    this.parserFactory = parserFactory;
                    this.cts = new CancellationTokenSource();
                    // LongRunning asks for a dedicated thread, because the worker blocks for its
                    // whole lifetime.
                    this.portSearchTask = Task.Factory.StartNew(this.PortSearchWorker, TaskCreationOptions.LongRunning);
                }
        }
    }
}
