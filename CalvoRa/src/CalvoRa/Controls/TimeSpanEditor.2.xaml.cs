/*
 * A WPF user control for entering a signed hours-and-minutes span, with a nested view model
 * holding the text. The text box drops typed input containing anything but digits, colons, plus or
 * minus, and swaps styles as it is enabled or disabled. Setting the view model's text trims it,
 * raises change notifications for the text, validity and parsed value, then throws the configured
 * message if the text does not parse. Parsing strips an optional leading sign, matches the rest
 * against the format strings in order, and negates on minus.
 */
using Mechanical3.Core;
using Mechanical3.MVVM;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using FORMAT = System.Globalization.CultureInfo;

namespace CalvoRa.Controls {
  /// <summary>
  /// A TimeSpanEditor is a UI control which presents the user with a textbox
  /// for entering a signed time span.
  /// </summary>
  public partial class TimeSpanEditor : UserControl {

    #region TimeSpanEditor member methods

    public TimeSpanEditor() {
      InitializeComponent();
    }

    #endregion

    #region TextBox event handlers

    /// <summary>
    /// If any character of the composed text is outside digits, colon, plus and minus, the whole
    /// input is rejected by marking it handled, so it never reaches the text box.
    /// </summary>
    private void TextBox_PreviewTextInput(
      object sender,
      TextCompositionEventArgs e
    ) {
      if (!e.Text.NullOrEmpty()) {
        for (int i = 0; i < e.Text.Length; i++) {
          if (
            !char.IsDigit(e.Text, i)
            && e.Text[i] != ':'
            && e.Text[i] != '+'
            && e.Text[i] != '-'
          ) {
            e.Handled = true;
          }
        }
      }
    }

    private void TextBox_IsEnabledChanged(
      object sender,
      DependencyPropertyChangedEventArgs e
    ) {
      var s = (TextBox)sender;
      // The enabled state picks the application's default TextBox style; the disabled state picks
      // the ReadOnlyTextBoxStyle resource.
      s.Style = s.IsEnabled
        ? (Style)Application.Current.FindResource(typeof(TextBox))
        : (Style)Application.Current.Resources["ReadOnlyTextBoxStyle"];
    }

    #endregion

    #region ViewModel member class
    public class ViewModel : PropertyChangedBase {
      #region static readonly content

      // These strings are in order of priority, i.e.:
      // HH:MM
      // H:MM
      // HH:M
      // H:M
      private static readonly string[] HoursMinutesFormats
        = new[] { @"hh\:mm", @"h\:mm", @"hh\:m", @"h\:m" };

      #endregion

      #region immutable state

      /// <summary>
      /// Gets the format.
      /// </summary>
      private readonly Format format;

      /// <summary>
      /// Gets the formatStrings.
      /// </summary>
      private readonly string[] formatStrings;

      /// <summary>
      /// Gets the invalidFormatMessage.
      /// </summary>
      private readonly string invalidFormatMessage;

      #endregion

      #region mutable state

      /// <summary>
      /// Gets the stringValue.
      /// </summary>
      private string stringValue;

      #endregion

      #region ViewModel poperties

      public string StringValue {
        get {
          return stringValue;
        }
        set {
          // Trimming before the ordinal comparison means " 1:05 " and "1:05" count as the same
          // value, so re-setting it raises nothing and never throws.
          value = value?.Trim();
          if (!string.Equals(stringValue, value, StringComparison.Ordinal)) {
            stringValue = value;
            RaisePropertyChanged(nameof(StringValue));
            RaisePropertyChanged(nameof(IsValid));
            RaisePropertyChanged(nameof(Value));
            // Invalid text is stored and announced before the throw, so the view model keeps the
            // bad text and IsValid reports false.
            if (!IsValid) { throw new ArgumentException(invalidFormatMessage); }
          }
        }
      }

      public bool IsValid {
        get {
          try {
            // Any exception from Parse, including on null or a bare sign, counts as invalid.
            _ = Parse(StringValue);
            return true;
          } catch {
            return false;
          }
        }
      }

      public TimeSpan Value {
        get {
          if (IsValid) {
            // Parsing runs twice here, once inside IsValid and once for the result.
            return Parse(StringValue);
          }
          throw new InvalidOperationException(
            @"The currently entered string is not a valid time-span!"
          ).Store(nameof(StringValue), StringValue);
        }
        set {
          StringValue = ToString(value);
        }
      }
      #endregion

      #region ViewModel member methods

      public ViewModel(Format timeSpanFormat, string formatErrorMessage) {
        if (!Enum.IsDefined(typeof(Format), timeSpanFormat)) {
          throw new ArgumentException().Store(nameof(timeSpanFormat), timeSpanFormat);
        }

        if (formatErrorMessage.NullOrWhiteSpace()) {
          throw new ArgumentException().Store(nameof(formatErrorMessage), formatErrorMessage);
        }

        this.format = timeSpanFormat;

        // Only HoursMinutes has format strings; any other defined value throws.
        switch (this.format) {
          case Format.HoursMinutes: {
            this.formatStrings = HoursMinutesFormats;
          }
          break;

          default: {
            throw new NotImplementedException().StoreFileLine();
          }
        }

        this.invalidFormatMessage = formatErrorMessage.Trim();
      }

      public string ToString(TimeSpan value) {
        // Custom TimeSpan formats print no sign, so negatives get an explicit minus: minus 65
        // minutes becomes "-01:05".
        var prefix = value >= TimeSpan.Zero ? string.Empty : "-";
        return prefix + value.ToString(this.formatStrings[0], FORMAT.InvariantCulture);
      }

      public TimeSpan Parse(string str) {
        str = str?.Trim();
        var isGain = true;
        if (!str.NullOrEmpty()) {
          // Only one leading sign is removed; "+-1:05" leaves "-1:05", which fails to parse.
          if (str[0] == '+' || str[0] == '-') {
            isGain = str[0] == '+';
            str = str.Substring(1);
          }
        }

        // The formats are tried in order, so "1:5" fails the two-digit patterns and matches "h\:m"
        // as 1 hour 5 minutes.
        var offset = TimeSpan.ParseExact(
          str,
          this.formatStrings,
          FORMAT.InvariantCulture,
          TimeSpanStyles.None
        );

        return isGain ? offset : -offset;
      }

      #endregion
    }
    #endregion

    public enum Format {
      HoursMinutes
    }
  }
}
