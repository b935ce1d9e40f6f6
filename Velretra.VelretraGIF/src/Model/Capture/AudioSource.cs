namespace Velretra.VelretraGIF.Model.Capture;

public enum AudioSource
{
    /// <summary>
    /// The sound the computer plays.
    /// </summary>
    System,
    Mic,
}
