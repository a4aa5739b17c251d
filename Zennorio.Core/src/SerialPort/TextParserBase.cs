/*
 * Base for line parsers that turn text lines into typed data and deliver it on the UI thread.
 * Subclasses implement OnLineRead and call RaiseDataReceived, which raises the untyped event first
 * and then the typed one. OnClosed drops all subscribers of both events.
 */
using System;

namespace Zennorio.Core.SerialPort
{
    public abstract class TextParserBase<TData> : ISerialPortTextParser, ISerialPortDataSource<TData>
    {
        private readonly IUIThreadHandler uiHandler;

        public abstract ParseResult OnLineRead( string line );

        private event Action<ISerialPortDataSourceBase> baseDataReceived;

        protected TextParserBase( IUIThreadHandler uiHandler )
        {
            this.uiHandler = uiHandler ?? throw new ArgumentNullException( "uiHandler" );
        }

        /// <summary>
        /// Explicit implementation routes the untyped interface event to the private
        /// baseDataReceived field, keeping it separate from the public typed event.
        /// </summary>
        event Action<ISerialPortDataSourceBase> ISerialPortDataSourceBase.DataReceived
        {
            add
            {
                this.baseDataReceived += value;
            }

            remove
            {
                this.baseDataReceived -= value;
            }
        }

        public event EventHandler<TData> DataReceived;

        protected void RaiseDataReceived( TData data )
        {
            // On the UI thread handlers run synchronously; otherwise they are queued with
            // BeginInvoke and this method returns before they run.
            if ( this.uiHandler.IsOnUIThread )
            {
                this.baseDataReceived?.Invoke( this );
                this.DataReceived?.Invoke( this, data );
            }
            else
            {
                this.uiHandler.BeginInvoke( () =>
                {
                    // The fields are read when the queued delegate runs, so if OnClosed has
                    // cleared them by then, no handler receives this data.
                    this.baseDataReceived?.Invoke( this );
                    this.DataReceived?.Invoke( this, data );
                } );
            }
        }

        public virtual SerialPortParameters DefaultParameters
        {
            get
            {
                return new SerialPortParameters( 9600, Parity.None, 8, StopBits.One, LineTerminator.LF, 500, "COM1" );
            }
        }

        /// <summary>
        /// No-op by default; subclasses override it to react to timeouts.
        /// </summary>
        public virtual void OnTimeout()
        {
        }

        public virtual void OnClosed()
        {
            // Both events are cleared, so subscribers must attach again to receive data after a
            // close.
            this.baseDataReceived = null;
            this.DataReceived = null;
        }
    }
}
