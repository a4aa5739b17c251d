using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using Zennorio.Core;
using Zennorio.Core.SerialPort;
using Zennorio.Core.SerialPort.Caliper;

namespace CalvoRa.Tests.Core
{
	public class SerialPortTests
	{
		/// <summary>A UI thread: one thread running queued actions in order.</summary>
		private sealed class QueueUIThread : IUIThreadHandler
		{
			private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
			private readonly Thread thread;
			public QueueUIThread()
			{
				thread = new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
				thread.Start();
			}
			public bool IsOnUIThread => Thread.CurrentThread == thread;
			public void BeginInvoke(Action action) => queue.Add(action);
		}

		/// <summary>A port fed from text queued per port name; reads time out when nothing is queued.</summary>
		private sealed class FakePort : ITextSerialPortReader
		{
			public static readonly ConcurrentDictionary<string, ConcurrentQueue<string>> Input = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
			public static int OpenPorts;
			public bool IsOpen { get; private set; }
			public string PortName { get; private set; }
			public void Open(SerialPortParameters parameters) { PortName = parameters.PortName; IsOpen = true; Interlocked.Increment(ref OpenPorts); }
			public int Read(char[] buffer, int startIndex, int count)
			{
				if (Input.TryGetValue(PortName, out var q) && q.TryDequeue(out var text))
				{
					text.CopyTo(0, buffer, startIndex, text.Length);
					return text.Length;
				}
				Thread.Sleep(20);
				throw new TimeoutException();
			}
			public void Dispose() { if (IsOpen) Interlocked.Decrement(ref OpenPorts); IsOpen = false; }
		}

		private static void WaitFor(Func<bool> condition)
		{
			var deadline = DateTime.UtcNow.AddSeconds(10);
			while (!condition())
			{
				Assert.True(DateTime.UtcNow < deadline, "timed out");
				Thread.Sleep(10);
			}
		}

		[Fact]
		public void CaliperParserAcceptsOnlyWellFormedLines()
		{
			var parser = new BluetoothCaliperParser(new QueueUIThread(), RegexCompiler.Default);
			var received = new List<CaliperMeasurement>();
			parser.DataReceived += (s, m) => { lock (received) received.Add(m); };

			Assert.Equal(ParseResult.Success, parser.OnLineRead("DATA=+123mm,BAT=3000mV"));
			Assert.Equal(ParseResult.Success, parser.OnLineRead(" data = 45 MM , bat = 2900 mv "));
			Assert.Equal(ParseResult.Error, parser.OnLineRead("DATA=-5mm,BAT=3000mV"));
			Assert.Equal(ParseResult.Error, parser.OnLineRead("DATA=99999999999mm,BAT=3000mV"));
			Assert.Equal(ParseResult.Error, parser.OnLineRead("TEMP=21C"));
			Assert.Equal(ParseResult.Inconclusive, parser.OnLineRead("  "));
			WaitFor(() => { lock (received) return received.Count == 2; });
			Assert.Equal("123 mm, 3000 mV", received[0].ToString());
			Assert.Equal(45, received[1].LengthInMillimeters);
		}

		[Fact]
		public void TextListenerSplitsLinesFeedsParserAndReportsParserErrors()
		{
			FakePort.Input["COM7"] = new ConcurrentQueue<string>(new[] { "DATA=+10mm,BAT=3000mV\r\nDATA=+2", "0mm,BAT=2990mV\r\n" });
			var listener = new SerialPortTextListener<FakePort>(new QueueUIThread());
			var lengths = new List<int>();
			listener.DataReceived.Subscribe<CaliperMeasurement>((s, m) => { lock (lengths) lengths.Add(m.LengthInMillimeters); });
			var parser = new BluetoothCaliperParser(new QueueUIThread(), RegexCompiler.Default);

			listener.BeginOpen(parser.DefaultParameters.WithPortName("COM7"), parser);
			WaitFor(() => { lock (lengths) return lengths.Count == 2; });
			Assert.Equal(new[] { 10, 20 }, lengths);

			FakePort.Input["COM7"].Enqueue("garbage\r\n");
			WaitFor(() => listener.Status == SerialPortStatus.ParserError);
			Assert.Contains("garbage", listener.LastError);
			Assert.Throws<InvalidOperationException>(() => listener.BeginOpen(parser.DefaultParameters.WithPortName("COM7"), parser));

			listener.BeginClose(CloseReason.UserAction, true, false);
			WaitFor(() => listener.Status == SerialPortStatus.Closed);
			Assert.Equal(CloseReason.UserAction, listener.CloseReason);
			Assert.Null(listener.SerialPort);
		}

		[Fact]
		public void MultiPortListenerOpensEveryFoundPortAndRelaysItsData()
		{
			FakePort.Input["COM1"] = new ConcurrentQueue<string>(new[] { "first\n" });
			FakePort.Input["COM2"] = new ConcurrentQueue<string>(new[] { "second\n" });
			var ui = new QueueUIThread();
			var multi = new MultiPortTextListener<FakePort>(ui, () => new[] { "COM1", "COM2" });
			var lines = new ConcurrentBag<string>();
			multi.DataReceived.Subscribe<string>((s, line) => lines.Add(line));

			multi.BeginOpen(() => new EchoParser(ui));
			WaitFor(() => lines.Count == 2);
			Assert.Equal(new[] { "first\n", "second\n" }, lines.OrderBy(l => l));
			WaitFor(() => multi.Parser != null && multi.SerialPort != null);

			multi.BeginClose(CloseReason.Finished, true, true);
			WaitFor(() => multi.Status == SerialPortStatus.Closed);
			Assert.Null(multi.Parser);

			// A blank port name stops the search: the port already open is released, and a later
			// open starts it again and closes.
			var names = new[] { "COM3" };
			var failing = new MultiPortTextListener<FakePort>(ui, () => names);
			failing.BeginOpen(() => new EchoParser(ui));
			WaitFor(() => FakePort.OpenPorts == 1);
			names = new[] { "COM3", " " };
			WaitFor(() => failing.Status == SerialPortStatus.Closed);
			Assert.Equal(0, FakePort.OpenPorts);
			names = new[] { "COM3" };
			failing.BeginOpen(() => new EchoParser(ui));
			WaitFor(() => FakePort.OpenPorts == 1);
			failing.BeginClose(CloseReason.Finished, true, true);
			WaitFor(() => failing.Status == SerialPortStatus.Closed);
		}
	}
}
