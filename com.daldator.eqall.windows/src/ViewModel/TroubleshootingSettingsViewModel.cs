namespace com.daldator.eqall.windows.ViewModel
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using com.daldator.eqall.core.linphone;
  using com.daldator.eqall.core.Model;
  using com.daldator.eqall.core.Model.Configuration;
  using com.daldator.eqall.windows.Services;

  /// <summary>
  /// An entry of the log level list. The list shows its ToString().
  /// </summary>
  public class LogLevelItem
  {
    public LogLevelItem(LogLevel level)
    {
      Level = level;
    }

    public LogLevel Level { get; }

    public override string ToString()
    {
      return Level.ToString();
    }
  }

  /// <summary>
  /// Troubleshooting settings: the engine's log level. The first level of the list is the one
  /// "view logs" and "send logs" switch to.
  /// </summary>
  public class TroubleshootingSettingsViewModel : BaseSettingsViewModel, ISettingsViewModel
  {
    private LogLevelItem _selectedLogLevel;

    public TroubleshootingSettingsViewModel()
    {
      LogLevels = Enum.GetValues(typeof(LogLevel)).Cast<LogLevel>().Select(l => new LogLevelItem(l)).ToList();
    }

    public List<LogLevelItem> LogLevels { get; }

    public LogLevelItem SelectedLogLevel
    {
      get { return _selectedLogLevel; }
      set
      {
        _selectedLogLevel = value;
        this.OnPropertyChanged("SelectedLogLevel");
      }
    }

    /// <summary>
    /// The level stored in the configuration and set in the engine.
    /// </summary>
    public LogLevel CurrentLogLevel { get; set; }

    public void Initialize(Account account)
    {
      CurrentAccount = account;
      // With nothing stored, the engine runs at its default level.
      LogLevel level;
      if (!Enum.TryParse(ServiceManager.Instance.ConfigurationService.Get(ConfSection.SECTION_TROUBLESHOOTING, ConfEntry.TROUBLESHOOTING_LOG_LEVEL, string.Empty), out level))
      {
        level = LogLevel.Message;
      }
      CurrentLogLevel = level;
      SelectedLogLevel = LogLevels.FirstOrDefault(l => l.Level == level);
    }
  }
}
