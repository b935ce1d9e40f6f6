/*
 * Supplies the standard instant-replay icon for the recording indicator; the on and off images
 * load the same packed resource, so both states look identical.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Velretra.VelretraGIF.UI.AutoRecording.Icon
{
	internal class StandardRecordingIconSource : IRecordingIconSource
	{
		public ImageSource ImageOn { get; } =
			new BitmapImage(new Uri("pack://application:,,,/Resources/VelretraInstantReplay.ico"));

		public ImageSource ImageOff { get; } =
			new BitmapImage(new Uri("pack://application:,,,/Resources/VelretraInstantReplay.ico"));
	}
}
