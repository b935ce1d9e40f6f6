using System;

namespace Velretra.VelretraGIF.Model.Audio;

public class VolumeEventArgs : EventArgs
{
    /// <summary>
    /// The peak of the last chunk, from 0 to 1.
    /// </summary>
    public float Volume { get; }

    public VolumeEventArgs(float volume)
    {
        Volume = volume;
    }
}
