using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;

namespace Velretra.VelretraGIF.UI.Capture.MicSound
{
    public class MicSoundDeviceFinder
    {
        /// <summary>
        /// The wave-in devices in their numbering order; the product name is the id, as it stays
        /// the same when the numbering changes.
        /// </summary>
        public virtual IEnumerable<MicSoundDevice> FindMicSoundDevices()
        {
            return Enumerable.Range(0, WaveInEvent.DeviceCount)
                .Select(n => (Number: n, Name: WaveInEvent.GetCapabilities(n).ProductName))
                .Select(d => new MicSoundDevice(d.Name, d.Number, d.Name))
                .ToList();
        }
    }
}
