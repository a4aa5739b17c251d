using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Provides the ability to handle serial ports on a background thread synchroonized with the main (UI) thread.
    /// Represents a single serial port or multiple serial ports.
    /// </summary>
    public abstract class SerialPortHandlerBase : PropertyChangedBase
    {
        /// <summary>
        /// Booleans are stored as int so Interlocked can read and write them. The value 1 means
        /// true, and any other value means false.
        /// </summary>
        private const int FALSE = 0;
        private const int TRUE = 1;
        private ISerialPortBase serialPort;
        private int rawCurrentStatus;
        private int rawCloseReason;
        private string lastError;
        private static readonly PropertyChangedEventArgs StatusChangedArgs = new PropertyChangedEventArgs(nameof(Status));

        /// <summary>
        /// Starts closing operations.
        /// </summary>
        /// <param name="closeReason">Specifies the reason for closing the port.</param>
        /// <param name="disposeSerialPort">True to dispose the <see cref="SerialPort"/>; false otherwise.</param>
        /// <param name="disposeParser">True to dispose the <see cref="ISerialPortBase.Parser"/>; false otherwise.</param>
        public abstract void BeginClose(CloseReason closeReason, bool disposeSerialPort, bool disposeParser);

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        /// <param name="uiHandler">Provides access to the UI thread.
        /// <para/>Must not be null or else <see cref="ArgumentNullException"/> is thrown.</param>
        /// <param name="eventHub">A pre-setup event hub for all relevant <see cref="ISerialPortDataSourceBase.DataReceived"/> subscribers.
        /// <para/>Subscribers can be added at a later point by means of <see cref="DataReceived"/>.</param>
        protected SerialPortHandlerBase(IUIThreadHandler uiHandler, DataReceivedEventHub eventHub = null) : base(uiHandler)
        {
            this.DataReceived = eventHub ?? new DataReceivedEventHub();
        }

        /// <summary>
        /// Atomically gets the boolean in the <paramref name="backingField"/>.
        /// </summary>
        protected bool GetBoolean(ref int backingField)
        {
            // CompareExchange with equal compare and replace values is an atomic read that never
            // changes the field.
            return Interlocked.CompareExchange(ref backingField, FALSE, FALSE) == TRUE;
        }

        /// <summary>
        /// Atomically sets the boolean in the <paramref name="backingField"/> and raises a <see cref="PropertyChangedBase.PropertyChanged"/> event.
        /// </summary>
        protected void SetBoolean(ref int backingField, bool newValue, [CallerMemberName] string propertyName = null)
        {
            // An event is raised only when the stored value differs from the old one.
            if ((Interlocked.Exchange(ref backingField, newValue ? TRUE : FALSE) == TRUE) != newValue)
                this.RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// Gets the current serial port, or null if none is available.
        /// </summary>
        public ISerialPortBase SerialPort
        {
            get
            {
                return Interlocked.CompareExchange(ref this.serialPort, null, null);
            }
            protected set
            {
                if (Interlocked.Exchange(ref this.serialPort, value) != value)
                    this.RaisePropertyChanged(nameof(SerialPort));
            }
        }

        /// <summary>
        /// Gets the current status.
        /// </summary>
        public SerialPortStatus Status
        {
            get
            {
                // Status is stored as int so it can be swapped atomically. The value 0 is read
                // back as whichever SerialPortStatus member has the value 0.
                return (SerialPortStatus)Interlocked.CompareExchange(ref this.rawCurrentStatus, FALSE, FALSE);
            }
            protected set
            {
                // Exchange returns the old value, so only a real change raises the event. Setting
                // the same status twice notifies only once.
                if (Interlocked.Exchange(ref this.rawCurrentStatus, (int)value) != (int)value)
                    this.RaisePropertyChanged(StatusChangedArgs);
            }
        }

        /// <summary>
        /// Gets the reason for the last closing operation.
        /// </summary>
        public CloseReason CloseReason
        {
            get
            {
                return (CloseReason)Interlocked.CompareExchange(ref this.rawCloseReason, FALSE, FALSE);
            }
            protected set
            {
                if (Interlocked.Exchange(ref this.rawCloseReason, (int)value) != (int)value)
                    this.RaisePropertyChanged(nameof(this.CloseReason));
            }
        }

        /// <summary>
        /// Gets the last error message.
        /// </summary>
        public string LastError
        {
            get
            {
                return Interlocked.CompareExchange(ref this.lastError, null, null);
            }
            protected set
            {
                // Text is compared ordinally. Setting the same message again raises no event, so a
                // repeated identical error is not reported twice.
                if (!string.Equals(Interlocked.Exchange(ref this.lastError, value), value, StringComparison.Ordinal))
                    this.RaisePropertyChanged(nameof(this.LastError));
            }
        }

        /// <summary>
        /// Gets the event hub for data reception subscribers.
        /// </summary>
        public DataReceivedEventHub DataReceived { get; }
    }
}
