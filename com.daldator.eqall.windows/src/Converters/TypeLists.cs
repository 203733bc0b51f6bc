using System.Collections.Generic;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.windows.Converters
{
    /// <summary>
    /// Lists of values written in XAML as the parameter of CustomTypeToVisibilityConverter.
    /// </summary>
    public class PhoneNumberTypeList : List<PhoneType>
    {
    }

    public class MpkTypeList : List<MpkType>
    {
    }

    public class DialogStateList : List<DialogState>
    {
    }
}
