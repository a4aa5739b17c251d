// Stand-in for the WpfScreenHelper library (not served by the package registry): the members
// Zennorio.WPF.Utils.WindowRect calls, on top of System.Windows.Forms.Screen, with the pixel
// bounds converted to WPF units (1/96 inch) by the system DPI.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace WpfScreenHelper
{
    public class Screen
    {
        private readonly System.Windows.Forms.Screen screen;

        private Screen(System.Windows.Forms.Screen screen)
        {
            this.screen = screen ?? throw new ArgumentNullException(nameof(screen));
        }

        public static IEnumerable<Screen> AllScreens => System.Windows.Forms.Screen.AllScreens.Select(s => new Screen(s)).ToArray();

        public static Screen PrimaryScreen => new Screen(System.Windows.Forms.Screen.PrimaryScreen);

        /// <summary>
        /// The screen showing the largest part of <paramref name="window"/> (the primary screen before
        /// the window has a handle).
        /// </summary>
        public static Screen FromWindow(Window window)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            IntPtr handle = new WindowInteropHelper(window).Handle;
            return handle == IntPtr.Zero ? PrimaryScreen : new Screen(System.Windows.Forms.Screen.FromHandle(handle));
        }

        /// <summary>Working area (without taskbars and docked windows) in WPF units.</summary>
        public Rect WpfWorkingArea => ToWpf(screen.WorkingArea);

        private static Rect ToWpf(Rectangle pixels)
        {
            Vector scale = GetSystemDpiScale();
            return new Rect(pixels.X * scale.X, pixels.Y * scale.Y, pixels.Width * scale.X, pixels.Height * scale.Y);
        }

        /// <summary>
        /// WPF units per pixel: 1 at 96 DPI, 0.8 at 120 DPI (125 %).
        /// </summary>
        private static Vector GetSystemDpiScale()
        {
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                return new Vector(96.0 / graphics.DpiX, 96.0 / graphics.DpiY);
            }
        }
    }
}
