using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;
using Zennorio.Core;

namespace CalvoRa.Tests.Core
{
	public class BackgroundProcessTests
	{
		private sealed class SyncProgress : IProgress<string>
		{
			public readonly List<string> Lines = new List<string>();
			public void Report(string value) { lock (Lines) Lines.Add(value); }
		}

		[Fact]
		public async Task StartAsyncCapturesOutputAndNonZeroExitCode()
		{
			var lines = new SyncProgress();
			var proc = await BackgroundProcess.StartAsync("/bin/sh", false, null, "-c \"read x; echo out $x; echo err 1>&2; exit 3\"", "in\n", lines);
			await proc.Task;

			var end = proc.End.Value;
			Assert.False(end.Success);
			Assert.Equal(3, end.ExitCode);
			Assert.Equal("out in", end.StandardOutput.Trim());
			Assert.Equal("err", end.StandardError.Trim());
			Assert.Equal(new[] { "out in" }, lines.Lines);

			var json = proc.StartEnd.Value.ToJSON(false);
			var parsed = BackgroundProcess.StartEndInfo.Parse(json);
			Assert.Equal("/bin/sh", parsed.Start.ExecutableFilePath);
			Assert.Equal(3, parsed.End.ExitCode);
			Assert.Equal(DateTimeKind.Utc, parsed.End.EndTime.Kind);

			// A child that fills the stderr pipe before it closes its stdout still ends.
			var noisy = await BackgroundProcess.StartAsync("/bin/sh", false, null, "-c \"head -c 200000 /dev/zero 1>&2; echo done\"");
			await noisy.Task.WaitAsync(TimeSpan.FromSeconds(30));
			Assert.Equal("done", noisy.End.Value.StandardOutput.Trim());
			Assert.Equal(200000, noisy.End.Value.StandardError.Length);
		}

		[Fact]
		public async Task KillEndsProcessAsKilledWithoutExitCode()
		{
			var proc = await BackgroundProcess.StartAsync("/bin/sleep", false, null, "30");
			Assert.Null(proc.End);
			proc.Kill();
			await proc.Task;

			Assert.True(proc.End.Value.Killed);
			Assert.Null(proc.End.Value.ExitCode);
			Assert.False(proc.End.Value.Success);
		}
	}
}
