/*
 * Maps a bound value to the Then of the first case in Cases whose When matches it, so XAML can
 * list value-to-result pairs inline. Matching compares the value's text with each case's When
 * text, ignoring letter case, so enum values can match names written in XAML. A null value or a
 * value that matches no case gives null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace com.daldator.eqall.windows.Converters
{
    /// <summary>
    /// ContentProperty lets case elements be written directly inside the converter element in XAML,
    /// and they are added to Cases.
    /// </summary>
    [ContentProperty("Cases")]

    public class SwitchConverter : IValueConverter
    {
        private List<SwitchConverterCase> _cases;
        /// <summary>
        /// Cases can be replaced from XAML; Convert checks for a null list before reading it.
        /// </summary>
        public List<SwitchConverterCase> Cases { get { return _cases; } set { _cases = value; } }
        public SwitchConverter()
        {
            _cases = new List<SwitchConverterCase>();
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object result = null;

            // A null source value matches no case.
            if (value == null)
            {
                return result;
            }

            if ((_cases != null) && (_cases.Count > 0))
            {
                for (int i = 0; (i < _cases.Count); i++)
                {
                    SwitchConverterCase switchCase = _cases[i];

                    // The first test compares object references between the value and the case
                    // object itself. The second uppercases both ToString results, so an enum value
                    // Busy matches a When of "busy".
                    if ((value == switchCase) || (value.ToString().ToUpper() == switchCase.When.ToString().ToUpper()))
                    {
                        result = switchCase.Then;
                        // Cases are tried in list order and the first match wins, so an earlier
                        // case shadows any later duplicate.
                        break;
                    }
                }
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }


}
