namespace com.daldator.eqall.windows.ViewModel
{
  using System.Collections.Generic;

  using com.daldator.eqall.core.Enums;
  using com.daldator.eqall.core.Model;
  using com.daldator.eqall.windows.Services;

  /// <summary>
  /// Audio settings of an account: speaker and microphone mute, and the audio codecs.
  /// </summary>
  public class AudioPreferencesViewModel : BaseSettingsViewModel, ISettingsViewModel
  {
    private bool _muteMicrophone;
    private bool _muteSpeaker;
    private List<CodecInfo> _audioCodecs;

    public bool MuteMicrophone
    {
      get { return _muteMicrophone; }
      set
      {
        _muteMicrophone = value;
        this.OnPropertyChanged("MuteMicrophone");
      }
    }

    public bool MuteSpeaker
    {
      get { return _muteSpeaker; }
      set
      {
        _muteSpeaker = value;
        this.OnPropertyChanged("MuteSpeaker");
      }
    }

    /// <summary>
    /// The account's own codec list, so a toggled Status is the account's.
    /// </summary>
    public List<CodecInfo> AudioCodecs
    {
      get { return _audioCodecs; }
      set
      {
        _audioCodecs = value;
        this.OnPropertyChanged("AudioCodecs");
      }
    }

    public void Initialize(Account account)
    {
      CurrentAccount = account;
      MuteMicrophone = account?.MuteMicrophone ?? false;
      MuteSpeaker = account?.MuteSpeaker ?? false;
      AudioCodecs = account?.AudioCodecsList;
    }

    /// <summary>
    /// Applies the codec list to the engine, which saves the account.
    /// </summary>
    public void SaveData()
    {
      if (CurrentAccount == null)
      {
        return;
      }
      ServiceManager.Instance.ApplyCodecChanges(CurrentAccount, CodecType.Audio);
    }
  }
}
