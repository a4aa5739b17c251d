/*
 * Immutable window placement (maximized flag, normal-state location and size) that can be read
 * from a Window, applied back to one, and stored as JSON. Before applying, the bounds are fitted
 * to a screen's working area, chosen by largest overlap or else the primary screen. The fit lets a
 * window extend by a small tolerance past the edges. Equality compares all three values exactly.
 */
using System;
using System.Linq;
using System.Windows;
using Newtonsoft.Json.Linq;
using WpfScreenHelper;

namespace Zennorio.WPF.Utils
{
    public class WindowRect : IEquatable<WindowRect>
    {
        private const int Win10ExtendedFrameTolerance = 35; // 10px+ width of resize border is under the ClientArea. It means it is always possible to resize from there, even the window is maximized.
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
        /// <summary>
        /// Zero, negative and NaN sizes all fail this test.
        /// </summary>
        private bool IsValidSize => Size.Width > 0 && Size.Height > 0;

        public bool IsVisibleOnScreen
        {
            get
            {
                if (!IsValidSize)
                {
                    return false;
                }

                // GetScreenContaining returns a screen whenever at least one exists, even with
                // zero overlap, so with a valid size this is false only when no screen exists.
                return GetScreenContaining(Bounds) != null;
            }
        }

        /// <summary>
        ///     Win10: Window (ClientArea) is out of the screen with invisible borders (see Win10ExtendedFrameTolerance) - so those are also fine.
        /// </summary>
        private static Size Win10ExtendedFrameTolerantClamp(Rect workingArea, Size windowSize)
            => new Size(
                windowSize.Width <= workingArea.Width + Win10ExtendedFrameTolerance * 2 ? windowSize.Width : workingArea.Width,
                windowSize.Height <= workingArea.Height + Win10ExtendedFrameTolerance * 2 ? windowSize.Height : workingArea.Height);

        /// <summary>
        ///     Win10: Window (ClientArea) is out of the screen with invisible borders (see Win10ExtendedFrameTolerance) - so those are also fine.
        /// </summary>
        private static Point Win10ExtendedFrameTolerantClamp(Rect workingArea, Size windowSize, Point windowLocation)
        {
            // Largest top-left that still fits the whole window. Example with working area
            // (0,0,1920,1040) and a 800x600 window: maxLocation is (1120,440); X of -30 is kept
            // and -50 becomes 0; X of 1190 (1120 + 70) is kept and 1200 becomes 1120; Y of -5
            // becomes 0, since no tolerance applies above the top.
            var maxLocation = new Point(
                workingArea.Right - windowSize.Width,
                workingArea.Bottom - windowSize.Height);

            // Ordinary clamp; Math.Max is applied last, so a window larger than the area is pinned
            // to its left or top edge.
            var originalClampedPosition = new Point(
                Math.Max(workingArea.Left, Math.Min(windowLocation.X, maxLocation.X)),
                Math.Max(workingArea.Top, Math.Min(windowLocation.Y, maxLocation.Y)));

            // Win10: Window (ClientArea) is out of the screen with top visible border - so the top border is also fine when trying to restore.
            // Use originalClampedPosition if position fits/or the screen working area is too small.

            return new Point(
                (windowLocation.X >= workingArea.Left - Win10ExtendedFrameTolerance)
                && (windowLocation.X <= maxLocation.X + Win10ExtendedFrameTolerance * 2)
                    ? windowLocation.X
                    : originalClampedPosition.X,

                (windowLocation.Y >= workingArea.Top)
                && (windowLocation.Y <= maxLocation.Y + Win10ExtendedFrameTolerance * 2)
                    ? windowLocation.Y
                    : originalClampedPosition.Y);
        }

        /// <summary>
        /// OrderByDescending is stable, so ties, including zero overlaps, keep Screen.AllScreens
        /// order; the result is null only when there are no screens.
        /// </summary>
        private static Screen GetScreenContaining(Rect bounds)
            => Screen.AllScreens
                .OrderByDescending(s => GetIntersectionArea(s.WpfWorkingArea, bounds))
                .FirstOrDefault();

