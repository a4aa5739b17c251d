/*
 * Runs the app as a single instance, using a named mutex that the first process owns. A later
 * process does not start the UI. If it has an initial project path it passes it to
 * IpcServiceClient.TrySendOpen, then brings the running instance's main window forward. OnStartup
 * loads the CSV translations embedded in the assembly before base startup, so later UI code sees
 * them. The nested structs and BringHwndToFront hold window placement data for Win32 calls.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using CalvoRa.IPC;
using CalvoRa.ViewModels;
using Zennorio.Translation2;

namespace CalvoRa
{
    public partial class App : Application
    {
        private static readonly Mutex singleInstanceMutex = new Mutex(true, "F79A2EB81E7A4C49A9579555A1F0E93B");

        protected override void OnStartup(StartupEventArgs e)
        {
            // The CSV is read from a manifest resource in the assembly that defines MainWindow,
            // and English is then chosen as the active language.
            var translators = CsvTranslations.LoadFrom(typeof(CalvoRa.Views.MainWindow).Assembly.GetManifestResourceStream("CalvoRa.translations.csv"));
            Translation.Current.SetTranslations(translators);
            Translation.Current.Language = Translation.EnglishLanguage;
            // The base call comes last, so Startup handlers and the first window already see the
            // loaded translations.
            base.OnStartup(e);
        }

        [STAThread]
        public static void Main()
        {
            bool isFirstInstance = false;
            try
            {
                // The process that created the mutex owns it, so the zero-timeout wait succeeds at
                // once; in a later process the first instance holds it, so the wait returns false
                // without blocking.
                isFirstInstance = singleInstanceMutex.WaitOne(TimeSpan.Zero, true);
                if (isFirstInstance)
                {
                    var app = new App();
                    app.InitializeComponent();
                    app.Run();
                }
                else
                {
                    // A second instance only passes a non-empty path on, so an empty or missing
                    // path just focuses the other window.
                    var pathArg1 = SettingsFileViewModel.InitialProjectPath;
                    if (!string.IsNullOrEmpty(pathArg1))
                    {
                        IpcServiceClient.TrySendOpen(pathArg1);
                    }

                    BringOtherWindowToFront();
                }
            }
            finally
            {
                try
                {
                    // Only the process that acquired the mutex releases it, and any exception from
                    // the release is swallowed so shutdown goes on.
                    if (isFirstInstance)
                    {
                        singleInstanceMutex.ReleaseMutex();
                    }
                }
                catch
                {
                }
            }
        }

        private static void BringOtherWindowToFront()
        {
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                var exeName = currentProcess.ProcessName;
                var otherProcesses = Process.GetProcessesByName(exeName);
                // Processes with the same name are matched, excluding this process and any whose
                // main window handle is zero, such as one still starting; only the first match is
                // used.
                var otherProcess = otherProcesses.Where(p => (p.Id != currentProcess.Id) && (p.MainWindowHandle != IntPtr.Zero)).FirstOrDefault();
                if (otherProcess != null)
                {
                    BringHwndToFront(otherProcess.MainWindowHandle);
                }
            }
            catch
            {
            }
        }

        private partial struct RECT
        {
            public RECT(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }
        }

        private partial struct POINT
        {
            public POINT(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        private partial struct WINDOWPLACEMENT
        {
            /// <summary>
            /// Length is preset to the marshalled struct size, which GetWindowPlacement needs
            /// before it fills the rest.
            /// </summary>
            public static WINDOWPLACEMENT Default => new WINDOWPLACEMENT { Length = Marshal.SizeOf(typeof(WINDOWPLACEMENT)) };
        }

        private static bool BringHwndToFront(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
            {
                return false;
            }

            var placement = WINDOWPLACEMENT.Default;
            // The placement is read first so the window's show state can be changed before
            // SetForegroundWindow runs; if the read fails, only the foreground call is made.
            if (GetWindowPlacement(hWnd, ref placement))
            {
                var showCmdMaximized = placement.ShowCmd == /*SW.MAXIMIZE*/ 2;
                if (showCmdMaximized)
                {
                    ShowWindow(hWnd, /*SW.RESTORE*/ 9);
                }
            }

            var retval = SetForegroundWindow(hWnd);

            return retval;
        }
    }
}
