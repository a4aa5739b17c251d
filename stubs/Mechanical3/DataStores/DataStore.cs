// Stand-in for Mechanical3 (outside library, not served): Mechanical3.DataStores.DataStore.
using System;
using Mechanical3.Core;

namespace Mechanical3.DataStores
{
    public static class DataStore
    {
        /// <summary>
        /// Parses <paramref name="str"/> with <paramref name="converter"/>; throws <see cref="FormatException"/> if it fails.
        /// </summary>
        public static T Parse<T>(this string str, IStringConverter<T> converter)
        {
            if (converter == null)
                throw new ArgumentNullException(nameof(converter)).StoreFileLine();

            if (!converter.TryParse(str, out T result))
                throw new FormatException("Failed to parse string!").Store("str", str).Store("type", typeof(T).FullName);

            return result;
        }
    }
}
