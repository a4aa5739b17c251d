// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.CoreExtensions, only the members CalvoRa calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Mechanical3.Core
{
    /// <summary>
    /// Null and emptiness tests, and helpers that attach values to exceptions (in <see cref="Exception.Data"/>).
    /// </summary>
    public static class CoreExtensions
    {
        public static bool NullReference<T>(this T obj)
        {
            return obj == null;
        }

        public static bool NotNullReference<T>(this T obj)
        {
            return obj != null;
        }

        public static bool NullOrEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        public static bool NullOrEmpty<T>(this T[] array)
        {
            return array == null || array.Length == 0;
        }

        public static bool NullOrEmpty<T>(this ArraySegment<T> segment)
        {
            return segment.Array == null || segment.Count == 0;
        }

        public static bool NullOrWhiteSpace(this string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }

        /// <summary>
        /// The first element matching <paramref name="predicate"/>, or null if there is none.
        /// </summary>
        public static T? FirstOrNullable<T>(this IEnumerable<T> sequence, Func<T, bool> predicate)
            where T : struct
        {
            if (sequence == null)
                throw new ArgumentNullException(nameof(sequence));
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));

            foreach (var item in sequence)
            {
                if (predicate(item))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Stores a value in <see cref="Exception.Data"/> under <paramref name="key"/> (a numbered key
        /// if it is taken already) and returns the same exception.
        /// </summary>
        public static TException Store<TException>(this TException exception, string key, object? value)
            where TException : Exception
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            AddData(exception, key, ToStorable(value));
            return exception;
        }

        /// <summary>
        /// Stores a value that is evaluated only when it is read (formatted), and returns the same exception.
        /// </summary>
        public static TException Store<TException>(this TException exception, string key, Func<object> getValue)
            where TException : Exception
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));
            if (getValue == null)
                throw new ArgumentNullException(nameof(getValue));

            AddData(exception, key, new LazyValue(getValue));
            return exception;
        }

        /// <summary>
        /// Stores the source position of the caller, and returns the same exception.
        /// </summary>
        public static TException Store<TException>(this TException exception, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "")
            where TException : Exception
        {
            return StoreFileLine(exception, filePath, memberName, lineNumber);
        }

        /// <summary>
        /// Stores the source position of the caller (file, member and line), and returns the same exception.
        /// </summary>
        public static TException StoreFileLine<TException>(this TException exception, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
            where TException : Exception
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            AddData(exception, "FileLine", SafeString.InvariantFormat("{0}:{1} ({2})", filePath, lineNumber, memberName));
            return exception;
        }

        /// <summary>
        /// Searches the exception, its inner exceptions and the inner exceptions of aggregates
        /// (depth first) for the first exception of type <typeparamref name="T"/>; null if there is none.
        /// </summary>
        public static T FindFirstException<T>(this Exception exception)
            where T : Exception
        {
            if (exception == null)
                return null;

            if (exception is T found)
                return found;

            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    var result = FindFirstException<T>(inner);
                    if (result != null)
                        return result;
                }
                return null;
            }

            return FindFirstException<T>(exception.InnerException);
        }

        private static void AddData(Exception exception, string key, object value)
        {
            if (string.IsNullOrEmpty(key))
                key = "Value";

            string uniqueKey = key;
            for (int i = 2; exception.Data.Contains(uniqueKey); i++)
                uniqueKey = key + i.ToString(CultureInfo.InvariantCulture);

            exception.Data[uniqueKey] = value;
        }

        // On .NET Framework Exception.Data only accepts serializable values: other values are kept as their text.
        private static object ToStorable(object value)
        {
            if (value == null || value.GetType().IsSerializable)
                return value;

            return SafeString.InvariantFormat("{0}", value);
        }

        /// <summary>
        /// A stored value that is produced on first use.
        /// </summary>
        [Serializable]
        private sealed class LazyValue
        {
            [NonSerialized]
            private Func<object> getValue;
            private string text;

            internal LazyValue(Func<object> getValue)
            {
                this.getValue = getValue;
            }

            public override string ToString()
            {
                if (text == null)
                {
                    try
                    {
                        text = SafeString.InvariantFormat("{0}", getValue?.Invoke());
                    }
                    catch (Exception ex)
                    {
                        text = "(failed to get value: " + ex.GetType().Name + ": " + ex.Message + ")";
                    }
                    getValue = null;
                }
                return text;
            }
        }
    }
}
