// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Core.NamedArgumentException.
using System;

namespace Mechanical3.Core
{
    /// <summary>
    /// An <see cref="ArgumentException"/> naming the invalid argument, with its value kept in <see cref="Exception.Data"/>.
    /// </summary>
    public class NamedArgumentException : ArgumentException
    {
        public NamedArgumentException(string parameterName)
            : base("Invalid argument!", parameterName)
        {
        }

        /// <summary>
        /// An exception for the argument <paramref name="name"/>, without its value.
        /// </summary>
        public static NamedArgumentException From(string name)
        {
            return new NamedArgumentException(name);
        }

        /// <summary>
        /// An exception for the argument <paramref name="name"/>, storing its value.
        /// </summary>
        public static NamedArgumentException From(string name, object value)
        {
            return CoreExtensions.Store(new NamedArgumentException(name), name, value);
        }

        /// <summary>
        /// Same as <see cref="From(string, object)"/>.
        /// </summary>
        public static NamedArgumentException Store(string name, object value)
        {
            return From(name, value);
        }
    }
}
