using System;

namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Represents all parameters that are relevant to opening a serial port.
    /// </summary>
    public struct SerialPortParameters
    {
        /// <summary>
        /// The default read timeout.
        /// </summary>
        internal const int DefaultReadTimeout = 500;

        /// <summary>
        /// The delay after a serial port failed to open.
        /// </summary>
        internal const int ReopenDelay = 1000;

        /// <summary>
        /// The delay after a general serial port error.
        /// </summary>
        internal const int SerialErrorDelay = 500;

        /// <summary>
        /// The delay between two serial port searches.
        /// </summary>
        internal const int PortSearchDelay = 1000;

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        /// <param name="baudRate">The serial port baud rate.</param>
        /// <param name="parity">The serial port parity.</param>
        /// <param name="dataBits">The number of serial port data bits.</param>
        /// <param name="stopBits">The number of serial port stop bits.</param>
        /// <param name="newLine">The serial newline characters.</param>
        /// <param name="readTimeout">The serial port read timeout.</param>
        /// <param name="portName">The serial port name.</param>
        public SerialPortParameters(
            int baudRate = 9600,
            Parity parity = Parity.None,
            int dataBits = 8,
            StopBits stopBits = StopBits.One,
            LineTerminator newLine = LineTerminator.LF,
            int readTimeout = DefaultReadTimeout, 
            string portName = "COM1")
        {
            // Only -1 is rejected here. Reads must time out so the worker can return to check for
            // cancellation and call the parser's OnTimeout. Other values are passed on unchecked.
            if (readTimeout == -1)
                throw new ArgumentOutOfRangeException("readTimeout", readTimeout, "Infinite timeouts are not supported!");
            this.BaudRate = baudRate;
            this.Parity = parity;
            this.DataBits = dataBits;
            this.StopBits = stopBits;
            this.NewLine = newLine;
            this.ReadTimeout = readTimeout;
            this.PortName = portName;
        }

        /// <summary>
        /// Clones this set of parameters with another <see cref="PortName"/>.
        /// </summary>
        public SerialPortParameters WithPortName(string newPortName)
        {
            // The struct is immutable, so changing the port name means building a new value from
            // the existing fields.
            return new SerialPortParameters(
                this.BaudRate,
                this.Parity,
                this.DataBits,
                this.StopBits,
                this.NewLine,
                this.ReadTimeout,
                newPortName);
        }

        /// <summary>
        /// Gets the serial port baud rate.
        /// </summary>
        public int BaudRate { get; }

        /// <summary>
        /// Gets the serial port parity.
        /// </summary>
        public Parity Parity { get; }

        /// <summary>
        /// Gets the number of serial port data bits.
        /// </summary>
        public int DataBits { get; }

        /// <summary>
        /// Gets the number of serial port stop bits.
        /// </summary>
        public StopBits StopBits { get; }

        /// <summary>
        /// Gets the newline used by SerialPort.ReadLine().
        /// </summary>
        public LineTerminator NewLine { get; }

        /// <summary>
        /// Gets the serial port read timeout.
        /// </summary>
        public int ReadTimeout { get; }

        /// <summary>
        /// Gets the serial port name.
        /// </summary>
        public string PortName { get; }
    }
}
