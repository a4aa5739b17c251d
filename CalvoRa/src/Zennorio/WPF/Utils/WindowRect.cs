using Zennorio.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Zennorio.WPF.Utils
{
    /// <summary>
    /// Saved window placement: the normal (restore) bounds plus whether the window was maximized.
    /// </summary>
    public class WindowRect : IEquatable<WindowRect>
    {
        /// <summary>
        /// Tolerance for the larger window frames of Win10: maximized windows may extend past the working area.
        /// </summary>
        private const int Win10ExtendedFrameTolerance = 35 + 0;

        public WindowRect(bool isMaximized, Point location, Size size)
        {
            IsMaximized = isMaximized;
            Location = location;
            Size = size;
        }

        public bool IsMaximized { get; }

        public Point Location { get; }

        public Size Size { get; }

        public Rect Bounds => new Rect(Location, Size);

        private bool IsValidSize => Size.Width > 0 && Size.Height > 0;

        public bool IsVisibleOnScreen
        {
            get
            {
                if (!IsValidSize) return false;
                WpfScreenHelper.Screen screen = GetScreenContaining(Bounds);
                return screen != null;
            }
        }

        /// <summary>
        /// A size is kept when it exceeds the working area by at most twice the tolerance (once for
        /// each side), otherwise that dimension is reduced to the working area. With a working area
        /// 1920 wide, 1990 is kept and 1991 becomes 1920.
        /// </summary>
        private static Size Win10ExtendedFrameTolerantClamp(Rect workingArea, Size windowSize) => new Size(
            windowSize.Width <= workingArea.Width + 2 * Win10ExtendedFrameTolerance ? windowSize.Width : workingArea.Width,
            windowSize.Height <= workingArea.Height + 2 * Win10ExtendedFrameTolerance ? windowSize.Height : workingArea.Height);

        /// <summary>
        /// The location is kept when it is within the tolerance of the working area, otherwise it
        /// is clamped strictly inside. Top gets no tolerance, so the title bar is never placed
        /// above the working area.
        /// </summary>
        private static Point Win10ExtendedFrameTolerantClamp(Rect workingArea, Size windowSize, Point windowLocation)
        {
            Point unclampedMaxLocation = new Point(workingArea.Right - windowSize.Width, workingArea.Bottom - windowSize.Height);
            Point strictClamp = new Point(
                Math.Max(workingArea.Left, Math.Min(windowLocation.X, unclampedMaxLocation.X)),
                Math.Max(workingArea.Top, Math.Min(windowLocation.Y, unclampedMaxLocation.Y)));
            return new Point(
                windowLocation.X >= workingArea.Left - Win10ExtendedFrameTolerance && windowLocation.X <= unclampedMaxLocation.X + 2 * Win10ExtendedFrameTolerance ? windowLocation.X : strictClamp.X,
                windowLocation.Y >= workingArea.Top                                 && windowLocation.Y <= unclampedMaxLocation.Y + 2 * Win10ExtendedFrameTolerance ? windowLocation.Y : strictClamp.Y);
        }

        /// <summary>
        /// Picks the screen with the largest overlap. When no screen overlaps, all areas are 0 and
        /// the first screen is still returned, so the result is null only when there are no
        /// screens.
        /// </summary>
        private static WpfScreenHelper.Screen GetScreenContaining(Rect bounds) => WpfScreenHelper.Screen.AllScreens
            .OrderByDescending(s => GetIntersectionArea(s.WpfWorkingArea, bounds))
            .FirstOrDefault();

        private static double GetIntersectionArea(Rect r1, Rect r2)
        {
            // Rect.Intersect mutates r1, which is a local copy here because Rect is a struct.
            if (!r1.IntersectsWith(r2)) return 0;
            r1.Intersect(r2);
            return r1.Width * r1.Height;
        }

        public bool Equals(WindowRect other)
        {
            if ((object)other == null) return false;
            return IsMaximized == other.IsMaximized && Location == other.Location && Size == other.Size;
        }

        public override bool Equals(object obj) => obj is WindowRect other && Equals(other); // Will hit Equals(WindowRect other) above.

        /// <summary>
        /// Equal instances give equal hashes, because equality compares the same three fields.
        /// </summary>
        public override int GetHashCode() => IsMaximized.GetHashCode() ^ Location.GetHashCode() ^ Size.GetHashCode();

        public static bool operator ==(WindowRect w1, WindowRect w2)
        {
            // Both references equal, including both null, are equal.
            if ((object)w1 == (object)w2) return true;
            if ((object)w1 == null) return false;
            return w1.Equals(w2);
        }
        public static bool operator !=(WindowRect w1, WindowRect w2) => !(w1 == w2);

        /// <summary>Clamps size to working area; clamps the location to the specified 'screen' and sets the location in its remaining working area. (No location means center.)</summary>
        public WindowRect ClampToScreen() => ClampToScreen(screen: null);
        
        /// <summary>Clamps size to working area; clamps the location to the specified 'screen' and sets the location in its remaining working area. (No location means center.)</summary>
        public WindowRect ClampToScreen(WpfScreenHelper.Screen screen)
        {
            Rect bounds = ClampToScreen(Location, Size, screen);
            return new WindowRect(IsMaximized, bounds.Location, bounds.Size);
        }
        
        /// <summary>Clamps size to working area; clamps the location to the screen containing 'form' and sets the location in its remaining working area. (No location means center.)</summary>
        public WindowRect ClampToScreenOf(Window form)
        {
            if (form == null) throw new ArgumentNullException(nameof(form));
            WpfScreenHelper.Screen screen = WpfScreenHelper.Screen.FromWindow(form);
            return ClampToScreen(screen);
        }

        /// <summary>
        /// For minimized or maximized windows, RestoreBounds holds the normal bounds so they can be
        /// restored later. A minimized window is stored as not maximized.
        /// </summary>
        public static WindowRect From(Window form)
        {
            if (form == null) throw new ArgumentNullException(nameof(form));
            WindowState state = form.WindowState;
            switch (state)
            {
                case WindowState.Normal: return new WindowRect(false, GetLocation(form), GetSize (form));
                default:                 Rect restoreBounds = form.RestoreBounds;
                                         return new WindowRect(state == WindowState.Maximized, restoreBounds.Location, restoreBounds.Size);
            }
        }

        public void ApplyTo(Window form)
        {
            if (form == null) throw new ArgumentNullException(nameof(form));
            // The bounds are set before the state, so that restoring from maximized returns to the
            // saved normal bounds. If the rect is invalid, only the state is reset and the current
            // bounds stay.
            if (IsVisibleOnScreen)
            {   Rect result = ClampToScreen(Location, Size);
                SetBounds(form, result);
                form.WindowState = IsMaximized ? WindowState.Maximized : WindowState.Normal;
            }   else form.WindowState = WindowState.Normal;
        }

        /// <summary>Call this before the Window loads (just after creation). This sets WindowStartupLocation = Manual.</summary>
        public void ApplyToBeforeFormLoad(Window form)
        {
            if (form == null) throw new ArgumentNullException(nameof(form));
            // Manual startup location is needed; otherwise WPF ignores the Left and Top set here.
            form.WindowStartupLocation = WindowStartupLocation.Manual;
            if (IsVisibleOnScreen)
            {   ApplyTo(form);
                return;
            }
            // Before loading, ActualWidth and ActualHeight may still be 0, so an invalid saved size
            // gives way to the window's own Width/Height, centered on the primary screen.
            Rect bounds = ClampToScreen(null, IsValidSize ? Size : new Size(form.Width, form.Height), WpfScreenHelper.Screen.PrimaryScreen);
            SetBounds(form, bounds);
            form.WindowState = WindowState.Normal;
        }

        /// <summary>Call this before the Window loads (just after creation). This sets WindowStartupLocation = Manual.</summary>
        public static void SetInitialBounds(Window form, Size size)
        {
            if (form == null) throw new ArgumentNullException(nameof(form));
            form.WindowStartupLocation = WindowStartupLocation.Manual;
            form.WindowState = WindowState.Normal;
            Rect bounds = ClampToScreen(null, size, WpfScreenHelper.Screen.PrimaryScreen);
            SetBounds(form, bounds);
        }

        /// <param name="location">Null means the window is centered in the working area of 'screen'.</param>
        private static Rect GetClampedBounds(WpfScreenHelper.Screen screen, Point? location, Size size)
        {
            Rect workingArea = screen.WpfWorkingArea;
            Size clampedSize = Win10ExtendedFrameTolerantClamp(workingArea, size);
            Point clampedLocation;
            if (location.HasValue)
            {
                clampedLocation = Win10ExtendedFrameTolerantClamp(workingArea, clampedSize, location.Value);
            }
            else
            {
                // No location: center it:
                clampedLocation = new Point(workingArea.Left + (workingArea.Width - clampedSize.Width) / 2, workingArea.Top + (workingArea.Height - clampedSize.Height) / 2);
            }
            return new Rect(clampedLocation, clampedSize);
        }

        /// <param name="location">Null means the primary screen is used (unless 'screen' is specified).</param>
        private static (WpfScreenHelper.Screen Screen, Point? DefaultLocation) GetScreen(Size size, WpfScreenHelper.Screen screen = null, Point? location = null)
        {
            if (screen != null) return (screen, location);
            if (location == null) return (WpfScreenHelper.Screen.PrimaryScreen, null);

            // When the location lies on no screen, it is dropped and the window is centered on the
            // primary screen instead.
            WpfScreenHelper.Screen resultScreen = GetScreenContaining(new Rect(location.Value, size));
            if (resultScreen != null) return (resultScreen, location);
            return (WpfScreenHelper.Screen.PrimaryScreen, null);  // If no screen is found, the window is centered on the primary screen:
        }

        /// <summary>Clamps each dimension to a screen working area; clamps the location to the specified 'screen' and sets the location in its remaining working area. (No location means center.)</summary>
        /// <param name="location">Null means the window is centered on the primary screen (unless 'screen' is specified).</param>
        private static Rect ClampToScreen(Point? location, Size size, WpfScreenHelper.Screen screen = null)
        {
            var (actualScreen, actualLocation) = GetScreen(size, screen, location);
            return GetClampedBounds(actualScreen, actualLocation, size);
        }

        private static void SetBounds(Window wnd, Rect rectangle)
        {
            wnd.Left = rectangle.Left;
            wnd.Top = rectangle.Top;
            wnd.Width = rectangle.Width;
            wnd.Height = rectangle.Height;
        }

        private static Size GetSize(Window wnd) => new Size(wnd.ActualWidth, wnd.ActualHeight);
        private static Point GetLocation(Window wnd) => new Point(wnd.Left, wnd.Top);

        public JObject ToJSON() => new JObject(
            new JProperty("isMaximized", IsMaximized),
            JProperty("x",  Location.X),
            JProperty("y",  Location.Y),
            JProperty("width",  Size.Width),
            JProperty("height", Size.Height));

        public static WindowRect Parse(JObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            // Missing or non-numeric properties throw on the explicit casts.
            bool     isMaximized = (bool)   obj["isMaximized"];
            double x             = (double) (double)obj["x"];
            double y             = (double) (double)obj["y"];
            double width         = (double) (double)obj["width"];
            double height        = (double) (double)obj["height"];
            return new WindowRect(isMaximized, new Point(x, y), new Size(width, height));
        }

        /// <summary>
        /// Writes "G17" invariant text as raw JSON, so doubles round-trip exactly and never use a
        /// locale decimal comma.
        /// </summary>
        private static JProperty JProperty(string name, double value) => new JProperty(name, new JRaw(value.ToString("G17", CultureInfo.InvariantCulture)));
    }
}
