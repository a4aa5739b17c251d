using System;
using System.Runtime.InteropServices;

namespace CalvoRa
{
    /// <summary>
    /// The Win32 part of <see cref="App"/>: the structs and calls that bring the running instance's
    /// window to the front.
    /// </summary>
    public partial class App
    {
        private partial struct RECT
        {
            /// <summary>
            /// Field order and int sizes match the Win32 RECT layout that user32 expects.
            /// </summary>
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private partial struct POINT
        {
            public int X;
            public int Y;
        }

        private partial struct WINDOWPLACEMENT
        {
            /// <summary>
            /// Win32 expects Length to be set to the size of this struct before GetWindowPlacement
            /// is called.
            /// </summary>
            public int Length;
            public int Flags;
            public int ShowCmd;
            public POINT MinPosition;
            public POINT MaxPosition;
            public RECT NormalPosition;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// The return value tells whether the window was visible before the call, not whether the
        /// call succeeded.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// The system may refuse to move focus, in which case this returns false.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
