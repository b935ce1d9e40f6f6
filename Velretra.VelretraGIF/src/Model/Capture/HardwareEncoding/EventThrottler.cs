using System;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

/// <summary>
/// Eliminates a stream of events so that the received events do not exceed a certain frequency.
/// </summary>
internal class EventThrottler
{
    private readonly TimeSpan _interval;
    private TimeSpan _lastTriggered = TimeSpan.Zero;

    internal EventThrottler(TimeSpan interval)
    {
        _interval = interval;
    }

    /// <summary>
    /// True at most once per interval, e.g. 1s interval: 0.4s false, 1.0s true, 1.5s false.
    /// </summary>
    internal bool ShouldInvoke(TimeSpan elapsedTime)
    {
        if (elapsedTime - _lastTriggered >= _interval)
        {
            _lastTriggered = elapsedTime;
            return true;
        }

        return false;
    }

    internal void Reset()
    {
        // The next call measures from zero again.
        _lastTriggered = TimeSpan.Zero;
    }
}
