using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics.CodeAnalysis;

using Mechanical3.Core;
using Mechanical3.MVVM;

namespace CalvoRa.Controls
{
    /// <summary>
    /// This control is used to edit time-spans.
    /// </summary>
    public partial class TimeSpanEditor : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TimeSpanEditor"/> class.
        /// </summary>
        public TimeSpanEditor()
        {
            // initialize components
            InitializeComponent();
        }

        /// <summary>
        /// This control's view model
        /// </summary>
        public partial class ViewModel : PropertyChangedBase
        {
            /// <summary>
            /// Possible time-span formats to use
            /// </summary>
            static ViewModel()
            {
                // ParseExact tries these formats in order. The first is also the output format of
                // ToString, so output always has two-digit fields, e.g. 1 h 5 min gives "01:05".
                // The hours field is the TimeSpan Hours component (0 to 23), so 25 hours formats
                // as "01:00" and "24:00" does not parse. The colons are escaped because custom
                // TimeSpan formats require it.
                HoursMinutesFormats = new string[]
                {
                    "hh\\:mm",
                    "h\\:mm",
                    "hh\\:m",
                    "h\\:m"
                };
            }

            /// <summary>
            /// Constructor for this class
            /// </summary>
            /// <param name="timeSpanFormat">
            /// The default format for this view model to use when parsing and
            /// outputting time-spans
            /// </param>
            /// <param name="formatErrorMessage">
            /// The error message to display when a time-span cannot be validated
            /// </param>
            [SuppressMessage("Style", "IDE0010:Add missing cases", Justification = "All formats handled above")]
            public ViewModel(Format timeSpanFormat, string formatErrorMessage)
            {
                // check arguments
                if (!Enum.IsDefined(typeof(Format), timeSpanFormat))
                {
                    // IsDefined rejects integers cast to Format that match no member.
                    throw new ArgumentException().Store(nameof(timeSpanFormat), timeSpanFormat);
                }
                if (formatErrorMessage.NullOrWhiteSpace())
                {
                    throw new ArgumentException().Store(nameof(formatErrorMessage), formatErrorMessage);
                }

                // define members
                format = timeSpanFormat;
                // Only HoursAndMinutes is supported. Any other defined Format throws.
                switch (format)
                {
                    case Format.HoursAndMinutes:
                        formatStrings = HoursMinutesFormats;
                        break;
                    default:
                        throw new NotImplementedException().StoreFileLine();
                }
                // This trimmed text becomes the message of the exception thrown by the StringValue
                // setter.
                invalidFormatMessage = formatErrorMessage.Trim();
            }

            /// <summary>
            /// The current string value of this view model
            /// </summary>
            public string StringValue
            {
                get => stringValue;
                set
                {
                    // normalize
                    value = value?.Trim();

                    // check for a change
                    if (!string.Equals(stringValue, value, StringComparison.Ordinal))
                    {
                        // set the string
                        stringValue = value;

                        // raise changes
                        RaisePropertyChanged(nameof(StringValue));
                        // IsValid and Value are derived from the string, so they are raised
                        // together with it.
                        RaisePropertyChanged(nameof(IsValid));
                        RaisePropertyChanged(nameof(Value));

                        // throw if the set string is invalid
                        if (!IsValid)
                        {
                            // The invalid string is stored and the notifications are raised before
                            // the throw, so StringValue and IsValid reflect the rejected input.
                            // Setting the same trimmed text again does nothing and does not throw.
                            throw new ArgumentException(invalidFormatMessage);
                        }
                    }
                }
            }

            /// <summary>
            /// Determines if the stored string can be parsed into a time-span.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    try
                    {
                        // Any exception counts as invalid. This includes a null string, which
                        // ParseExact rejects, and an empty string.
                        _ = Parse(StringValue);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            /// <summary>
            /// The currently selected value in time-span form, parsed from
            /// <see cref="StringValue"/>.
            /// </summary>
            public TimeSpan Value
            {
                get
                {
                    if (IsValid)
                    {
                        return Parse(StringValue);
                    }
                    // A valid string is parsed twice: once in IsValid and once here.
                    throw new InvalidOperationException("The currently entered string is not a valid time-span!")
                        .Store(nameof(StringValue), StringValue);
                }
                // The setter goes through StringValue, so it raises the same notifications.
                set => StringValue = ToString(value);
            }

            /// <summary>
            /// Formats a time-span into a string using the display format.
            /// </summary>
            public string ToString(TimeSpan value)
            {
                // Custom TimeSpan formats drop the sign, so it is prepended by hand, e.g. minus 90
                // minutes gives "-01:30".
                string signString = value >= TimeSpan.Zero ? string.Empty : "-";
                return signString + value.ToString(formatStrings[0], System.Globalization.CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Parses a string into a time-span using the display format.
            /// </summary>
            /// <exception cref="ArgumentNullException">
            /// If <paramref name="str"/> is null
            /// </exception>
            /// <exception cref="FormatException">
            /// If <paramref name="str"/> cannot be parsed into a valid time-span.
            /// </exception>
            public TimeSpan Parse(string str)
            {
                // Only one leading sign is stripped, so "+1:5" gives 01:05, "-1:5" gives -01:05,
                // and "--1:00" fails to parse.
                str = str?.Trim();
                bool plus = true;
                if (!str.NullOrEmpty())
                {
                    if (str[0] == '+' || str[0] == '-')
                    {
                        plus = str[0] == '+';
                        str = str.Substring(1);
                    }
                }
                // With TimeSpanStyles.None the parsed value is never negative. The sign taken off
                // above is applied afterwards.
                var timeSpan = TimeSpan.ParseExact(str, formatStrings, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.TimeSpanStyles.None);
                return plus ? timeSpan : -timeSpan;
            }
        }

        /// <summary>
        /// Intercepts preview text input and scans for invalid characters.
        /// </summary>
        void TextBox_PreviewTextInput
        (
            object sender,
            TextCompositionEventArgs e
        )
        {
            if (!e.Text.NullOrEmpty())
            {
                for (int i = 0; i < e.Text.Length; i++)
                {
                    // One disallowed character rejects the whole input chunk. Only typed text
                    // passes through this filter, and the parse check in the setter still decides
                    // validity.
                    if (!char.IsDigit(e.Text, i) && e.Text[i] != ':' && e.Text[i] != '+' && e.Text[i] != '-')
                    {
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Called when "IsEnabled" changes. Loads the "Text Box" or "Read Only Text Box" style
        /// based on the value.
        /// </summary>
        void TextBox_IsEnabledChanged
        (
            object sender,
            DependencyPropertyChangedEventArgs e
        )
        {
            var textBox = (TextBox)sender;
            // FindResource throws if no implicit TextBox style exists, while the indexer returns
            // null for a missing ReadOnlyTextBoxStyle.
            textBox.Style = textBox.IsEnabled ?
                (Style)Application.Current.FindResource(typeof(TextBox)) :
                (Style)Application.Current.Resources["ReadOnlyTextBoxStyle"];
        }
    }
}
