namespace com.daldator.eqall.windows.ViewModel
{
  /// <summary>
  /// Settings of the accounts list (the Accounts section).
  /// </summary>
  public class AccountsPreferencesViewModel
  {
  }
}
