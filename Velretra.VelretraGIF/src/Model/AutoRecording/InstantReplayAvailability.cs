namespace Velretra.VelretraGIF.Model.AutoRecording
{
    /// <summary>
    /// How the account may use instant replay: the free feature is short and watermarked.
    /// </summary>
    public enum InstantReplayAvailability
    {
        FreeFeature,
        ProFeature,
    }
}
