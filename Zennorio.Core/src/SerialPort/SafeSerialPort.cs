using System;
using System.ComponentModel;
using System.IO.Ports;

namespace Zennorio.Core.SerialPort
{
	/// <summary>
	/// <see cref="ITextSerialPortReader"/> implementation using .NET/Mono's built-in
	/// <see cref="System.IO.Ports.SerialPort"/> class, but preventing uncatchable
	/// exceptions.
	/// </summary>
	public class SafeSerialPort : ITextSerialPortReader
	{
		/// <summary>
		/// The Wrapper subclass controls how the base stream is finalized and closed.
		/// </summary>
		private readonly Wrapper serialPort;

		public SafeSerialPort()
		{
			this.serialPort = new Wrapper();
		}

		public void Dispose()
		{
			this.serialPort.Close();
		}

		public bool IsOpen => this.serialPort.IsOpen;
		public string PortName => this.serialPort.PortName;

		/// <summary>
		/// Opens the serial port using the specified parameters.
		/// </summary>
		/// <param name="parameters">The parameters to use.</param>
		public void Open(SerialPortParameters parameters)
		{
			// The port name is set last, just before Open(), while the port is still closed.
			this.serialPort.BaudRate = parameters.BaudRate;
			this.serialPort.Parity = (System.IO.Ports.Parity)parameters.Parity;
			this.serialPort.DataBits = parameters.DataBits;
			this.serialPort.StopBits = (System.IO.Ports.StopBits)parameters.StopBits;
			this.serialPort.ReadTimeout = parameters.ReadTimeout;
			this.serialPort.PortName = parameters.PortName;
			this.serialPort.Open();
		}

		/// <summary>
		/// Reads a number of characters from the input buffer into a buffer, starting at a specified position.
		/// </summary>
		/// <param name="buffer">The buffer to write the input to.</param>
		/// <param name="startIndex">The zero-based character position at which to begin writing.</param>
		/// <param name="count">The maximum number of characters to read. If the end of the stream is reached before count characters are read, the method returns.</param>
		/// <returns>The number of characters read.</returns>
		public int Read(char[] buffer, int startIndex, int count)
			=> this.serialPort.Read(buffer, startIndex, count);

		[DesignerCategory("Code")]
		public class Wrapper : System.IO.Ports.SerialPort
		{
			public Wrapper() : base()
			{
			}

			public new void Open()
			{
				try
				{
					// If opening throws, finally still runs, but IsOpen is then false and nothing
					// else happens.
					base.Open();
				}
				finally
				{
					// Respect https://docs.microsoft.com/en-us/dotnet/api/system.io.ports.serialport.basestream?view=netcore-3.0#System_IO_Ports_SerialPort_BaseStream
					// and keep the finalizer away from the opened BaseStream.
					if (this.IsOpen)
					{
						// Stops the finalizer from closing the BaseStream, where an exception
						// could not be caught.
						GC.SuppressFinalize(this.BaseStream);
					}
				}
			}

			public new void Close()
			{
				this.Dispose(true);
			}

			public new void Dispose()
			{
				this.Dispose(true);
			}

			/// <summary>
			/// Closes the stream first, while exceptions can still be caught, and only then lets
			/// base disposal continue.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				if (disposing && (this.Container != null))
				{
					this.Container.Dispose();
				}
				try
				{
					if (this.BaseStream?.CanRead == true)
					{
						// Close the base stream while it can still fail and produce exceptions here,
						// and reregister it for finalization.
						this.BaseStream.Close();
						// Puts the stream back in the finalization queue once it is closed, which
						// undoes the suppression done in Open().
						GC.ReRegisterForFinalize(this.BaseStream);
					}
				}
				catch
				{
					// Ignore any exceptions from the base stream closing/disposal etc.
				}
				base.Dispose(disposing);
			}
		}
	}
}
