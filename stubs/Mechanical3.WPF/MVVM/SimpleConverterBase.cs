// Stand-in for Mechanical3 (outside library, not served): Mechanical3.MVVM.SimpleConverterBase<TFrom, TTo>.
using System;
using System.Globalization;
using System.Windows.Data;

namespace Mechanical3.MVVM
{
    /// <summary>
    /// A typed <see cref="IValueConverter"/>: derived classes convert one value each way and ignore
    /// the converter parameter and culture.
    /// </summary>
    public abstract class SimpleConverterBase<TFrom, TTo> : IValueConverter
    {
        public abstract TTo Convert(TFrom value);

        public abstract TFrom ConvertBack(TTo value);

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(Cast<TFrom>(value));
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertBack(Cast<TTo>(value));
        }

        private static T Cast<T>(object value)
        {
            if (value == null)
            {
                if (default(T) != null)
                    throw new ArgumentNullException(nameof(value), "Value of type " + typeof(T).FullName + " expected!");
                return default(T);
            }
            if (value is T typed)
                return typed;

            throw new ArgumentException("Value of type " + typeof(T).FullName + " expected, not " + value.GetType().FullName + "!", nameof(value));
        }
    }
}
