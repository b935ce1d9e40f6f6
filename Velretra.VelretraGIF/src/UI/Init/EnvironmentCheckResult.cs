/*
 * The outcome of an environment check: supported or unsupported.
 */
namespace Velretra.VelretraGIF.UI.Init
{
    public enum EnvironmentCheckResult
    {
        Supported,
        Unsupported,
    }
}
