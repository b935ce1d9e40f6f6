using System.Windows.Media;

namespace Velretra.VelretraGIF.UI.AutoRecording.Icon
{
    /// <summary>
    /// The two images the replay window's recording icon blinks between.
    /// </summary>
    internal interface IRecordingIconSource
    {
        ImageSource ImageOn { get; }
        ImageSource ImageOff { get; }
    }
}
