namespace com.daldator.eqall.windows.ViewModel
{
  using System.Collections.Generic;
  using System.Linq;

  using com.daldator.eqall.core.Model;
  using com.daldator.eqall.core.Model.Configuration;
  using com.daldator.eqall.windows.Services;

  /// <summary>
  /// A video size choice. Its DisplayName is stored as the account's PreferredVideoId.
  /// </summary>
  public class VideoSizeOption
  {
    public string DisplayName { get; set; }
  }

  /// <summary>
  /// Video devices: the camera (a global setting) and the account's preferred video size. The
  /// Cfg property holds the camera in use, SelectedCamera the matching entry of the list.
  /// </summary>
  public class VideoDevicesViewModel : BaseSettingsViewModel, ISettingsViewModel
  {
    private List<Device> _cameras;
    private Device _selectedCamera;
    private Device _cfgCameraDevice;
    private VideoSizeOption _preferredVideoSize;

    public VideoDevicesViewModel()
    {
      VideoSizes = new List<VideoSizeOption>
      {
        new VideoSizeOption { DisplayName = "1080p" },
        new VideoSizeOption { DisplayName = "720p" },
        new VideoSizeOption { DisplayName = "vga" },
        new VideoSizeOption { DisplayName = "cif" },
        new VideoSizeOption { DisplayName = "qvga" },
        new VideoSizeOption { DisplayName = "qcif" }
      };
    }

    public List<VideoSizeOption> VideoSizes { get; }

    public VideoSizeOption PreferredVideoSize
    {
      get { return _preferredVideoSize; }
      set
      {
        _preferredVideoSize = value;
        this.OnPropertyChanged("PreferredVideoSize");
      }
    }

    public List<Device> Cameras
    {
      get { return _cameras; }
      set
      {
        _cameras = value;
        this.OnPropertyChanged("Cameras");
      }
    }

    public Device SelectedCamera
    {
      get { return _selectedCamera; }
      set
      {
        _selectedCamera = value;
        this.OnPropertyChanged("SelectedCamera");
      }
    }

    public Device CfgCameraDevice
    {
      get { return _cfgCameraDevice; }
      set
      {
        _cfgCameraDevice = value;
        this.OnPropertyChanged("CfgCameraDevice");
      }
    }

    public void Initialize(Account account)
    {
      CurrentAccount = account;
      PreferredVideoSize = VideoSizes.FirstOrDefault(s => s.DisplayName == account?.PreferredVideoId);

      // The stored camera when the engine lists it, otherwise the one the engine uses.
      var savedCamera = ServiceManager.Instance.ConfigurationService.Get(ConfSection.DEFAULT_VIDEO, ConfEntry.PREF_VID_DEVICE, "DefaultDevice");
      Cameras = ServiceManager.Instance.GetAvailableCameras();
      CfgCameraDevice = Cameras.FirstOrDefault(c => c.DeviceId == savedCamera) ?? ServiceManager.Instance.GetSelectedCamera() ?? new Device(savedCamera, DeviceType.CAMERA);
      SelectedCamera = Cameras.FirstOrDefault(c => c.DeviceId == CfgCameraDevice.DeviceId);
    }
  }
}
