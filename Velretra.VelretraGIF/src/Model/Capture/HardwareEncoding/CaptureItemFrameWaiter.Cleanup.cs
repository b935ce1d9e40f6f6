using System;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

public sealed partial class CaptureItemFrameWaiter
{
    /// <summary>
    /// Runs once the renderer has been told to close: no frames arrive after the handlers are
    /// detached, and the frames still queued are released once the render loop no longer reads them.
    /// </summary>
    private void Cleanup()
    {
        _framePool.FrameArrived -= OnFrameArrived;
        _item.Closed -= OnClosed;
        _session.Dispose();
        _framePool.Dispose();

        try
        {
            _renderLoopTask.Wait();
        }
        catch (AggregateException)
        {
            // The loop's failure has already ended the stream through its output queue.
        }

        while (_frameQueue.TryDequeue(out var frame))
        {
            frame.Dispose();
        }
    }
}
