namespace com.daldator.eqall.windows.ViewModel
{
  /// <summary>
  /// Settings of one account (the Account section).
  /// </summary>
  public class AccountSettingsViewModel
  {
  }
}
