/*
 * Wraps the device error that makes an audio recorder unavailable.
 */
using System;

namespace Velretra.VelretraGIF.Model.Audio;

public class AudioRecordingException : Exception
{
    public AudioRecordingException(string message, Exception inner) : base(message, inner)
    {
    }
}
