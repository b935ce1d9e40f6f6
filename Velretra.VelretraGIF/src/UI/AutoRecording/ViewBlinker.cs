/*
 * Blinks a view on a dispatcher timer: each tick flips a captured flag that starts visible, so the
 * first callback receives false.
 */
using System;
using System.Windows.Threading;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
	internal class ViewBlinker
	{
		private readonly DispatcherTimer _timer;

		public ViewBlinker(TimeSpan interval, Action<bool> visibilityHandler)
		{
			_timer = new DispatcherTimer { Interval = interval };

			var isVisible = true;
			_timer.Tick += (_, __) =>
			{
				isVisible = !isVisible;
				visibilityHandler(isVisible);
			};
		}

		public void Start()
		{
			_timer.Start();
		}

		public void Stop()
		{
			_timer.Stop();
		}
	}
}
