// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.SafeString.
using System;
using System.Globalization;

namespace Mechanical3.Core
{
    /// <summary>
    /// String formatting that does not throw.
    /// </summary>
    public static class SafeString
    {
        /// <summary>
        /// Formats with the invariant culture. Null arguments print as "null"; a bad format string
        /// gives the format followed by the arguments instead of an exception.
        /// </summary>
        public static string InvariantFormat(string format, params object[] args)
        {
            if (format == null)
                return string.Empty;

            var printable = new object[args?.Length ?? 0];
            for (int i = 0; i < printable.Length; i++)
                printable[i] = args[i] ?? "null";

            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, printable);
            }
            catch (FormatException)
            {
                var parts = new string[printable.Length];
                for (int i = 0; i < printable.Length; i++)
                    parts[i] = Convert.ToString(printable[i], CultureInfo.InvariantCulture);
                return format + " [" + string.Join(", ", parts) + "]";
            }
        }
    }
}
