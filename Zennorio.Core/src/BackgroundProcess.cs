/*
 * Runs an external executable in the background and captures its output. StartAsync can first kill
 * running copies of the same executable, then normalizes the launch settings into a StartInfo,
 * starts the process with redirected pipes and passes it to the private constructor, which starts
 * Run on the thread pool. Run sends stdout lines to an optional progress sink, collects stderr,
 * and records an EndInfo once the process ends. Kill, End and Run share the process handle, the
 * killed flag and the result under one lock. StartInfo, EndInfo and StartEndInfo are immutable
 * records that round-trip through JSON objects.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Zennorio.Core
{
	public partial class BackgroundProcess
	{
		#region Fields

		/// <summary>
		/// Guards process, stdoutProgress, killed and endInfo, which Run on a pool thread and the
		/// public members use concurrently.
		/// </summary>
		private readonly object syncLock;
		/// <summary>
		/// Cleared by Run when it finishes, which is how Kill tells that there is nothing left to
		/// kill.
		/// </summary>
		private Process process;
		private IProgress<string> stdoutProgress;
		/// <summary>
		/// Read by Run when it builds the EndInfo, so a killed run is recorded without an exit
		/// code.
		/// </summary>
		private bool killed;
		/// <summary>
		/// Stays null until Run has collected all output.
		/// </summary>
		private EndInfo? endInfo;

		#endregion

		#region Construction

		private BackgroundProcess(StartInfo startInfo, Process proc, IProgress<string> stdoutLines)
		{
			// Parse builds StartInfo without resolving paths, so a StartInfo read back from JSON
			// written with a stripped common prefix holds relative paths and is rejected here.
			if (!Path.IsPathRooted(startInfo.ExecutableFilePath))
			{
				throw new ArgumentException("Full path to the executable is required! This may have happened because the deserialized startInfo only contained relative paths.");
			}

			this.syncLock = new object();
			this.process = proc ?? throw new ArgumentNullException(nameof(proc));
			this.stdoutProgress = stdoutLines;
			this.Start = startInfo;
			// Run starts at once. Task completes when all output has been read and End is set, or
			// when Run throws, in which case End stays null.
			this.Task = Task.Run(() => this.Run());
		}

		public static async Task<BackgroundProcess> StartAsync(
			string executablePath, bool killExistingInstances,
			string workingDirectoryPath = null,
			string arguments = null, string stdin = null,
			IProgress<string> stdoutLines = null)
		{
			// Killing old instances and starting the process both block, so the whole launch runs
			// on the thread pool.
			return await Task.Run(() =>
			{
				// Kill previous, still unfinished instances of the given process, if requested:
				if (killExistingInstances)
				{
					// The static Kill needs a rooted path, so the path is first resolved against
					// the current directory.
					Kill(Path.GetFullPath(executablePath));
				}

				// Launch the background process:
				var startInfo = new StartInfo(executablePath, workingDirectoryPath, arguments, stdin, null);
				var procStartInfo = new ProcessStartInfo();
				procStartInfo.FileName = startInfo.ExecutableFilePath;
				procStartInfo.Arguments = startInfo.Arguments;
				procStartInfo.WorkingDirectory = startInfo.WorkingDirectoryPath;
				procStartInfo.UseShellExecute = false;
				// Stdin is redirected only when there is text to send; StartInfo has already
				// turned an empty string into null.
				if (!string.IsNullOrEmpty(startInfo.StandardInput))
				{
					procStartInfo.RedirectStandardInput = true;
				}
				// Both output pipes are redirected; stdout is drained line by line in Run() and
				// stderr concurrently in the background.
				procStartInfo.RedirectStandardOutput = true;
				procStartInfo.RedirectStandardError = true;
				procStartInfo.CreateNoWindow = true;
				// Any stdin text is written here, before Run begins reading output.
				var proc = StartNewProcess(procStartInfo, startInfo.StandardInput);

				return new BackgroundProcess(startInfo, proc, stdoutLines);
			});
		}

		private static Process StartNewProcess(ProcessStartInfo startInfo, string stdin)
		{
			var proc = Process.Start(startInfo);
			if (!string.IsNullOrEmpty(stdin))
			{
				// Disposing the writer closes the child's stdin, so a child that reads until end
				// of input can go on.
				using (var writer = proc.StandardInput)
				{
					writer.Write(stdin);
				}
			}
			return proc;
		}

		#endregion

		#region Background task

		private void Run()
		{
			Process proc;
			lock (this.syncLock)
			{
				proc = this.process;
			}

			try
			{
				var strBuilder = new StringBuilder();

				using (proc)
				{
					// Started before stdout is read, so both pipes are drained at the same time.
					var stderrTask = proc.StandardError.ReadToEndAsync();
					string line;
					for (; ; )
					{
						// Read line by line (don't use .ReadToEndAsync() that will hang if the process remains running)
						try
						{
							// ReadLine blocks until a full line or end of stream arrives; null
							// means the child closed stdout.
							line = proc.StandardOutput.ReadLine();
							if (line == null)
							{
								break; // End of Stream!
							}
						}
						catch
						{
							// A read failure is treated like end of stream, so the result is still
							// recorded.
							break;
						}

						// Append line to final stdout string, and also forward it to progress:
						this.stdoutProgress?.Report(line);
						strBuilder.AppendLine(line);
					}

					// Unlikely case that the process has ended, but didn't close its stdout:
					proc.WaitForExit();
					// Anything still buffered after the exit is appended to the lines already
					// gathered.
					string stdout = strBuilder.ToString() + proc.StandardOutput.ReadToEnd();

					// Stderr is drained concurrently with stdout, so a child filling the stderr
					// pipe cannot block.
					string stderr = stderrTask.GetAwaiter().GetResult();

					lock (this.syncLock)
					{
						// A killed process gets a null exit code, which is the pairing that
						// EndInfo's constructor requires.
						this.endInfo = new EndInfo(this.killed,
							(this.killed ? null : new int?(proc.ExitCode)),
							stdout, stderr,
							proc.ExitTime);
					}
				}
			}
			finally
			{
				// Runs even when reading fails. From here on Kill does nothing, and a disposable
				// progress sink is disposed because no more lines will come.
				lock (this.syncLock)
				{
					this.process = null;
					(this.stdoutProgress as IDisposable)?.Dispose();
					this.stdoutProgress = null;
				}
			}
		}

		public StartInfo Start { get; }

		/// <summary>
		/// Null while the process is still running.
		/// </summary>
		public EndInfo? End
		{
			get
			{
				lock (this.syncLock)
				{
					return endInfo;
				}
			}
		}

		public StartEndInfo? StartEnd
		{
			get
			{
				var info = this.End;
				// Null until End has a value.
				return !info.HasValue ? (StartEndInfo?)null : new StartEndInfo(this.Start, info.Value);
			}
		}

		public Task Task { get; }

		#endregion

		#region Public interface

		public void Kill()
		{
			lock (this.syncLock)
			{
				if (this.process == null)
				{
					// Process already exited
					return;
				}

				try
				{
					// Checking HasExited keeps a process that had already ended by itself from
					// being marked as killed.
					if (!this.process.HasExited)
					{
						// Run reads this flag under the same lock after the process exits, so
						// setting it first makes the record show the run as killed rather than
						// with an exit code.
						this.killed = true; // Important to set before killing!
						this.process.Kill();
					}
				}
				catch
				{
					// Ignore process exiting in the meantime
					// or existing executable disposal etc.
				}
			}
		}

		/// <summary>
		/// Kills every running process whose main module file matches the given path, ignoring
		/// case, and waits for each to exit.
		/// </summary>
		public static void Kill(string executablePath)
		{
			if (!Path.IsPathRooted(executablePath))
			{
				throw new ArgumentException("Full path required! (" + executablePath + ")");
			}

			var processes = Process.GetProcesses();
			foreach (var proc in processes)
			{
				string procPath = null;
				try
				{
					// Reading MainModule can throw for processes this one may not inspect; those
					// are skipped.
					procPath = proc.MainModule.FileName;
				}
				catch
				{
					// Ignore, e.g. 32-bit host -> 64-bit application
					continue;
				}

				if (string.Equals(executablePath, procPath, StringComparison.OrdinalIgnoreCase))
				{
					proc.Kill();
					proc.WaitForExit();
					proc.Dispose();
				}
			}
		}

		#endregion
	}

	partial class BackgroundProcess
	{
		public partial struct StartInfo
		{
			/// <summary>
			/// A missing start time becomes the current UTC time, and the paths are resolved to
			/// full paths.
			/// </summary>
			public StartInfo(string executablePath, string workingDirectoryPath, string arguments, string stdin, DateTime? startTime)
				: this(executablePath, workingDirectoryPath, arguments, stdin, startTime ?? DateTime.UtcNow, true)
			{
			}

			/// <summary>
			/// getFullPath is false only for Parse, which keeps the stored paths exactly as they
			/// are.
			/// </summary>
			private StartInfo(string executablePath, string workingDirectoryPath, string arguments, string stdin, DateTime startTime, bool getFullPath)
			{
				if (string.IsNullOrEmpty(executablePath))
				{
					throw new ArgumentException("Executable path may not be null or empty!");
				}
				// Only Local and Utc times are accepted; both are stored as UTC.
				if (startTime.Kind == DateTimeKind.Unspecified)
				{
					throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
				}

				if (getFullPath)
				{
					this.ExecutableFilePath = Path.GetFullPath(executablePath);
					this.WorkingDirectoryPath = string.IsNullOrEmpty(workingDirectoryPath) ? null : Path.GetFullPath(workingDirectoryPath);
				}
				else
				{
					this.ExecutableFilePath = executablePath;
					this.WorkingDirectoryPath = string.IsNullOrEmpty(workingDirectoryPath) ? null : workingDirectoryPath;
				}

				// Blank or whitespace-only arguments become null, like an empty working directory
				// and empty stdin.
				arguments = arguments?.Trim();
				this.Arguments = string.IsNullOrEmpty(arguments) ? null : arguments;
				this.StandardInput = string.IsNullOrEmpty(stdin) ? null : stdin;
				this.StartTime = startTime.ToUniversalTime();
			}

			public string ExecutableFilePath { get; }
			public string WorkingDirectoryPath { get; }
			public string Arguments { get; }
			public string StandardInput { get; }
			public DateTime StartTime { get; }

			public JObject ToJSON(bool discardCommonPrefix)
			{
				var exePath = this.ExecutableFilePath;
				var workDir = this.WorkingDirectoryPath;
				// With discardCommonPrefix, the leading characters shared by both paths' parent
				// parts are cut from both, compared case-insensitively. For example,
				// "C:\tools\app.exe" and "C:\tools\data" each have a nine-character parent part,
				// all nine match, and the JSON gets "app.exe" and "data".
				if (discardCommonPrefix && workDir != null)
				{
					var jsonExecutableFilePath = exePath;
					var jsonWorkingDirectoryPath = workDir;
					var commonPrefixLength = Math.Min(
						jsonExecutableFilePath.Length - Path.GetFileName(jsonExecutableFilePath).Length,
						jsonWorkingDirectoryPath.Length - Path.GetFileName(jsonWorkingDirectoryPath).Length);
					if (commonPrefixLength > 0)
					{
						var charIndex = 0;
						// The cut is made by character, not by folder, so it can also stop inside
						// a folder name.
						for (; charIndex < commonPrefixLength; charIndex++)
						{
							if (char.ToLowerInvariant(jsonExecutableFilePath[charIndex]) != char.ToLowerInvariant(jsonWorkingDirectoryPath[charIndex]))
							{
								break;
							}
						}

						exePath = exePath.Substring(charIndex);
						workDir = workDir.Substring(charIndex);
					}
				}

				// The start time is written in the round-trip "o" format, which Parse reads back
				// with its kind intact.
				return new JObject(
					new JProperty("executable", exePath),
					new JProperty("workingDir", workDir),
					new JProperty("arguments", this.Arguments),
					new JProperty("stdin", this.StandardInput),
					new JProperty("startTime", this.StartTime.ToString("o")));
			}

			public static StartInfo Parse(JObject obj)
			{
				if (obj == null)
				{
					throw new ArgumentNullException(nameof(obj));
				}

				return new StartInfo(
					(string)obj["executable"], (string)obj["workingDir"],
					(string)obj["arguments"], (string)obj["stdin"],
					DateTime.ParseExact((string)obj["startTime"], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
					false);
			}
		}

		public struct EndInfo
		{
			public EndInfo(bool killed, int? exitCode, string stdout, string stderr, DateTime endTime)
			{
				// Exactly one of killed and an exit code must hold: a killed run has no exit code
				// and a finished run has one.
				if (exitCode.HasValue == killed)
				{
					throw new ArgumentException("When there is no exit code, the process must be marked as killed, and vica versa.");
				}
				if (endTime.Kind == DateTimeKind.Unspecified)
				{
					throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
				}

				this.Killed = killed;
				this.ExitCode = exitCode;
				this.StandardOutput = stdout;
				this.StandardError = stderr;
				this.EndTime = endTime.ToUniversalTime();
			}

			public bool Killed { get; }
			public int? ExitCode { get; }
			public string StandardOutput { get; }
			public string StandardError { get; }
			public DateTime EndTime { get; }

			/// <summary>
			/// A killed run or any non-zero exit code counts as failure.
			/// </summary>
			public bool Success => !this.Killed && this.ExitCode == 0;

			public JObject ToJSON()
			{
				// No killed flag is written; Parse derives it from whether exitCode is null.
				return new JObject(
					new JProperty("exitCode", this.ExitCode),
					new JProperty("endTime", this.EndTime.ToString("o")),
					new JProperty("stdout", this.StandardOutput),
					new JProperty("stderr", this.StandardError));
			}

			public static EndInfo Parse(JObject obj)
			{
				if (obj == null)
				{
					throw new ArgumentNullException(nameof(obj));
				}

				// A missing or null exitCode means the run is read back as killed.
				var exitCode = (int?)obj["exitCode"];
				return new EndInfo(
					!exitCode.HasValue, exitCode,
					(string)obj["stdout"],
					(string)obj["stderr"],
					DateTime.ParseExact((string)obj["endTime"], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
			}
		}

		public struct StartEndInfo
		{
			public StartEndInfo(StartInfo start, EndInfo end)
			{
				this.Start = start;
				this.End = end;
			}

			public StartInfo Start { get; }
			public EndInfo End { get; }

			public JObject ToJSON(bool discardCommonPrefix)
			{
				return new JObject(
					new JProperty("start", this.Start.ToJSON(discardCommonPrefix)),
					new JProperty("end", this.End.ToJSON()));
			}

			public static StartEndInfo Parse(JObject obj)
			{
				if (obj == null)
				{
					throw new ArgumentNullException(nameof(obj));
				}

				return new StartEndInfo(
					StartInfo.Parse((JObject)obj["start"]),
					EndInfo.Parse((JObject)obj["end"]));
			}
		}
	}
}
