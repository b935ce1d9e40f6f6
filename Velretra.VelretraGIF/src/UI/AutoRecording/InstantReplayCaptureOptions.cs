/*
 * Holds two flags: background running and Teams mode.
 */
using Velretra.VelretraGIF.UI.AutoRecording.Icon;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
	public class InstantReplayCaptureOptions
	{
		public bool RunBackground { get; set; }

		public bool IsTeams { get; set; }
	}
}
