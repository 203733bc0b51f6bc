namespace com.daldator.eqall.windows.ViewModel
{
  using com.daldator.eqall.windows.Enums;
  using com.daldator.eqall.windows.Interfaces;
  using com.daldator.eqall.windows.Services;

  /// <summary>
  /// View model for the settings shell. It tracks which section is open and sets the header title
  /// and back-button tooltip for that section.
  /// </summary>
  public class SettingsViewModel : ViewModelBase, ISubscribeEvents
  {
    private SettingsType _activeSettings;
    private string _settingsName;

    private AccountsPreferencesViewModel _accountsPreferences;
    private string _goBackTooltip;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsViewModel"/> class.
    /// </summary>
    public SettingsViewModel()
    {
      // Assigning through the property rather than the field sets SettingsName and raises change
      // notification for the initial section.
      ActiveSettings = SettingsType.Main;
    }

    /// <summary>
    /// These flags are plain auto-properties without notification, so the UI is not told when they
    /// change.
    /// </summary>
    public bool SipSettingsChanged { get; set; }
    public bool NetworkSettingsChanged { get; set; }
    public bool CodecSettingsChanged { get; set; }
    public bool CallSettingsChanged { get; set; }
    public bool MediaSettingsChanged { get; set; }


    public string GoBackTooltip
    {
      get { return _goBackTooltip; }
      set
      {
        _goBackTooltip = value;
        this.OnPropertyChanged("GoBackTooltip");
      }
    }
    /// <summary>
    /// Gets or sets the active settings.
    /// </summary>
    /// <value>
    /// The active settings.
    /// </value>

    public SettingsType ActiveSettings
    {
      get { return _activeSettings; }
      // The field is assigned before the switch, so handlers of the SettingsName and GoBackTooltip
      // notifications already see the new section. ActiveSettings itself is announced last.
      set
      {
        _activeSettings = value;
        switch (value)
        {
          // Main and VideoDevices leave GoBackTooltip unchanged, so they keep the tooltip of
          // whichever section was open before.
          case SettingsType.Main:
            this.SettingsName = "Settings";
            break;
          case SettingsType.General:
            this.SettingsName = "General Settings";
            this.GoBackTooltip = "Go to Settings";
            break;
          case SettingsType.AudioDevices:
            this.SettingsName = "Audio Devices";
            this.GoBackTooltip = "Go to Settings";
            break;
          case SettingsType.VideoDevices:
            this.SettingsName = "Video Devices";
            break;
          case SettingsType.Account:
            this.SettingsName = "Account Settings";
            this.GoBackTooltip = "Go to Settings";
            break;
          case SettingsType.AccountsList:
            this.SettingsName = "Accounts Settings";
            this.GoBackTooltip = "Go to Settings";
            break;
          // Advanced and Network point back to Accounts rather than to Settings.
          case SettingsType.Advanced:
            this.SettingsName = "Advanced Settings";
            this.GoBackTooltip = "Go to Accounts";
            break;
          case SettingsType.Troubleshouting:
            this.SettingsName = "Troubleshooting";
            this.GoBackTooltip = "Go to Settings";
            break;
          // The license and privacy pages clear the tooltip to null.
          case SettingsType.SWAgreement:
            this.SettingsName = "Software License Agreement";
            this.GoBackTooltip = null;
            break;
          case SettingsType.PrivacyStatement:
            this.SettingsName = "Privacy Statement";
            this.GoBackTooltip = null;
            break;
          case SettingsType.Audio:
            this.SettingsName = "Audio Settings";
            this.GoBackTooltip = "Go to Settings";
            break;
          case SettingsType.Video:
            this.SettingsName = "Video Settings";
            this.GoBackTooltip = "Go to Settings";
            break;
          case SettingsType.Network:
            this.SettingsName = "Network Settings";
            this.GoBackTooltip = "Go to Accounts";
            break;

          case SettingsType.About:
            this.SettingsName = "About eQall";
            this.GoBackTooltip = "Go to Settings";
            break;
          // Any enum value without a case gets a generic title and the Settings tooltip.
          default:
            this.SettingsName = "Unknown Settings";
            this.GoBackTooltip = "Go to Settings";
            break;
        }

        this.OnPropertyChanged("ActiveSettings");
      }
    }
    public string SettingsName
    {
      get { return _settingsName; }
      set
      {
        _settingsName = value;
        this.OnPropertyChanged("SettingsName");
      }
    }

    /// <summary>
    /// Gets or sets the general settings.
    /// </summary>
    /// <value>
    /// The general settings.
    /// </value>
    public GeneralSettingsViewModel GeneralSettings { get; set; }

    /// <summary>
    /// Gets or sets the account settings.
    /// </summary>
    /// <value>
    /// The account settings.
    /// </value>
    public AccountSettingsViewModel AccountSettings { get; set; }

    public AccountsPreferencesViewModel AccountsPreferences { get; set; }


    /// <summary>
    /// Gets or sets the audio devices settings.
    /// </summary>
    /// <value>
    /// The audio devices settings.
    /// </value>
    public AudioDevicesViewModel AudioDevicesSettings { get; set; }

    /// <summary>
    /// Gets or sets the video devices settings.
    /// </summary>
    /// <value>
    /// The video devices settings.
    /// </value>
    public VideoDevicesViewModel VideoDevicesSettings { get; set; }

    /// <summary>
    /// Gets or sets the Audio settings.
    /// </summary>
    /// <value>
    /// The Audio settings.
    /// </value>
    public AudioPreferencesViewModel AudioPreferences { get; set; }

    /// <summary>
    /// Gets or sets the Video settings.
    /// </summary>
    /// <value>
    /// The Video settings.
    /// </value>
    public VideoPreferencesViewModel VideoPreferences { get; set; }
    /// <summary>
    /// Gets or sets the network settings.
    /// </summary>
    /// <value>
    /// The network settings.
    /// </value>
    public NetworkPreferencesViewModel NetworkPreferences { get; set; }

    /// <summary>
    /// Gets or sets the troubleshooting settings.
    /// </summary>
    /// <value>
    /// The troubleshooting settings.
    /// </value>
    public TroubleshootingSettingsViewModel TroubleshootingSettings { get; set; }

    /// <summary>
    /// Gets or sets the about settings.
    /// </summary>
    /// <value>
    /// The about settings.
    /// </value>
    public AboutViewModel AboutSettings { get; set; }

    public void SubscribeForEvents()
    {

    }

    public void UnsubscribeEvents()
    {

    }

    public void UpdateNotifications()
    {

    }
  }
}
