/*
 * Carries a recorder's new state to StateUpdated handlers.
 */
using System;

namespace Velretra.VelretraGIF.Model.Audio;

public class AudioRecorderStateUpdateEventArgs : EventArgs
{
    public AudioRecorderState State { get; set; }
}
