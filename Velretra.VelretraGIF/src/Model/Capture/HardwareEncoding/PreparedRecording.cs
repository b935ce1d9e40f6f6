/*
 * Wraps a prepared transcode and the frame source feeding it, and starts, pauses and resumes the
 * recording. Elapsed-time events from the frame source are forwarded with this object as the
 * sender. Dispose removes that forwarding and disposes the frame source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Transcoding;
using Windows.Storage.Streams;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

public class PreparedRecording : IDisposable
{
    internal PreparedRecording(PrepareTranscodeResult prepareTranscodeResult, CaptureItemFrameSource captureItemFrameSource)
    {
        _prepareTranscodeResult = prepareTranscodeResult;
        _captureItemFrameSource = captureItemFrameSource;
        _captureItemFrameSource.OnElapsed += HandleOnElapsed;
    }

    private void HandleOnElapsed(object sender, ElapsedEventArgs e)
    {
        OnElapsed?.Invoke(this, e);
    }

    private readonly PrepareTranscodeResult _prepareTranscodeResult;
    private readonly CaptureItemFrameSource _captureItemFrameSource;
    public event EventHandler<ElapsedEventArgs>? OnElapsed;

    public void Dispose()
    {
        _captureItemFrameSource.OnElapsed -= HandleOnElapsed;
        _captureItemFrameSource.Dispose();
    }

    /// <summary>
    ///     Returns the actual duration of capture.
    /// </summary>
    public async Task<(TimeSpan duration, Task transcodeTask)> RunInBackground(CancellationToken cancellationToken)
    {
        TimeSpan duration = default;

        // If the token is already cancelled, Register runs this callback at once, during this
        // call.
        cancellationToken.Register(() =>
        {
            // Cancel `WaitForInitialFrame`.
            _captureItemFrameSource.Dispose();
        }, true);

        // It is supposed to be `AsTask(token)`. Since I don't want cancel in the middle of transcoding, just passed nothing.
        Task transcodeTask = _prepareTranscodeResult.TranscodeAsync().AsTask();

        duration = await _captureItemFrameSource.WaitForInitialFrame();

        return (duration, transcodeTask);
    }

    /// <summary>
    /// Pause hands back the frame source's task so callers can await it, while Resume is
    /// synchronous.
    /// </summary>
    public Task Pause() =>
        _captureItemFrameSource.Pause();

    public void Resume() =>
        _captureItemFrameSource.Resume();
}
