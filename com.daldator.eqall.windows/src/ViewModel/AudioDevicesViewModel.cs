/*
 * Backs the audio device settings screen. Initialize reads the stored device ids and the gain and
 * volume percentages from configuration. It rebuilds four pick lists from the microphones and
 * speakers that ServiceManager reports, and selects the entry matching each stored id. SaveData
 * later compares each selection with its stored device, applies only the changed ones to the
 * linphone service and writes them back. Initialize must run first, because it is the only place
 * here that fills the lists and the Selected and Cfg values that SaveData compares.
 */
namespace com.daldator.eqall.windows.ViewModel
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Management;

  using com.daldator.eqall.core;
  using com.daldator.eqall.core.Model;
  using com.daldator.eqall.core.Model.Configuration;
  using com.daldator.eqall.windows.Services;

  /// <summary>
  /// Keeps two views of each role (speaker, microphone, ringer, media): the Selected device bound
  /// to the list, and the Cfg device last read from or written to configuration. SaveData uses the
  /// gap between them to decide what to apply.
  /// </summary>
  public class AudioDevicesViewModel : BaseSettingsViewModel, ISettingsViewModel
  {
    private ObservableCollection<Device> _speakerList;
    private ObservableCollection<Device> _microphoneList;
    private ObservableCollection<Device> _ringerList;
    private ObservableCollection<Device> _mediaDeviceList;
    private Device _selectedMicrophone;
    private Device _selectedSpeaker;
    private Device _selectedRinger;
    private Device _selectedMediaDevice;
    private float _micLevel;
    /// <summary>
    /// Device built from the stored id when Initialize runs, then replaced by the selected device
    /// after each successful Save, so it always mirrors what configuration holds.
    /// </summary>
    private Device _cfgSpeakerDevice;
    private Device _cfgMicrophoneDevice;
    private Device _cfgMediaDevice;
    private Device _cfgRingerDevice;
    private int _microphoneGain;
    private int _speakerVolume;

    public ObservableCollection<Device> SpeakerList
    {
      get
      {
        // Created on first read, so Initialize and Uninitialize can call Clear without a null
        // check. The same pattern is used for the other three lists.
        return _speakerList ?? (_speakerList = new ObservableCollection<Device>());
      }
      set
      {
        _speakerList = value;
        this.OnPropertyChanged("SpeakerList");
      }
    }
    public ObservableCollection<Device> MicrophoneList
    {
      get
      {
        return _microphoneList ?? (_microphoneList = new ObservableCollection<Device>());
      }
      set
      {
        _microphoneList = value;
        this.OnPropertyChanged("MicrophoneList");
      }
    }
    public ObservableCollection<Device> RingerList
    {
      get
      {
        return _ringerList ?? (_ringerList = new ObservableCollection<Device>());
      }
      set
      {
        _ringerList = value;
        this.OnPropertyChanged("RingerList");
      }
    }
    public ObservableCollection<Device> MediaDeviceList
    {
      get
      {
        return _mediaDeviceList ?? (_mediaDeviceList = new ObservableCollection<Device>());
      }
      set
      {
        _mediaDeviceList = value;
        this.OnPropertyChanged("MediaDeviceList");
      }
    }

    public Device CfgSpeakerDevice
    {
      get { return _cfgSpeakerDevice; }
      set
      {
        _cfgSpeakerDevice = value;
        this.OnPropertyChanged("CfgSpeakerDevice");
      }
    }

    public Device CfgMicrophoneDevice
    {
      get { return _cfgMicrophoneDevice; }
      set
      {
        _cfgMicrophoneDevice = value;
        this.OnPropertyChanged("CfgMicrophoneDevice");
      }
    }

    public Device CfgMediaDevice
    {
      get { return _cfgMediaDevice; }
      set
      {
        _cfgMediaDevice = value;
        this.OnPropertyChanged("CfgMediaDevice");
      }
    }

    public Device CfgRingerDevice
    {
      get { return _cfgRingerDevice; }
      set
      {
        _cfgRingerDevice = value;
        this.OnPropertyChanged("CfgRingerDevice");
      }
    }

    public Device SelectedMicrophone
    {
      get { return _selectedMicrophone; }
      set
      {
        _selectedMicrophone = value;
        this.OnPropertyChanged("SelectedMicrophone");
      }
    }
    public Device SelectedSpeaker
    {
      get { return _selectedSpeaker; }
      set
      {
        _selectedSpeaker = value;
        this.OnPropertyChanged("SelectedSpeaker");
      }
    }

    public Device SelectedMediaDevice
    {
      get { return _selectedMediaDevice; }
      set
      {
        _selectedMediaDevice = value;
        this.OnPropertyChanged("SelectedMediaDevice");
      }
    }

    public Device SelectedRinger
    {
      get { return _selectedRinger; }
      set
      {
        _selectedRinger = value;
        this.OnPropertyChanged("SelectedRinger");
      }
    }

    public float MicLevel
    {
      get { return _micLevel; }
      set
      {
        _micLevel = value;
        this.OnPropertyChanged("MicLevel");
      }
    }

    /// <summary>
    /// Raw percentage parsed from configuration. It raises no change notification, so the UI binds
    /// to MicrophoneGain instead.
    /// </summary>
    public double CfgMicrophoneGain { get; set; }

    public double CfgSpeakerVolume { get; set; }

    /// <summary>
    /// Integer form of CfgMicrophoneGain, truncated rather than rounded, so a stored "87.9" shows
    /// as 87.
    /// </summary>
    public int MicrophoneGain
    {
      get { return _microphoneGain; }
      set
      {
        _microphoneGain = value;
        this.OnPropertyChanged("MicrophoneGain");
      }
    }

    public int SpeakerVolume
    {
      get { return _speakerVolume; }
      set
      {
        _speakerVolume = value;
        this.OnPropertyChanged("SpeakerVolume");
      }
    }


    public AudioDevicesViewModel()
    {
    }

    private void GetSystemAudioDevices()
    {
      ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_SoundDevice");

      foreach (ManagementObject itemPnP in searcher.Get())
      {

        foreach (PropertyData property in itemPnP.Properties)
        {
          Console.WriteLine(String.Format("{0}:{1}", property.Name, property.Value));
        }
      }
    }

    public void Initialize(Account a)
    {

      //-- Collect configured devices --//

      var savedSpeaker = ServiceManager.Instance.ConfigurationService.Get(ConfSection.AUDIO, ConfEntry.SELECTED_SPEAKER_DEVICE, "DefaultDevice");
      // Only the id is known here. The "DefaultDevice" fallback for a missing entry equals the id
      // of the placeholder entry added below, so a fresh install selects "Default Device".
      CfgSpeakerDevice = new Device(savedSpeaker, DeviceType.SPEAKER);

      var savedMicrophone = ServiceManager.Instance.ConfigurationService.Get(ConfSection.AUDIO, ConfEntry.SELECTED_MICROPHONE_DEVICE, "DefaultDevice");
      CfgMicrophoneDevice = new Device(savedMicrophone, DeviceType.MICROPHONE);

      var savedRinger = ServiceManager.Instance.ConfigurationService.Get(ConfSection.AUDIO, ConfEntry.SELECTED_RINGER_DEVICE, "DefaultDevice");
      CfgRingerDevice = new Device(savedRinger, DeviceType.RINGER);

      var savedMediaDevice = ServiceManager.Instance.ConfigurationService.Get(ConfSection.AUDIO, ConfEntry.SELECTED_MEDIA_DEVICE, "DefaultDevice");
      CfgMediaDevice = new Device(savedMediaDevice, DeviceType.MEDIA);

      //-- Refresh Microphone list --//

      List<Device> microphones = ServiceManager.Instance.GetAvailableMicrophones();
      MicrophoneList.Clear();


      // The placeholder is added only when at least one real microphone exists. With none, the
      // list stays empty and SelectedMicrophone keeps whatever value it had before.
      if (microphones.Count > 0)
      {
        MicrophoneList.Add(new Device("DefaultDevice", DeviceType.MICROPHONE)
        {
          DisplayName = "Default Device"
        });
      }
      foreach (Device entry in microphones)
      {
        MicrophoneList.Add(entry);
      }

      // Ids are compared after trimming, so a stored "DefaultDevice " still matches the
      // placeholder. If several entries match, the last one wins. If none matches, the previous
      // selection is left in place.
      foreach (Device entry in MicrophoneList)
      {
        if (CfgMicrophoneDevice.DeviceId.Trim().Equals(entry.DeviceId.Trim()))
        {
          this.SelectedMicrophone = entry;
        }
      }

      //-- Refresh Speaker list --//

      List<Device> speakers = ServiceManager.Instance.GetAvailableSpeakers();
      SpeakerList.Clear();

      if (speakers.Count > 0)
      {
        SpeakerList.Add(new Device("DefaultDevice", DeviceType.SPEAKER)
        {
          DisplayName = "Default Device"
        });
      }

      foreach (Device entry in speakers)
      {
        SpeakerList.Add(entry);
      }

      foreach (Device entry in SpeakerList)
      {
        if (CfgSpeakerDevice.DeviceId.Trim().Equals(entry.DeviceId.Trim()))
        {
          this.SelectedSpeaker = entry;
        }
      }

      //-- Refresh Ringer list --//

      RingerList.Clear();

      // The ringer list is built from the same speaker list, so it holds the very Device objects
      // used in SpeakerList. Only its placeholder carries DeviceType.RINGER.
      if (speakers.Count > 0)
      {
        RingerList.Add(new Device("DefaultDevice", DeviceType.RINGER)
        {
          DisplayName = "Default Device"
        });
      }

      foreach (Device entry in speakers)
      {
        RingerList.Add(entry);
      }

      foreach (Device entry in RingerList)
      {
        if (CfgRingerDevice.DeviceId.Trim().Equals(entry.DeviceId.Trim()))
        {
          this.SelectedRinger = entry;
        }
      }


      //-- Refresh Media list --//

      MediaDeviceList.Clear();

      // Same construction as the ringer list, with a MEDIA placeholder; the shared speaker entries
      // keep their own type.
      if (speakers.Count > 0)
      {
        MediaDeviceList.Add(new Device("DefaultDevice", DeviceType.MEDIA)
        {
          DisplayName = "Default Device"
        });
      }

      foreach (Device entry in speakers)
      {
        MediaDeviceList.Add(entry);
      }

      foreach (Device entry in MediaDeviceList)
      {
        if (CfgMediaDevice.DeviceId.Trim().Equals(entry.DeviceId.Trim()))
        {
          this.SelectedMediaDevice = entry;
        }
      }

      // A missing entry yields "100". Text that double.TryParse (current culture) rejects also
      // falls back to 100, so "abc" becomes 100 and "75.5" becomes 75.5, shown as 75.
      var micGain = ServiceManager.Instance.ConfigurationService.Get(ConfSection.AUDIO, ConfEntry.MICG_PCT, "100");
      double lmicrophoneGain;
      if (!double.TryParse(micGain, out lmicrophoneGain))
      {
        lmicrophoneGain = 100;
      }
      CfgMicrophoneGain = lmicrophoneGain;

      MicrophoneGain = (int)CfgMicrophoneGain;

      // Same parse and fallback as the gain: a missing or unreadable value becomes 100, and
      // SpeakerVolume takes the truncated integer.
      var spVolume = ServiceManager.Instance.ConfigurationService.Get(ConfSection.AUDIO, ConfEntry.VOLUME_PCT, "100");
      double lspeakerVolume;
      if (!double.TryParse(spVolume, out lspeakerVolume))
      {
        lspeakerVolume = 100;
      }
      CfgSpeakerVolume = lspeakerVolume;

      SpeakerVolume = (int)CfgSpeakerVolume;

    }

    /// <summary>
    /// Only the microphone and speaker lists are emptied. The ringer and media lists keep their
    /// entries until the next Initialize clears them. Selections and Cfg values are left as they
    /// are.
    /// </summary>
    public void Uninitialize()
    {
      MicrophoneList.Clear();
      SpeakerList.Clear();
    }

    /// <summary>
    /// Applies each chosen device that differs from the stored one to the engine, and stores it
    /// under the key that ServiceManager restores it from at start.
    /// </summary>
    public void SaveData()
    {
      var linphone = ServiceManager.Instance.LinphoneService;
      // Each call returns the device now stored, so the Cfg value moves to the new selection. A
      // second SaveData with no changes then skips the engine and the disk entirely.
      CfgMicrophoneDevice = Save(SelectedMicrophone, CfgMicrophoneDevice, ConfEntry.SELECTED_MICROPHONE_DEVICE, linphone.SetCaptureDevice);
      CfgSpeakerDevice = Save(SelectedSpeaker, CfgSpeakerDevice, ConfEntry.SELECTED_SPEAKER_DEVICE, linphone.SetSpeakerDevice);
      CfgRingerDevice = Save(SelectedRinger, CfgRingerDevice, ConfEntry.SELECTED_RINGER_DEVICE, linphone.SetRingerDevice);
      CfgMediaDevice = Save(SelectedMediaDevice, CfgMediaDevice, ConfEntry.SELECTED_MEDIA_DEVICE, linphone.SetMediaDevice);
    }

    /// <summary>
    /// The stored device, or the selected one once it is applied and stored.
    /// </summary>
    private static Device Save(Device selected, Device stored, ConfEntry entry, Action<string> apply)
    {
      // Returns early for a null selection, which happens when the list was empty, and when the
      // ids are equal. The comparison is exact, without the trimming Initialize uses. A null
      // stored device compares as a null id, so any non-null selection is applied.
      if (selected == null || selected.DeviceId == stored?.DeviceId)
      {
        return stored;
      }
      // The device is applied to the engine before it is written, so a throwing apply leaves
      // configuration unchanged.
      apply(selected.DeviceId);
      ServiceManager.Instance.ConfigurationService.Set(ConfSection.AUDIO, entry, selected.DeviceId);
      // The configuration is saved once per changed device, so one SaveData can write up to four
      // times.
      ServiceManager.Instance.ConfigurationService.SaveConfig();
      return selected;
    }
  }
}
