/*
 * Converter that shows an element when a DialogState value appears in an array parameter, with
 * optional inversion, and collapses it otherwise.
 */
using System;
using System.Windows;
using System.Windows.Data;
using com.daldator.eqall.core.Enums;
using System.Globalization;

namespace com.daldator.eqall.windows.Converters
{
    public class DialogStateToVisibilityConverter : IValueConverter
    {
        public bool FalseEquivalent { get; set; }

        #region Implementation of IValueConverter
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Array states = parameter as Array;
            // Any value that is not a DialogState, including null, returns Collapsed without
            // applying FalseEquivalent.
            if (value is DialogState)
            {
                DialogState state = (DialogState) value;
                bool visibility = false;
                // A missing, non-array or empty parameter leaves visibility false, which
                // FalseEquivalent can still turn into Visible.
                if (states != null && states.Length >0)
                {
                    // Each array item is cast to DialogState, so the array is expected to hold
                    // only DialogState values.
                    foreach (DialogState s in states)
                    {
                        if ( s == state)
                        {
                            visibility = true;
                            break;
                        }
                    }
                }
                if (FalseEquivalent)
                {
                    visibility = !visibility;
                }
                return visibility ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
