namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// The two-press cancel: Ready, then Confirming after the first press, then Requested after the
    /// second.
    /// </summary>
    public enum CancelInteraction
    {
        Ready,
        Confirming,
        Requested,
    }
}
