using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Provides general access to a single serial port.
    /// </summary>
    /// <typeparam name="TSerialPort">Specifies the type of <see cref="ITextSerialPortReader"/> to instantiate forIO.</typeparam>
    public class SerialPortTextListener<TSerialPort> : SerialPortHandlerBase where TSerialPort : class, ITextSerialPortReader, new()
    {
        /// <summary>
        /// A reusable reading buffer.
        /// </summary>
        private readonly char[] readingBuffer = new char[0x400];

        /// <summary>
        /// Represents the accumulated buffer from previous reads.
        /// </summary>
        private TextBuffer accumulatedBuffer;

        /// <summary>
        /// The used parameters, including the serial port name.
        /// </summary>
        /// <remarks>
        /// Written to only prior to initialization and then on the background thread until termination,
        /// assuming single thread access (at a time).
        /// </remarks>
        private SerialPortParameters serialPortParameters;

        /// <summary>
        /// The opened parser.
        /// </summary>
        private ISerialPortTextParser parser;

        /// <summary>
        /// Provides the ability to cancel the IO process.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// Represents the worker task.
        /// </summary>
        private Task workerTask;

        /// <summary>
        /// Set only once before the <see cref="cts"/> is canceled.
        /// </summary>
        private bool disposeSerialPort, disposeParser;

        /// <summary>
        /// Buffers all incoming serial port characters until a newline is found.
        /// </summary>
        public class TextBuffer
        {
            private readonly StringBuilder buffer;
            private readonly LineTerminator newLine;
            /// <summary>
            /// These are the characters that LineTerminator.Any treats as line break characters.
            /// </summary>
            private static char[] LineTerminatorChars = new[] { '\r', '\n' };

            /// <summary>
            /// Initializes a new instance of this class.
            /// </summary>
            /// <param name="lineTerminator">The newline that is expected to occur between lines.</param>
            public TextBuffer(LineTerminator lineTerminator)
            {
                // The value is checked so that a cast integer is rejected here. Otherwise the
                // switch in TryRemoveLine would never find a line.
                if (!Enum.IsDefined(typeof(LineTerminator), lineTerminator))
                    throw new ArgumentException(string.Format("Invalid line terminator: {0}!", lineTerminator));
                this.buffer = new StringBuilder();
                this.newLine = lineTerminator;
            }

            /// <summary>
            /// Gets the index of the specified character.
            /// </summary>
            /// <param name="ch">The character to look for.</param>
            /// <param name="startIndex">The index at which to start searching for <paramref name="ch"/> in this buffer.</param>
            /// <returns>The index of the condition found first or -1 if no such condition was found.</returns>
            private int IndexOf(char ch, int startIndex = 0)
            {
                for (int i = startIndex; i < this.buffer.Length; ++i)
                    if (this.buffer[i] == ch)
                        return i;
                return -1;
            }

            /// <summary>
            /// Gets the index of the specified character sequence.
            /// </summary>
            /// <param name="str">The string to look for.</param>
            /// <returns>The index of the sequence start found first or -1 if no such condition was found.</returns>
            private int IndexOf(string str)
            {
                if (string.IsNullOrEmpty(str))
                    throw new ArgumentException("str");
                // The search jumps between occurrences of the first character and then compares
                // the rest. For "\r\n" in "a\rb\r\n" it tries index 1, fails at 'b', and then
                // matches at index 3.
                for (int i = this.IndexOf(str[0], 0); 0 <= i && i < this.buffer.Length; i = this.IndexOf(str[0], i+1))
                {
                    // A match at this position would run past the end, and later positions are
                    // shorter still, so the search stops.
                    if (i + str.Length > this.buffer.Length)
                        break;
                    bool found = true;
                    for (int iStr = 1; iStr < str.Length; ++iStr)
                        if (this.buffer[i + iStr] != str[iStr])
                        {
                            found = false;
                            break;
                        }
                    if (found)
                        return i;
                }
                return -1;
            }

            private void FindConsecutiveLineTerminatorChars(out int startIndex, out int count)
            {
                startIndex = -1;
                count = -1;
                // This finds the first run of CR and LF characters of any mix and length. In
                // "ab\r\n\r\ncd" the result is start 2, count 4, so blank lines inside the run are
                // merged into one break.
                for (int i = 0; i < this.buffer.Length; i++)
                {
                    bool isLineTerminatorChar = false;
                    for (int j = 0; j < LineTerminatorChars.Length; j++)
                        if (this.buffer[i] == LineTerminatorChars[j])
                        {
                            isLineTerminatorChar = true;
                            break;
                        }
                    if (isLineTerminatorChar)
                    {
                        if (count == -1)
                        {
                            startIndex = i;
                            count = 1;
                        }
                        else
                            ++count;
                    }
                    else if (count != -1)
                        return;
                }
            }

            /// <summary>
            /// Appends incoming characters to the end of the internal buffer.
            /// </summary>
            /// <param name="str">The string to append.</param>
            public void Append(string str)
            {
                this.buffer.Append(str);
            }

            /// <summary>
            /// Appends incoming characters to the end of the internal buffer.
            /// </summary>
            /// <param name="buffer">The buffer containing the characters to append.</param>
            /// <param name="startIndex">The starting index in the buffer.</param>
            /// <param name="count">The number of characters to append starting from the index.</param>
            public void Append(char[] buffer, int startIndex, int count)
            {
                this.buffer.Append(buffer, startIndex, count);
            }

            /// <summary>
            /// Tries to remove the next line from this buffer.
            /// </summary>
            /// <param name="line">Upon returning true, contains the pending line (upon return).</param>
            /// <returns>True if a new line was found; false otherwise.</returns>
            public bool TryRemoveLine(out string line)
            {
                int newLinePos = -1;
                int newLineCharCount = -1;
                switch (this.newLine)
                {
                    case LineTerminator.LF:
                        newLinePos = this.IndexOf('\n');
                        newLineCharCount = 1;
                        break;
                    case LineTerminator.CR:
                        newLinePos = this.IndexOf('\r');
                        newLineCharCount = 1;
                        break;
                    case LineTerminator.CRLF:
                        newLinePos = this.IndexOf("\r\n");
                        newLineCharCount = 2;
                        break;
                    case LineTerminator.LFCR:
                        newLinePos = this.IndexOf("\n\r");
                        newLineCharCount = 2;
                        break;
                    case LineTerminator.Any:
                        this.FindConsecutiveLineTerminatorChars(out newLinePos, out newLineCharCount);
                        break;
                    default:
                        break;
                }
                if (newLinePos != -1)
                {
                    // The line excludes the terminator. An empty line such as "\n" at the start
                    // gives "", which is still a line.
                    line = this.buffer.ToString(0, newLinePos);
                    // The line and its terminator are both removed, so later text moves to index 0
                    // for the next call.
                    this.buffer.Remove(0, newLinePos + newLineCharCount);
                    return true;
                }
                line = null;
                return false;
            }
        }

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        /// <inheritdoc cref="SerialPortHandlerBase(IUIThreadHandler, DataReceivedEventHub)"/>
        public SerialPortTextListener(IUIThreadHandler uiHandler) : base(uiHandler)
        {
        }

        /// <inheritdoc cref="SerialPortHandlerBase(IUIThreadHandler, DataReceivedEventHub)"/>
        internal SerialPortTextListener(IUIThreadHandler uiHandler, DataReceivedEventHub eventHub) : base(uiHandler, eventHub)
        {
        }

        /// <summary>
        /// Triggers an open serial port to be closed, nothing if it is already closing.
        /// </summary>
        /// <param name="closeReason">The reason for closing the serial port.</param>
        /// <param name="disposeSerialPort">True to dispose serial port; false otherwise.</param>
        /// <param name="disposeParser">True to dispose the parser; false otherwise.</param>
        public override void BeginClose(CloseReason closeReason, bool disposeSerialPort, bool disposeParser)
        {
            if (!Enum.IsDefined(typeof(CloseReason), closeReason))
                throw new ArgumentOutOfRangeException("closeReason", closeReason, "Unknown CloseReason!");
            if (closeReason == CloseReason.None)
                throw new ArgumentOutOfRangeException("closeReason");
            // readingBuffer is private and never replaced, so it serves as the lock shared by
            // BeginOpen and BeginClose.
            lock (this.readingBuffer)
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
        /// Starts the worker thread.
        /// </summary>
        private void Worker()
        {
            try
            {
                // ports found here are opened and handled
                while (!(this.cts.IsCancellationRequested))
                {
                    // (re)open
                    if (this.SerialPort?.IsOpen != true)
                    {
                        try
                        {
                            this.OpenNewSerialPort();
                            this.Status = SerialPortStatus.Open;
                            // Going back to the top rechecks cancellation before any reading
                            // happens.
                            continue;
                        }
                        catch (Exception ex)
                        {
                            this.LastError = "Failed to open serial port (" + this.serialPortParameters.PortName + ")!\n\n" + ex.ToString();
                            this.Status = SerialPortStatus.SerialError;
                            // The delay ends early on cancellation, so closing never waits the
                            // full ReopenDelay.
                            cts.Token.WaitHandle.WaitOne(SerialPortParameters.ReopenDelay);
                            continue;
                        }
                    }

                    // process (next) buffered line, if any
                    string line;
                    // Every complete line already buffered is handled before reading again. One
                    // read can deliver several lines.
                    if (this.accumulatedBuffer.TryRemoveLine(out line))
                    {
                        try
                        {
                            ParseResult result = this.Parser.OnLineRead(line);
                            switch (result)
                            {
                                case ParseResult.Success:
                                    this.Status = SerialPortStatus.DataParsed;
                                    break;
                                case ParseResult.Error:
                                    this.LastError = "The parser reported that it failed to parse this line:" + line;
                                    this.Status = SerialPortStatus.ParserError;
                                    break;
                                case ParseResult.Inconclusive:
                                    // nothing to do here, we check for the rest of the buffer before the next read
                                    break;
                                default:
                                    this.LastError = string.Format(
                                        "The parser returned an invalid parsing result ({0})!",
                                        result);
                                    this.Status = SerialPortStatus.ParserError;
                                    break;
                            }
                            // Each parsed line goes back to the loop top, so cancellation is
                            // checked between lines.
                            continue;
                        }
                        catch (Exception ex)
                        {
                            this.LastError = "Parser exception (parsing line \"" + line + "\")!\n\n" + ex.ToString();
                            this.Status = SerialPortStatus.ParserError;
                            continue;
                        }
                    }

                    // wait for data to be sent to us
                    try
                    {
                        // Read blocks for up to ReadTimeout. A timeout is the normal idle case and
                        // goes to the parser, not to error handling.
                        int count = this.SerialPort.Read(this.readingBuffer, 0, this.readingBuffer.Length);
                        this.accumulatedBuffer.Append(this.readingBuffer, 0, count);
                    }
                    catch (TimeoutException)
                    {
                        try
                        {
                            this.Parser.OnTimeout();
                        }
                        catch (Exception ex)
                        {
                            this.LastError = "Parser exception (handling timeout)!\n\n" + ex.ToString();
                            this.Status = SerialPortStatus.ParserError;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.LastError = "Failed to read characters from serial port (" + this.serialPortParameters.PortName + ")!\n\n" + ex.ToString();
                        this.Status = SerialPortStatus.SerialError;
                        cts.Token.WaitHandle.WaitOne(SerialPortParameters.SerialErrorDelay);
                    }
                }

                // forget subscribers
                this.DataReceived.ClearDataReceivedSubscribers();
                this.Status = SerialPortStatus.Closing;

                // release
                List<Exception> disposalExceptions = new List<Exception>();
                if (this.disposeSerialPort)
                {
                    ITextSerialPortReader port = this.SerialPort;
                    this.SerialPort = null;
                    // The port is unpublished before it is disposed, so readers of SerialPort
                    // never get a disposed instance.
                    ReleaseField(ref port, disposalExceptions);
                }
                try
                {
                    // OnClosed is called even when the parser will not be disposed. Its exception
                    // is collected so that the rest of the release still runs.
                    this.Parser.OnClosed();
                }
                catch (Exception ex)
                {
                    disposalExceptions.Add(ex);
                }
                if (this.disposeParser)
                {
                    ISerialPortTextParser p = this.Parser;
                    // Setting the Parser to null also removes the parser from the event hub,
                    // through the setter.
                    this.Parser = null;
                    ReleaseField(ref p, disposalExceptions);
                }
                // The token source is released last, after the loop has finished using it.
                ReleaseField(ref this.cts, disposalExceptions);

                // report successful closing with errors during the process
                if (disposalExceptions.Count > 0)
                    this.LastError = "Error(s) occurred while releasing resources!\n\n"
                        + string.Join("\n\n", disposalExceptions.Select(ex => ex.ToString()).ToArray());
                // Closed is set only after every resource is released. BeginOpen needs Closed to
                // accept a new open.
                this.Status = SerialPortStatus.Closed;
                // The wait lets the UI thread process the Closed notification before all
                // PropertyChanged handlers are cleared.
                this.uiHandler.Wait();
                this.ClearPropertyChanged();
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                this.LastError = "Unexpected error!\n\n" + ex.ToString();
                this.Status = SerialPortStatus.SerialError;
                this.Status = SerialPortStatus.Closing;
                this.Status = SerialPortStatus.Closed;
            }
        }

        /// <summary>
        /// Attemps to open a new serial port using the existing <see cref="serialPortParameters"/>,
        /// closing and disposing any existing <see cref="SerialPort"/> .
        /// </summary>
        private void OpenNewSerialPort()
        {
            ITextSerialPortReader oldPort = this.SerialPort;
            if (oldPort != null)
            {
                // Closing is reported before the old port is disposed, and errors from that
                // disposal are ignored.
                this.Status = SerialPortStatus.Closing;
                this.SerialPort = null;
                ReleaseField(ref oldPort, null);
            }
            this.Status = SerialPortStatus.Opening;
            ITextSerialPortReader newPort = null;
            try
            {
                newPort = new TSerialPort();
                newPort.Open(this.serialPortParameters);
                // The new port is published only after Open succeeds, so SerialPort never shows a
                // port that failed to open.
                this.SerialPort = newPort;
            }
            catch
            {
                this.SerialPort = null;
                // A failed port is disposed before the exception is thrown again, so no half-open
                // handle is left behind.
                ReleaseField(ref newPort, null);
                throw;
            }
        }

        /// <summary>
        /// Attempts to dispose an <see cref="IDisposable"/> field,
        /// collecting exceptions instead of allowing them to propagate, and sets the <paramref name="field"/> to null.
        /// </summary>
        private static void ReleaseField<T>(ref T field, List<Exception> disposalExceptions = null) where T : class
        {
            try
            {
                (field as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                disposalExceptions?.Add(ex);
            }
            finally
            {
                // The field is cleared in finally, so it becomes null even when Dispose throws.
                field = null;
            }
        }

        /// <inheritdoc/>
        public new ITextSerialPortReader SerialPort
        {
            get
            {
                // This cast holds because only the setter below writes the base field.
                return (ITextSerialPortReader)base.SerialPort;
            }
            protected set
            {
                base.SerialPort = value;
            }
        }

        /// <summary>
        /// Gets the currently opened serial port parser, or null if no serial port is open.
        /// </summary>
        public ISerialPortTextParser Parser
        {
            get
            {
                return Interlocked.CompareExchange(ref this.parser, null, null);
            }
            protected set
            {
                var oldParser = Interlocked.Exchange(ref this.parser, value);
                if (oldParser != value)
                {
                    // The hub ignores null, so the first assignment and clearing the parser both
                    // keep the hub's tracked sources in step.
                    this.DataReceived.Remove(oldParser);
                    this.DataReceived.Add(value);
                    this.RaisePropertyChanged(nameof(this.Parser));
                }
            }
        }

        /// <summary>
        /// Begins opening the serial port, if possible (see <see cref="SerialPortHandlerBase.Status"/>).
        /// </summary>
        /// <param name="parameters">The serial port parameters.</param>
        /// <param name="serialPortParser">Handles serial port data.</param>
        public void BeginOpen(SerialPortParameters parameters, ISerialPortTextParser serialPortParser)
        {
            // validate parameters before hadling them on the background thread
            if (string.IsNullOrWhiteSpace(parameters.PortName))
                throw new ArgumentException("Invalid argument: $PortName==\"" + parameters.PortName + "\"");
            if (serialPortParser == null)
                throw new ArgumentNullException("serialPortParser");
            lock (this.readingBuffer)
                if (this.Status != SerialPortStatus.Closed)
                    throw new InvalidOperationException("Serial port already open (or currently in the process of being opened or closed)!");
                else
                {
                    // from here on, the background thread handles everything (until it sets the status to closed)
                    this.Status = SerialPortStatus.Opening;
                    this.cts = new CancellationTokenSource();
                    // Parameters and buffer are set before the worker starts. The worker is their
                    // only user after this point.
                    this.serialPortParameters = parameters;
                    // A fresh buffer drops any partial line left from an earlier session.
                    this.accumulatedBuffer = new TextBuffer(parameters.NewLine);
                    this.Parser = serialPortParser;
                    this.workerTask = Task.Factory.StartNew(this.Worker, TaskCreationOptions.LongRunning);
                }
        }
    }
}