        private static double GetIntersectionArea(Rect r1, Rect r2)
        {
            // Without this check Intersect would leave Rect.Empty, whose negative-infinite width
            // and height multiply to positive infinity and would rank a disjoint screen first.
            // Example: (0,0,100,100) and (50,50,100,100) overlap in 50x50, an area of 2500.
            if (!r1.IntersectsWith(r2))
            {
                return 0;
            }

            // r1 is a copy of the caller's struct, so Intersect changes only the local.
            r1.Intersect(r2);
            return r1.Width * r1.Height;
        }

        #region Equals + With

        public bool Equals(WindowRect other)
        {
            if (other is null)
            {
                return false;
            }

            // Exact double comparison: a location differing by a fraction of a pixel is unequal.
            return IsMaximized == other.IsMaximized
                && Location == other.Location
                && Size == other.Size;
        }

        public override bool Equals(object obj) => obj is WindowRect other && Equals(other);

        /// <summary>
        /// XOR of the same three values Equals compares, so equal instances hash equally.
        /// </summary>
        public override int GetHashCode() => IsMaximized.GetHashCode() ^ Location.GetHashCode() ^ Size.GetHashCode();

        public static bool operator ==(WindowRect w1, WindowRect w2)
        {
            // Also covers both being null.
            if (ReferenceEquals(w1, w2))
            {
                return true;
            }

            if (w1 is null)
            {
                return false;
            }

            // w2 may still be null here; Equals returns false for it.
            return w1.Equals(w2);
        }

        public static bool operator !=(WindowRect w1, WindowRect w2) => !(w1 == w2);

        #endregion Equals + With

        #region Clamp + With

        public WindowRect ClampToScreen()
            => ClampToScreen(null);

        public WindowRect ClampToScreen(Screen screen)
        {
            // Location converts to a non-null Point?, so without an explicit screen the one
            // overlapping the saved bounds most is used; IsMaximized is carried over unchanged.
            var bounds = ClampToScreen(Location, Size, screen);
            return new WindowRect(IsMaximized, bounds.Location, bounds.Size);
        }

        public WindowRect ClampToScreenOf(Window form)
        {
            if (form is null)
                throw new ArgumentNullException(nameof(form));

            // The window's screen as reported by WpfScreenHelper is used for clamping instead of
            // the saved location's screen.
            var screen = Screen.FromWindow(form);
            return ClampToScreen(screen);
        }

        #endregion Clamp + With

        #region Load/Store WindowState

