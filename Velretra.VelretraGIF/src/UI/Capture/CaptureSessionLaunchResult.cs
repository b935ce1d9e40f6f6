/*
 * Three outcomes of launching a capture session.
 */
namespace Velretra.VelretraGIF.UI.Capture
{
    public enum CaptureSessionLaunchResult
    {
        Launched,
        Failed,
        WarmupAborted,
    }
}
