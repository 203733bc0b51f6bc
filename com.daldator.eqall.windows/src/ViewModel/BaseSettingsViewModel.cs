namespace com.daldator.eqall.windows.ViewModel
{
  using System.Text.RegularExpressions;

  using com.daldator.eqall.core.Model;

  /// <summary>
  /// Base of the settings view models. CurrentAccount is the account whose settings the panel
  /// shows and changes.
  /// </summary>
  public class BaseSettingsViewModel : ViewModelBase
  {
    private static readonly Regex NotDigits = new Regex("[^0-9]");

    public Account CurrentAccount { get; set; }

    /// <summary>
    /// True when the shown account is the default account, the one that drives the live media
    /// session.
    /// </summary>
    public bool IsDefault()
    {
      return CurrentAccount != null && CurrentAccount.Equals(App.DefaultAccount);
    }

    /// <summary>
    /// True when the text is made of digits only, the input the numeric boxes accept.
    /// </summary>
    public static bool IsNumber(string text)
    {
      return !string.IsNullOrEmpty(text) && !NotDigits.IsMatch(text);
    }
  }
}
