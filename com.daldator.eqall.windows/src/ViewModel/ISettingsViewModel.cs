namespace com.daldator.eqall.windows.ViewModel
{
  using com.daldator.eqall.core.Model;

  /// <summary>
  /// A settings section's view model: loaded from an account when its panel is shown.
  /// </summary>
  public interface ISettingsViewModel
  {
    void Initialize(Account account);
  }
}
