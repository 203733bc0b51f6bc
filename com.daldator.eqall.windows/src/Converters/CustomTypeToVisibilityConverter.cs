/*
 * WPF value converter that maps a bound value to Visible or Collapsed by testing whether it
 * matches the converter parameter. The parameter can be a single value or a collection: an array,
 * or one of the phone type, MPK type or dialog state list types, and a match against any item
 * makes the result visible. FalseEquivalent then inverts the outcome, and converting back is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Model;

namespace com.daldator.eqall.windows.Converters
{
    /// <summary>
    /// Custom type to visibility converter
    /// </summary>
    /// <seealso cref="System.Windows.Data.IValueConverter" />
    public class CustomTypeToVisibilityConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        /// <summary>
        /// When true, the match result is negated, so matching values collapse and non-matching
        /// ones, including a null value, become Visible.
        /// </summary>
        public bool FalseEquivalent { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool visibility = false;

            if (parameter is Array || parameter is PhoneNumberTypeList ||
                parameter is MpkTypeList || parameter is DialogStateList)
            {
                // The branches below try these casts in order, array first; the final else relies
                // on the parameter being a dialog state list, since the outer check admits only
                // these four kinds.
                PhoneNumberTypeList phoneNumbers = parameter as PhoneNumberTypeList;
                MpkTypeList mpkTypes = parameter as MpkTypeList;
                DialogStateList states = parameter as DialogStateList;
                Array typeList = parameter as Array;
                if (typeList != null)
                {
                    foreach (var type in typeList)
                    {
                        // Items are compared with Equals, so a boxed enum matches only an item of
                        // the same type and value; a null value never matches.
                        if (value != null && value.Equals(type))
                        {
                            visibility = true;
                            break;
                        }
                    }
                }
                else if (phoneNumbers != null)
                {
                    foreach (PhoneType type in phoneNumbers)
                    {
                        // Unlike the array branch, the value is cast to the item's enum type and
                        // compared with ==, not with Equals.
                        if (value != null && type == (PhoneType) value)
                        {
                            visibility = true;
                            break;
                        }
                    }
                }
                else if (mpkTypes != null)
                {
                    foreach (MpkType type in mpkTypes)
                    {
                        if (value != null && type == (MpkType) value)
                        {
                            visibility = true;
                            break;
                        }
                    }
                }
                else
                {
                    foreach (DialogState state in states)
                    {
                        if (value != null && state == (DialogState) value)
                        {
                            visibility = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Plain Equals is used, so the parameter must be of the same type as the value; a
                // string parameter never equals a boxed enum, and a null value stays false.
                if (value != null)
                    visibility = value.Equals(parameter);
            }
            if (FalseEquivalent)
            {
                visibility = !visibility;
            }


            return visibility ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // Convert-only: a binding that pushes a value back through this converter gets an
            // exception.
            throw new NotImplementedException();
        }

        #endregion
    }
}
