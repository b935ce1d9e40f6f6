using System;

namespace Velretra.VelretraGIF.UI.Capture.MicSound
{
    public class MicDeviceChangedEventArgs : EventArgs
    {
        public MicDeviceChangedEventArgs(string deviceId)
        {
            DeviceId = deviceId;
        }

        /// <summary>
        /// The MicSoundDevice.Id the user chose.
        /// </summary>
        public string DeviceId { get; }
    }
}
