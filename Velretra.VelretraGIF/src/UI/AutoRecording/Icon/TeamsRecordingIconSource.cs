/*
 * Supplies the Teams instant-replay icon for the recording indicator, loading the same packed
 * resource for both the on and off images.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Velretra.VelretraGIF.UI.AutoRecording.Icon
{
	internal class TeamsRecordingIconSource : IRecordingIconSource
	{
		public ImageSource ImageOn { get; } =
			new BitmapImage(new Uri("pack://application:,,,/Resources/VelretraInstantReplayTeams.ico"));

		public ImageSource ImageOff { get; } =
			new BitmapImage(new Uri("pack://application:,,,/Resources/VelretraInstantReplayTeams.ico"));
	}
}
