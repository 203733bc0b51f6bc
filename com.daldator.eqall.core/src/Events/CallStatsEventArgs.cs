/*
 * Carries one sample of call statistics: a quality score, the audio and video codec names,
 * bandwidth in both directions, packet loss each way, receive jitter, and the media encryption in
 * use.
 */
using System;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Events
{
    public class CallStatsEventArgs : EventArgs
    {
        public float CallQuality { get; set; }
        public string AudioCodec { get; set; }
        public string VideoCodec { get; set; }
        public double DownloadBandwidth { get; set; }
        public double UploadBandwidth { get; set; }
        public double ReceivePacketLoss { get; set; }
        public double SendPacketLoss { get; set; }
        public double ReceiveJitter { get; set; }
        public MediaEncryption MediaEncryption { get; set; }
    }
}
