namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Provides serial port data echoing.
    /// </summary>
    public class EchoParser : TextParserBase<string>
    {
        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        /// <param name="uiHandler">See <see cref="PropertyChangedBase()"/></param>
        public EchoParser(IUIThreadHandler uiHandler) : base(uiHandler)
        {
        }

        /// <inheritdoc/>
        public override SerialPortParameters DefaultParameters
        {
            get
            {
                // A new value is built on each call. Because it is a struct, callers such as
                // WithPortName work on their own copy.
                return new SerialPortParameters(
                    baudRate: 9600,
                    parity: Parity.None,
                    dataBits: 8,
                    stopBits: StopBits.One,
                    newLine: LineTerminator.LF,
                    readTimeout: 500,
                    portName: "COM1");
            }
        }

        /// <inheritdoc/>
        public override ParseResult OnLineRead(string line)
        {
            // The line arrives with its terminator already removed. A single LF is added back
            // whatever LineTerminator was configured.
            this.RaiseDataReceived(line + "\n");
            return ParseResult.Success;
        }
    }
}
