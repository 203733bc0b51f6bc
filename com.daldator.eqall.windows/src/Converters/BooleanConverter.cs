/*
 * Value converters for WPF data binding that turn call, message, registration and plain values
 * into booleans, display strings, brushes or Visibility values. Each converter keeps no state
 * beyond the settable properties it exposes, which XAML sets when the converter is declared, and
 * Convert reads them on every call. The Visibility converters share one shape: check the runtime
 * type of the value, check that the target is Visibility, compute a flag, optionally invert it,
 * then pick a Visibility. Any other input falls through to a fixed fallback. Apart from
 * CustomTypeConverter, every ConvertBack here returns null or throws, so only that converter
 * writes a value back to its source.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Markup;
using System.IO.IsolatedStorage;
using System.Globalization;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.video;

namespace com.daldator.eqall.windows.Converters
{
    /// <summary>
    /// Converts a custom Type to a boolean value
    /// </summary>
    public class CustomTypeConverter : IValueConverter
    {
        /// <summary>
        /// Specifies a value to consider to be the equivelant value of the FALSE boolean value
        /// </summary>
        public bool FalseEquivalent { get; set; }

        /// <summary>
        /// Returns true when value equals parameter, or equals any element when parameter is an
        /// array, and then inverts the result if FalseEquivalent is set. Example: value Red with
        /// parameter {Red, Blue} yields true, or false with FalseEquivalent on.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool result = false;

            // paramValue is null when parameter is not an array; the is-check below keeps that
            // null from being enumerated.
            Array paramValue = parameter as System.Array;

            if (parameter is System.Array)
            {
                foreach (var targetValue in paramValue)
                {
                    // Comparison uses the value's own Equals, so for enums, numbers and strings an
                    // element of a different type never matches, even if it has the same name or
                    // number. value must not be null, because Equals is called on it.
                    if (value.Equals(targetValue))
                    {
                        result = true;
                        // The first match settles the result, so later elements are not checked.
                        break;
                    }
                }
            }
            else
            {
                // Without an array, the single parameter is compared the same way.
                result = value.Equals(parameter);
            }
            
            // FalseEquivalent flips the outcome, so a match reports false and a miss reports true.
            if (FalseEquivalent)
                result = !result;

            return result;
        }

        /// <summary>
        /// Writes parameter back only when the target value equals true; any other value returns
        /// Binding.DoNothing, so the source keeps what it had. FalseEquivalent is not applied here,
        /// and an array parameter is returned as the whole array.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!value.Equals(true))
                return Binding.DoNothing;

            return parameter;
        }
    }




    /// <summary>
    /// Formats a timestamp relative to the local clock, using a shorter form the more recent the
    /// time is.
    /// </summary>
    public class MessageDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is DateTime)
            {
                // DateTime.MinValue is shown as an empty string instead of a date.
                if (((DateTime)value) == DateTime.MinValue)
                    return string.Empty;

                var format = "dd.MM.yyyy";                
                // TimeSpan.Days truncates toward zero, so anything under 24 hours old counts as
                // day 0 and shows the time. Example: 30 hours ago gives Days 1 and the weekday
                // name; 9 days ago gives the full date. A future time also gives Days below 8, so
                // it shows a time or weekday.
                var dateOff = DateTime.Now - ((DateTime)value);
                
                if (dateOff.Days == 0)
                    format = "h:mm tt";
                else if(dateOff.Days < 8) 
                    format = "dddd";

                // ToString without a provider uses the current thread culture, not the culture
                // argument, for weekday names and the AM/PM designator.
                return ((DateTime)value).ToString(format);
            }

            // Any non-DateTime value, including null, gives an empty string.
            return "";
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Maps a QualityIndicator to a label when the binding target is a string, and to a brush for
    /// any other target.
    /// </summary>
    public class CallQualityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The target property type decides the output, so the same converter can feed both a
            // text property and a brush property.
            if (targetType == typeof(string))
            {
                switch ((QualityIndicator)value)
                {
                    case QualityIndicator.VeryBad:
                        return "Very Bad";
                        

                    case QualityIndicator.Bad:
                        return "Bad";

                    case QualityIndicator.Poor:
                        return "Poor";

                    case QualityIndicator.Average:
                        // Average is shown with the label Satisfactory rather than its enum name.
                        return "Satisfactory";

                    case QualityIndicator.Excellent:
                        return "Excellent";

                    // Any value not listed above reads N/A.
                    default: return "N/A";
                }
            }

            // VeryBad, Bad and Poor share dark red, Average is grey, Excellent is green and
            // anything else is light grey. A new brush is created on each call.
            switch ((QualityIndicator)value)
            {
                case QualityIndicator.VeryBad:
                case QualityIndicator.Bad:
                case QualityIndicator.Poor:
                    return new SolidColorBrush(Colors.DarkRed);


                case QualityIndicator.Average:
                    return new SolidColorBrush(Colors.Gray);


                case QualityIndicator.Excellent:
                    return new SolidColorBrush(Colors.Green);

                default: return new SolidColorBrush(Colors.LightGray);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    /// <summary>
    /// Maps call states to short status text; only the states listed below produce text.
    /// </summary>
    public class CallStateToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value gives an empty string instead of reaching the cast.
        if (value != null)
        {
            switch ((CallState)value)
            {
                case CallState.OutgoingProgress: return "Connecting";
                case CallState.OutgoingInit: return "Calling";
                case CallState.OutgoingRinging: return "Ringing...";
                // PausedByRemote and Pausing both display Hold.
                case CallState.PausedByRemote: case CallState.Pausing:return "Hold";
                case CallState.End: return "Terminated";
                // Every other state shows an empty string.
                default: return string.Empty;
            }
        }

        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

    /// <summary>
    /// Converts an integer value to a Visibility value
    /// </summary>
    public class IntToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// By default a non-zero value collapses and the result is not inverted.
        /// </summary>
        public IntToVisibilityConverter()
        {
            FalseEquivalent = Visibility.Collapsed;
            OppositeBooleanValue = false;
        }

        /// <summary>
        /// Specifies a Visibility value to consider to be the equivelant value of the FALSE boolean value
        /// </summary>
        public Visibility FalseEquivalent { get; set; }

        /// <summary>
        /// Specifies if the boolean value should be opposite to the real one
        /// </summary>
        public bool OppositeBooleanValue { get; set; }

        /// <summary>
        /// The flag is true when the number is zero, so by default 0 shows the element and any
        /// other value gets FalseEquivalent. Example: 0 gives Visible and 3 gives Collapsed; with
        /// OppositeBooleanValue set, 0 gives Collapsed and 3 gives Visible.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            if (value is int || value is uint)
            {
                if (targetType == typeof(Visibility))
                {
                    // int and uint are unboxed separately because a boxed number unboxes only to
                    // its exact type. Other integer types such as long or short fall through to
                    // the fallback.
                    bool isTrue = value is int ? ((int)value) == 0 : ((uint)value) == 0;

                    if (OppositeBooleanValue)
                        isTrue = !isTrue;

                    return isTrue ? Visibility.Visible : FalseEquivalent;
                }
            }

            // A wrong input type or a non-Visibility target gives Collapsed, ignoring
            // FalseEquivalent and OppositeBooleanValue.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts a boolean value to a Visibility value
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public BoolToVisibilityConverter()
        {
            FalseEquivalent = Visibility.Collapsed;
            OppositeBooleanValue = false;
        }

        /// <summary>
        /// Specifies a Visibility value to consider to be the equivelant value of the FALSE boolean value
        /// </summary>
        public Visibility FalseEquivalent { get; set; }

        /// <summary>
        /// Specifies if the boolean value should be opposite to the real one
        /// </summary>
        public bool OppositeBooleanValue { get; set; }

        /// <summary>
        /// true shows the element and false gives FalseEquivalent, which can be set to Hidden to
        /// keep the element's layout space instead of collapsing it.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            if (value is bool)
            {
                if (targetType == typeof(Visibility))
                {
                    bool isTrue = ((bool)value);

                    if (OppositeBooleanValue)
                        isTrue = !isTrue;

                    return isTrue ? Visibility.Visible : FalseEquivalent;
                }
            }

            // A null or non-bool value, or a non-Visibility target, gives Collapsed whatever the
            // settings are.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts a string length to Visibility
    /// </summary>
    public class StringLengthToVisibilityConverter : MarkupExtension, IValueConverter
    {
        public StringLengthToVisibilityConverter()
        {
            FalseEquivalent = Visibility.Collapsed;
            OppositeBooleanValue = false;
        }

        /// <summary>
        /// Specifies a Visibility value to consider to be the equivelant value of the FALSE boolean value
        /// </summary>
        public Visibility FalseEquivalent { get; set; }

        /// <summary>
        /// Specifies if the boolean value should be opposite to the real one
        /// </summary>
        public bool OppositeBooleanValue { get; set; }

        /// <summary>
        /// An empty string sets the flag, so by default empty text shows the element and non-empty
        /// text gets FalseEquivalent. OppositeBooleanValue reverses this so the element shows only
        /// when text is present.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            // A null value fails the is-string test and falls through to Collapsed, so null is not
            // treated like an empty string here even though IsNullOrEmpty would accept it.
            if (value is string)
            {
                if (targetType == typeof(Visibility))
                {
                    bool isTrue = string.IsNullOrEmpty((string)value);

                    if (OppositeBooleanValue)
                        isTrue = !isTrue;

                    return isTrue ? Visibility.Visible : FalseEquivalent;
                }
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
            return null;
        }

        #region Overrides of MarkupExtension

        /// <summary>
        /// Returning this lets XAML use the converter inline as a markup extension, without
        /// declaring it as a resource first.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        #endregion
    }

    /// <summary>
    /// Shows an element for Outgoing messages by default; OppositeBooleanValue shows it for every
    /// other direction instead.
    /// </summary>
    public class DirectionToVisibilityConverter : IValueConverter
{
    public DirectionToVisibilityConverter()
    {
        FalseEquivalent = Visibility.Collapsed;
        OppositeBooleanValue = false;
    }

    /// <summary>
    /// Specifies a Visibility value to consider to be the equivelant value of the FALSE boolean value
    /// </summary>
    public Visibility FalseEquivalent { get; set; }

    /// <summary>
    /// Specifies if the boolean value should be opposite to the real one
    /// </summary>
    public bool OppositeBooleanValue { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo language)
    {
        if (value is MessageDirection)
        {
            if (targetType == typeof(Visibility))
            {
                bool isTrue = ((MessageDirection)value) == MessageDirection.Outgoing;

                if (OppositeBooleanValue)
                    isTrue = !isTrue;

                return isTrue ? Visibility.Visible : FalseEquivalent;
            }
        }

        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
    {
        return null;
    }
}

    /// <summary>
    /// Shows the element only while the message state equals TrueEquivalent, which is Idle unless
    /// set in XAML. There is no inversion and no configurable false value.
    /// </summary>
    public class MessageStatusToVisibilityConverter : IValueConverter
    {
        public MessageStatusToVisibilityConverter()
        {
            TrueEquivalent = ChatMessageState.Idle;
        }

        /// <summary>
        /// Specifies a ChatMessageState value to consider to be the equivelant value of visible the boolean value
        /// </summary>
        public ChatMessageState TrueEquivalent { get; set; }

       
        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            if (value is ChatMessageState)
            {
                if (targetType == typeof(Visibility))
                {
                    return 
                        ((ChatMessageState)value) == TrueEquivalent ? 
                        Visibility.Visible : 
                        Visibility.Collapsed;
                }
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
            return null;
        }
    }

    /// <summary>
    /// Visible when the content type equals TrueEquivalent or TrueEquivalent2. Both default to
    /// Text, so only Text matches until one of them is set to another type.
    /// </summary>
    public class MessageContentTypeToVisibilityConverter : IValueConverter
    {
        public MessageContentTypeToVisibilityConverter()
        {
            TrueEquivalent = MessageContentType.Text;
            TrueEquivalent2 = MessageContentType.Text;
            OppositeValue = false;
        }

        /// <summary>
        /// Specifies a MessageContentType value to consider to be the equivelant value of the TRUE boolean value
        /// </summary>
        public MessageContentType TrueEquivalent { get; set; }
        /// <summary>
        /// Second accepted type, so one converter can cover two content types; leaving it equal to
        /// TrueEquivalent adds nothing.
        /// </summary>
        public MessageContentType TrueEquivalent2 { get; set; }

        /// <summary>
        /// Swaps Visible and Collapsed for both matching and non-matching types.
        /// </summary>
        public bool OppositeValue { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            if (value is MessageContentType)
            {
                if (targetType == typeof(Visibility))
                {
                    if (((MessageContentType)value) == TrueEquivalent || ((MessageContentType)value) == TrueEquivalent2)
                    {
                        return OppositeValue ? Visibility.Collapsed : Visibility.Visible;
                    }

                    return OppositeValue ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // A wrong input type or target gives Collapsed even when OppositeValue is set.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
            return null;
        }
    }

    public class CallStatusDurationVisibilityConverter : IValueConverter
{
    public CallStatusDurationVisibilityConverter()
    {
        // FalseEquivalent defaults to Visible here because the false branch covers every state
        // except Failed.
        FalseEquivalent = Visibility.Visible;
        OppositeBooleanValue = false;
    }

    /// <summary>
    /// Specifies a Visibility value to consider to be the equivelant value of the FALSE boolean value
    /// </summary>
    public Visibility FalseEquivalent { get; set; }

    /// <summary>
    /// Specifies if the boolean value should be opposite to the real one
    /// </summary>
    public bool OppositeBooleanValue { get; set; }

    /// <summary>
    /// A true flag means Collapsed here, not Visible. Example: Failed gives Collapsed and any other
    /// state gives FalseEquivalent; with OppositeBooleanValue set, Failed gives FalseEquivalent and
    /// every other state gives Collapsed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo language)
    {
        if (value is CDRState)
        {
            if (targetType == typeof(Visibility))
            {
                bool isTrue = ((CDRState)value) == CDRState.Failed;

                if (OppositeBooleanValue == true)
                    isTrue = !isTrue;

                return isTrue ? Visibility.Collapsed : FalseEquivalent;
            }
        }

        // A non-CDRState input or a non-Visibility target gives Visible, unlike the Collapsed
        // fallback used elsewhere in this file.
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
    {
        return null;
    }
}

    public class RegistrationStateToVisibilityConverter : IValueConverter
    {
        public RegistrationStateToVisibilityConverter()
        {
            TrueEquivalent = RegistrationState.Failed;
            // Off by default, so only an exact match with TrueEquivalent is visible.
            FailStateForNoneCleared = false;
        }

        /// <summary>
        /// Specifies a RegistrationState value to consider to be the equivelant value of visible the boolean value
        /// </summary>
        public RegistrationState TrueEquivalent { get; set; }

        /// <summary>
        /// When set, every state other than Ok and RefreshingRequested counts as visible, whatever
        /// TrueEquivalent is.
        /// </summary>
        public bool FailStateForNoneCleared { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            if (value is RegistrationState)
            {
                if (targetType == typeof(Visibility))
                {
                    bool isTrue = (RegistrationState)value == TrueEquivalent;

                    // Example: with the flag set, None and Cleared show the element, while Ok
                    // stays hidden unless TrueEquivalent is Ok. Without the flag, only Failed
                    // shows by default.
                    if (FailStateForNoneCleared && ((RegistrationState)value != RegistrationState.Ok && (RegistrationState)value != RegistrationState.RefreshingRequested))
                    {
                        isTrue = true;
                    }

                    return isTrue ?
                        Visibility.Visible :
                        Visibility.Collapsed;
                }
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
            return null;
        }
    }


}
