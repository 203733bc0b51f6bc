namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// An audio or video device known to the engine.
    /// </summary>
    public class Device
    {
        public Device(string deviceId, DeviceType type)
        {
            DeviceId = deviceId;
            Type = type;
            DisplayName = deviceId;
        }

        public string DeviceId { get; }
        public DeviceType Type { get; }
        public string DisplayName { get; set; }
    }
}
