namespace com.daldator.eqall.windows.ViewModel
{
  using Microsoft.Win32;

  using com.daldator.eqall.core.Model;
  using com.daldator.eqall.core.Model.Configuration;
  using com.daldator.eqall.windows.Services;

  /// <summary>
  /// General settings: start on system boot and loading of the Outlook contacts.
  /// </summary>
  public class GeneralSettingsViewModel : BaseSettingsViewModel, ISettingsViewModel
  {
    private bool _loadOutlookContacts;
    private bool _startOnBoot;

    public bool ShowAdvancedOptions { get; set; }

    public bool LoadOutlookContacts
    {
      get { return _loadOutlookContacts; }
      set
      {
        _loadOutlookContacts = value;
        this.OnPropertyChanged("LoadOutlookContacts");
      }
    }

    /// <summary>
    /// Whether the current user's Run key holds the eQall value, so the toggle shows the stored
    /// state.
    /// </summary>
    public bool StartOnBoot
    {
      get { return _startOnBoot; }
      set
      {
        _startOnBoot = value;
        this.OnPropertyChanged("StartOnBoot");
      }
    }

    public void Initialize(Account account)
    {
      CurrentAccount = account;
      // The same default as the contacts loading at start-up.
      LoadOutlookContacts = ServiceManager.Instance.ConfigurationService.Get(ConfSection.Main, ConfEntry.LoadOutlookContacts, true);
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
      {
        StartOnBoot = key?.GetValue("eQall") != null;
      }
    }
  }
}