        public static WindowRect From(Window form)
        {
            if (form is null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            var state = form.WindowState;

            // In the normal state the live Left/Top and the rendered ActualWidth/ActualHeight are
            // stored.
            if (state == WindowState.Normal)
            {
                return new WindowRect(isMaximized: false, GetLocation(form), GetSize(form));
            }

            // Maximized and minimized windows store their RestoreBounds, so the normal-state
            // rectangle is kept; a minimized window is stored as not maximized.
            var restoreBounds = form.RestoreBounds;
            return new WindowRect(isMaximized: state == WindowState.Maximized, restoreBounds.Location, restoreBounds.Size);
        }

        public void ApplyTo(Window form)
        {
            if (form is null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            if (IsVisibleOnScreen)
            {
                // Clamped against the screen that overlaps the saved bounds most, then written
                // before the state is applied.
                var bounds = ClampToScreen(Location, Size);
                SetBounds(form, bounds);

                form.WindowState = IsMaximized ? WindowState.Maximized : WindowState.Normal;
            }
            else
            {
                // The window's current bounds are left unchanged; only a maximized or minimized
                // state is reset.
                form.WindowState = WindowState.Normal;
            }
        }

        public void ApplyToBeforeFormLoad(Window form)
        {
            if (form is null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            // Manual startup location makes WPF keep the Left/Top written here instead of placing
            // the window itself.
            form.WindowStartupLocation = WindowStartupLocation.Manual;

            if (IsVisibleOnScreen)
            {
                // ApplyTo repeats the visibility check and clamps against the best-overlapping
                // screen.
                ApplyTo(form);
            }
            else
            {
                // A null location centres the window on the primary screen. The window's current
                // Width/Height is used when the saved size is zero or negative.
                var fallback = ClampToScreen(null, IsValidSize ? Size : new Size(form.Width, form.Height), Screen.PrimaryScreen);
                SetBounds(form, fallback);
                form.WindowState = WindowState.Normal;
            }
        }

        public static void SetInitialBounds(Window form, Size size)
        {
            if (form is null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            form.WindowStartupLocation = WindowStartupLocation.Manual;
            form.WindowState = WindowState.Normal;

            // Centred on the primary screen's working area, with the size shrunk to the area when
            // it exceeds it by more than the tolerance.
            var fallback = ClampToScreen(null, size, Screen.PrimaryScreen);
            SetBounds(form, fallback);
        }

        private static Rect GetClampedBounds(Screen screen, Point? location, Size size)
        {
            Rect screenBounds = screen.WpfWorkingArea;
            // Example with a 1920x1040 working area: widths up to 1990 (1920 + 2 * 35) are kept
            // and 2000 becomes 1920; heights up to 1110 are kept.
            Size windowSize = Win10ExtendedFrameTolerantClamp(screenBounds, size);
            Point windowLocation;
            if (location != null)
            {
                windowLocation = Win10ExtendedFrameTolerantClamp(screenBounds, windowSize, location.Value);
            }
            else
            {
                // Centred using only the working area's width and height: a 1920x1040 area and an
                // 800x600 window give (560, 220).
                windowLocation = new Point(
                    (screenBounds.Width - windowSize.Width) / 2,
                    (screenBounds.Height - windowSize.Height) / 2);
            }
            return new Rect(windowLocation, windowSize);
        }

        /// <summary>
        /// An explicit screen wins and keeps the location; otherwise a given location picks the
        /// screen it overlaps most, falling back to the primary screen with the location dropped so
        /// the window is centred; no location means the primary screen.
        /// </summary>
        private static (Screen screen, Point? location) GetScreen(Size size, Screen screen = null, Point? location = null)
        {
            if (screen != null)
            {
                return (screen, location);
            }

            if (location != null)
            {
                Rect bounds = new Rect(location.Value, size);
                Screen containgScreen = GetScreenContaining(bounds);
                if (containgScreen != null)
                {
                    return (containgScreen, location);
                }
                else
                {
                    return (Screen.PrimaryScreen, null);
                }
            }
            else
            {
                return (Screen.PrimaryScreen, location);
            }
        }

        private static Rect ClampToScreen(Point? location, Size size, Screen screen = null)
        {
            var (finalScreen, finalLocation) = GetScreen(size, screen, location);
            return GetClampedBounds(finalScreen, finalLocation, size);
        }

        private static void SetBounds(Window wnd, Rect rectangle)
        {
            wnd.Left = rectangle.Left;
            wnd.Top = rectangle.Top;
            wnd.Width = rectangle.Width;
            wnd.Height = rectangle.Height;
        }

        /// <summary>
        /// ActualWidth and ActualHeight are the rendered size, which is 0 before the window has
        /// been laid out.
        /// </summary>
        private static Size GetSize(Window wnd) => new Size(wnd.ActualWidth, wnd.ActualHeight);

        private static Point GetLocation(Window wnd) => new Point(wnd.Left, wnd.Top);

        #endregion Load/Store WindowState

        #region JSON

        /// <summary>
        /// This converts the settings into a JSON object.
        /// </summary>
        public JObject ToJSON()
            => new JObject(
                new JProperty("isMaximized", IsMaximized),
                JProperty("x", Location.X),
                JProperty("y", Location.Y),
                JProperty("width", Size.Width),
                JProperty("height", Size.Height)
            );

        /// <summary>
        /// Each explicit cast throws when its property is missing or cannot be converted, so an
        /// incomplete object is rejected instead of filled with defaults.
        /// </summary>
        public static WindowRect Parse(JObject obj)
        {
            if (obj is null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            bool isMaximized = (bool)obj["isMaximized"];
            double x = (double)obj["x"];
            double y = (double)obj["y"];
            double width = (double)obj["width"];
            double height = (double)obj["height"];

            return new WindowRect(isMaximized, new Point(x, y), new Size(width, height));
        }

        /// <summary>
        /// G17 with the invariant culture writes a round-trippable number with '.' as separator,
        /// and JRaw puts that text into the JSON as is, so Parse reads back the same double.
        /// </summary>
        private static JProperty JProperty(string name, double value) => new JProperty(name, new JRaw(value.ToString("G17", System.Globalization.CultureInfo.InvariantCulture)));

        #endregion JSON
    }
}
