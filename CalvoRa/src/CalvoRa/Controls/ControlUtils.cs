/*
 * Exposes the current translation's number culture as one shared static property.
 */
using Zennorio.Translation2;
using System.Globalization;

namespace CalvoRa.Controls
{
    public static class ControlUtils
    {
        public static CultureInfo NumberCulture => Translation.Current.NumberCulture;
    }
}
