/*
 * Reports a device change: the kind of device, the configured device id and the active device id.
 */
using System;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.core.Events
{
    public class DeviceChangedEventArgs : EventArgs
    {
        public DeviceType DevType { get; set; }
        public string ConfigDeviceId { get; set; }
        public string ActiveDeviceId { get; set; }
    }
}
