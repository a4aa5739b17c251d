using Newtonsoft.Json.Linq;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Zennorio.Core {
    public partial class BackgroundProcess {
        private readonly object syncLock;
        private Process process;
        private IProgress<string> stdoutProgress;
        private bool killed;
        private EndInfo? endInfo;

        private BackgroundProcess(StartInfo startInfo, Process proc, IProgress<string> stdoutLines) {
            // Parsed StartInfo keeps paths unchanged, so a relative path can reach this check;
            // StartAsync always passes full paths.
            if (!Path.IsPathRooted(startInfo.ExecutableFilePath)) {
                throw new ArgumentException("Full path to the executable is required! This may have happened because the deserialized startInfo only contained relative paths.");
            }

            this.syncLock = new object();
            this.process = proc ?? throw new ArgumentNullException("proc");
            this.stdoutProgress = stdoutLines;
            this.Start = startInfo;

            // Run starts as soon as the constructor runs, so it may finish, and clear process,
            // before the caller gets this object.
            this.Task = Task.Run(this.Run);
        }
        
        /// <summary>
        /// Starts a background process. May throw an exception if something is wrong with the params.
        /// </summary>
        /// <param name="killExistingInstances">
        /// Kills all existing instances of the process before starting the new one.
        /// The executable path is used to determins if the process already started. The names are compared, ignoring the case.
        /// </param>
        /// <param name="stdoutLines">
        /// Receives every line that the process prints to its out stream, in real time.
        /// </param>
        public static async Task<BackgroundProcess> StartAsync(
            string executablePath,
            bool killExistingInstances,
            string workingDirectoryPath = null, string arguments = null, string stdin = null, IProgress<string> stdoutLines = null
        ) {
            return await Task.Run(() => {
                if (killExistingInstances) {
                    // This kills every process running from the same executable path.
                    Kill(Path.GetFullPath(executablePath));
                }
                var start = new StartInfo(executablePath, workingDirectoryPath, arguments, stdin, default(DateTime?));
                var ps1 = new ProcessStartInfo();
                ps1.FileName = start.ExecutableFilePath;
                ps1.Arguments = start.Arguments;
                ps1.WorkingDirectory = start.WorkingDirectoryPath;
                ps1.UseShellExecute = false;
                // stdin is redirected only when there is input to write. StartNewProcess then
                // closes it so the child sees end of input.
                if (!string.IsNullOrEmpty(start.StandardInput)) ps1.RedirectStandardInput = true;
                ps1.RedirectStandardOutput = true;
                ps1.RedirectStandardError = true;
                ps1.CreateNoWindow = true;
                var proc = StartNewProcess(ps1, start.StandardInput);
                return new BackgroundProcess(start, proc, stdoutLines);
            });
        }
        private static Process StartNewProcess(ProcessStartInfo startInfo, string stdin) {
            var proc = Process.Start(startInfo);
            if (!string.IsNullOrEmpty(stdin)) {
                using (var stdinw = proc.StandardInput) {
                    stdinw.Write(stdin);
                }
            }
            return proc;
        }
        /// <summary>
        /// Reads stdout line by line until end of stream or a read error, then waits for exit and
        /// records EndInfo. Whatever happens, the process reference is dropped and the progress
        /// sink is disposed if it is disposable.
        /// </summary>
        private void Run() {
            Process proc;
            lock (this.syncLock) {
                proc = this.process;
            }
            try {
                var stdout = new System.Text.StringBuilder();
                using (proc) {
                    var stderrTask = proc.StandardError.ReadToEndAsync();
                    string line;
                    while (true) {
                        try {
                            line = proc.StandardOutput.ReadLine();
                            if (line == null) break;
                        } catch {
                            break;
                        }
                        this.stdoutProgress?.Report(line);
                        stdout.AppendLine(line);
                    }
                    proc.WaitForExit();
                    // Any output not yet read by the loop is appended. stderr is read concurrently
                    // from the start, so a full stderr pipe does not block the child.
                    var stdoutRest = stdout.ToString() + proc.StandardOutput.ReadToEnd();
                    var stderr = stderrTask.Result;
                    lock (this.syncLock) {
                        // killed is read under the lock, so it reflects any Kill that set it
                        // before this point. A killed process records a null exit code, as EndInfo
                        // requires.
                        this.endInfo = new EndInfo(
                            this.killed,
                            this.killed ? null : (int?)proc.ExitCode,
                            stdoutRest, stderr,
                            proc.ExitTime
                        );
                    }
                }
            } finally {
                lock (this.syncLock) {
                    this.process = null;
                    (this.stdoutProgress as IDisposable)?.Dispose();
                    this.stdoutProgress = null;
                }
            }
        }

        /// <summary>
        /// See <see cref="StartInfo"/>.
        /// </summary>
        public StartInfo Start { get; }

        /// <summary>
        /// See <see cref="EndInfo"/>.
        /// </summary>
        public EndInfo? End {
            get {
                lock (this.syncLock) {
                    return this.endInfo;
                }
            }
        }

        /// <summary>
        /// See <see cref="StartEndInfo"/>.
        /// </summary>
        public StartEndInfo? StartEnd {
            get {
                var endInfo = this.End;
                return endInfo == null ? (StartEndInfo?)null : new StartEndInfo(this.Start, endInfo.Value);
            }
        }

        /// <summary>
        /// Run completes when the process exits.
        /// </summary>
        public Task Task { get; }
        
        /// <summary>
        /// Kills the process (reliably).
        /// </summary>
        public void Kill() {
            lock (this.syncLock) {
                // After Run finishes, process is null and this does nothing. Exceptions, for
                // example from a process that has just exited, are swallowed.
                if (this.process == null) return;
                try {
                    if (!this.process.HasExited) {
                        this.killed = true;
                        this.process.Kill();
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Kills all processes with the specified executable path. Ignores case.
        /// </summary>
        public static void Kill(string executablePath) {
            // Processes are found by file name without extension, then matched on their full
            // executable path. For example, C:\a\tool.exe does not match a running D:\b\tool.exe.
            if (!Path.IsPathRooted(executablePath)) {
                throw new ArgumentException("Full path required! (" + executablePath + ")");
            }
            foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath))) {
                string procPath = null;
                try { procPath = proc.MainModule?.FileName; } catch { }
                if (string.Equals(procPath, executablePath, StringComparison.OrdinalIgnoreCase)) {
                    proc.Kill();
                    proc.WaitForExit();
                }
                proc.Dispose();
            }
        }
        
        /// <summary>
        /// Describes how a background process was started.
        /// </summary>
        public partial struct StartInfo {
            private readonly string executablePath;
            private readonly string workingDirPath;
            private readonly string arguments;
            private readonly string standardInput;
            private readonly DateTime startTime;
            
            /// <summary>
            /// getFullPath is true when starting and false when parsing, so parsed paths keep their
            /// stored form. Empty values become null.
            /// </summary>
            private StartInfo(string executablePath, string workingDirectoryPath, string arguments, string stdin, DateTime startTime, bool getFullPath) {
                if (string.IsNullOrEmpty(executablePath)) {
                    throw new ArgumentException("Executable path may not be null or empty!");
                }
                if (startTime.Kind == DateTimeKind.Unspecified) {
                    throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
                }

                if (getFullPath) {
                    this.executablePath = Path.GetFullPath(executablePath);
                    this.workingDirPath = string.IsNullOrEmpty(workingDirectoryPath) ? null : Path.GetFullPath(workingDirectoryPath);
                } else {
                    this.executablePath = executablePath;
                    this.workingDirPath = string.IsNullOrEmpty(workingDirectoryPath) ? null : workingDirectoryPath;
                }
                
                arguments = arguments?.Trim();
                this.arguments = string.IsNullOrEmpty(arguments) ? null : arguments;
                
                this.standardInput = string.IsNullOrEmpty(stdin) ? null : stdin;

                this.startTime = startTime.ToUniversalTime();
            }

            /// <summary>
            /// Gets the full path to the executable.
            /// </summary>
            public string ExecutableFilePath => this.executablePath;

            /// <summary>
            /// Gets the full path to the working directory.
            /// </summary>
            public string WorkingDirectoryPath => this.workingDirPath;

            /// <summary>
            /// Gets the command line arguments the process is running with.
            /// </summary>
            public string Arguments => this.arguments;

            /// <summary>
            /// Gets the contents of the standard input stream at process start.
            /// </summary>
            public string StandardInput => this.standardInput;

            /// <summary>
            /// Gets the UTC time when the process was started.
            /// </summary>
            public DateTime StartTime => this.startTime;
            
            /// <summary>
            /// With discardCommonPrefix, the shared leading characters of both parent folders are
            /// removed, ignoring case. For example, C:\x\bin\a.exe and C:\x\data give bin\a.exe and
            /// data. With a null working directory no prefix is removed.
            /// </summary>
            public JObject ToJSON(bool discardCommonPrefix) {
                string execPath = this.ExecutableFilePath;
                string dirPath  = this.WorkingDirectoryPath;

                if (discardCommonPrefix && dirPath != null) {
                    var maxPref = Math.Min(
                        execPath.Length - Path.GetFileName(execPath).Length,
                        dirPath.Length  - Path.GetFileName(dirPath).Length
                    );
                    // The comparison never passes the shorter parent folder, so at least each file
                    // or folder name remains.
                    if (maxPref > 0) {
                        int i = 0;
                        for (; i < maxPref; i++) {
                            if (char.ToLowerInvariant(execPath[i]) != char.ToLowerInvariant(dirPath[i])) break;
                        }
                        execPath = execPath.Substring(i);
                        dirPath  = dirPath .Substring(i);
                    }
                }

                return new JObject {
                    new JProperty("executable", execPath),
                    new JProperty("workingDir", dirPath),
                    new JProperty("arguments", this.Arguments),
                    new JProperty("stdin", this.StandardInput),
                    new JProperty("startTime", this.StartTime.ToString("o", CultureInfo.InvariantCulture))
                };
            }
            /// <summary>
            /// startTime must be in round-trip "o" format. Its Kind comes from the offset, so a
            /// value without one is Unspecified and rejected.
            /// </summary>
            public static StartInfo Parse(JObject obj) {
                if (obj == null) throw new ArgumentNullException("obj");
                return new StartInfo(
                    (string)obj["executable"],
                    (string)obj["workingDir"],
                    (string)obj["arguments"],
                    (string)obj["stdin"],
                    DateTime.ParseExact((string)obj["startTime"], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    false
                );
            }
        }

        /// <summary>
        /// Describes how a background process was ended. Instances are only valid if a process has ended.
        /// </summary>
        public struct EndInfo {
            private readonly bool killed;
            private readonly int? exitCode;
            private readonly string stdout;
            private readonly string stderr;
            private readonly DateTime endTime;

            public EndInfo(bool killed, int? exitCode, string stdout, string stderr, DateTime endTime) {
                // A process has an exit code exactly when it was not killed.
                if (exitCode.HasValue != (!killed)) {
                    throw new ArgumentException("When there is no exit code, the process must be marked as killed, and vica versa.");
                }
                if (endTime.Kind == DateTimeKind.Unspecified) {
                    throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
                }

                this.killed = killed;
                this.exitCode = exitCode;
                this.stdout = stdout;
                this.stderr = stderr;
                this.endTime = endTime.ToUniversalTime();
            }

            /// <summary>
            /// Gets whether the process was killed.
            /// </summary>
            public bool Killed => this.killed;

            /// <summary>
            /// Gets the process exit code. Null if the process was killed.
            /// </summary>
            public int? ExitCode => this.exitCode;

            /// <summary>
            /// Gets the entire contents of the standard output stream.
            /// </summary>
            public string StandardOutput => this.stdout;

            /// <summary>
            /// Gets the entire contents of the standard error stream.
            /// </summary>
            public string StandardError => this.stderr;

            /// <summary>
            /// UTC time when the process eneded.
            /// </summary>
            public DateTime EndTime => this.endTime;

            /// <summary>
            /// True if the process ended succesfully.
            /// </summary>
            public bool Success => (!this.Killed) && this.ExitCode == 0;

            /// <summary>
            /// Killed is not stored. Parse derives it from a null exitCode.
            /// </summary>
            public JObject ToJSON() {
                return new JObject {
                    new JProperty("exitCode", this.ExitCode),
                    new JProperty("endTime", this.EndTime.ToString("o", CultureInfo.InvariantCulture)),
                    new JProperty("stdout", this.StandardOutput),
                    new JProperty("stderr", this.StandardError)
                };
            }
            public static EndInfo Parse(JObject obj) {
                if (obj == null) throw new ArgumentNullException("obj");
                var exitCode = (int?)obj["exitCode"];
                return new EndInfo(
                    exitCode == null,
                    exitCode,
                    (string)obj["stdout"],
                    (string)obj["stderr"],
                    DateTime.ParseExact((string)obj["endTime"], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                );
            }
        }

        public struct StartEndInfo {
            private readonly StartInfo start;
            private readonly EndInfo end;

            public StartEndInfo(StartInfo start, EndInfo end) {
                this.start = start;
                this.end = end;
            }

            public StartInfo Start => this.start;
            public EndInfo End => this.end;

            public JObject ToJSON(bool discardCommonPrefix) {
                return new JObject {
                    new JProperty("start", this.Start.ToJSON(discardCommonPrefix)),
                    new JProperty("end", this.End.ToJSON())
                };
            }
            public static StartEndInfo Parse(JObject obj) {
                if (obj == null) throw new ArgumentNullException("obj");
                return new StartEndInfo(
                    StartInfo.Parse((JObject)obj["start"]),
                    EndInfo.Parse((JObject)obj["end"])
                );
            }
        }
    }
}
