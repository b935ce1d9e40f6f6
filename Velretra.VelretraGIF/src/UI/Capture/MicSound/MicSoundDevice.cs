namespace Velretra.VelretraGIF.UI.Capture.MicSound
{
    /// <summary>
    /// Id is the key that is stored and matched; DeviceNumber is what the recorder opens; Name is
    /// only for display.
    /// </summary>
    public record MicSoundDevice(string Id, int DeviceNumber, string Name);
}
