namespace com.daldator.eqall.windows.ViewModel
{
  using com.daldator.eqall.core.Model;

  /// <summary>
  /// A settings section's view model: loaded from an account when its panel is shown and released
  /// when the panel is left.
  /// </summary>
  public interface ISettingsViewModel
  {
    void Initialize(Account account);

    void Uninitialize();

    void SaveData();
  }
}
