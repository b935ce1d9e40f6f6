/*
 * Pairs a camera's id, used for selection and saved in settings, with its display name.
 */
namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    public record CameraDevice(string Id, string Name);
}
