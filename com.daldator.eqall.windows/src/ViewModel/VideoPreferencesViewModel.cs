namespace com.daldator.eqall.windows.ViewModel
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using com.daldator.eqall.core.Enums;
  using com.daldator.eqall.core.linphone;
  using com.daldator.eqall.core.Model;
  using com.daldator.eqall.core.Model.Configuration;
  using com.daldator.eqall.windows.Services;

  /// <summary>
  /// An RTCP feedback choice. DisplayName is what the configuration stores and what
  /// ServiceManager.ApplyAVPFChanges reads back.
  /// </summary>
  public class RtcpFeedbackOption
  {
    public string DisplayName { get; set; }

    public AVPFMode AVPF { get; set; }
  }

  /// <summary>
  /// Video settings of an account: video policy, self view, mute, frame rate, RTCP feedback and
  /// the video codecs.
  /// </summary>
  public class VideoPreferencesViewModel : BaseSettingsViewModel, ISettingsViewModel
  {
    private bool _autoStart;
    private bool _autoAccept;
    private bool _showSelfView;
    private bool _videoMute;
    private float _preferredFPS;
    private RtcpFeedbackOption _preferredRtcpFeedback;
    private List<CodecInfo> _codecs;

    public VideoPreferencesViewModel()
    {
      RtcpFeedbackOptions = new List<RtcpFeedbackOption>
      {
        new RtcpFeedbackOption { DisplayName = "Off", AVPF = AVPFMode.AVPF_MODE_OFF },
        new RtcpFeedbackOption { DisplayName = "Implicit", AVPF = AVPFMode.AVPF_MODE_OFF },
        new RtcpFeedbackOption { DisplayName = "Explicit", AVPF = AVPFMode.ENABLED }
      };
    }

    public bool AutoStart
    {
      get { return _autoStart; }
      set
      {
        _autoStart = value;
        this.OnPropertyChanged("AutoStart");
      }
    }

    public bool AutoAccept
    {
      get { return _autoAccept; }
      set
      {
        _autoAccept = value;
        this.OnPropertyChanged("AutoAccept");
      }
    }

    public bool ShowSelfView
    {
      get { return _showSelfView; }
      set
      {
        _showSelfView = value;
        this.OnPropertyChanged("ShowSelfView");
      }
    }

    /// <summary>
    /// The stored video mute, shown by the toggle.
    /// </summary>
    public bool VideoMute
    {
      get { return _videoMute; }
      set
      {
        _videoMute = value;
        this.OnPropertyChanged("VideoMute");
      }
    }

    public float PreferredFPS
    {
      get { return _preferredFPS; }
      set
      {
        _preferredFPS = value;
        this.OnPropertyChanged("PreferredFPS");
      }
    }

    public List<RtcpFeedbackOption> RtcpFeedbackOptions { get; }

    public RtcpFeedbackOption PreferredRtcpFeedback
    {
      get { return _preferredRtcpFeedback; }
      set
      {
        _preferredRtcpFeedback = value;
        this.OnPropertyChanged("PreferredRtcpFeedback");
      }
    }

    /// <summary>
    /// The account's own video codec list, so a toggled Status is the account's.
    /// </summary>
    public List<CodecInfo> Codecs
    {
      get { return _codecs; }
      set
      {
        _codecs = value;
        this.OnPropertyChanged("Codecs");
      }
    }

    public void Initialize(Account account)
    {
      CurrentAccount = account;
      AutoStart = account?.VideoAutomaticallyStart ?? false;
      AutoAccept = account?.VideoAutomaticallyAccept ?? false;
      ShowSelfView = account?.ShowSelfView ?? false;
      VideoMute = account?.VideoMute ?? false;
      PreferredFPS = account?.PreferredFPS ?? 0f;
      Codecs = account?.VideoCodecsList;
      // The stored choice is the one ApplyAVPFChanges applies, "Off" when none is stored.
      string mode = ServiceManager.Instance.ConfigurationService.Get(ConfSection.UI_STATE, ConfEntry.DEFAULT_RTCP_FEEDBACK_VALUE, "Off");
      PreferredRtcpFeedback = RtcpFeedbackOptions.FirstOrDefault(o => o.DisplayName.Equals(mode, StringComparison.OrdinalIgnoreCase)) ?? RtcpFeedbackOptions[0];
    }

    /// <summary>
    /// Applies the video codec list to the engine, which saves the account.
    /// </summary>
    public void SaveCodecChanges()
    {
      if (CurrentAccount == null)
      {
        return;
      }
      ServiceManager.Instance.ApplyCodecChanges(CurrentAccount, CodecType.Video);
    }
  }
}
