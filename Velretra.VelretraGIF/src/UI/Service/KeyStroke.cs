/*
 * Which key transition a KeyHookHandler registration listens for: press or release.
 */
namespace Velretra.VelretraGIF.UI.Service
{
    public enum KeyStroke
    {
        KeyDown,
        KeyUp,
    }
}
