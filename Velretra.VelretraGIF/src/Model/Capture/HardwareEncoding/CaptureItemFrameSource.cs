using System;
using System.Drawing;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Size = System.Drawing.Size;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding
{
    /// <summary>
    /// Capture single window or display as MediaStreamSource.
    /// </summary>
    public class CaptureItemFrameSource : IDisposable
    {
        /// <summary>
        /// GraphicsCaptureItem  からフレームを送り出します。
        /// </summary>
        private readonly CaptureItemFrameWaiter _captureFrameWaiter;

        /// <summary>
        /// Samples are pulled by the stream through SampleRequested; Starting must see a first
        /// frame before any sample is asked for.
        /// </summary>
        private readonly MediaStreamSource _mediaStreamSource;
        private bool _isClosed;
        private TimeSpan _initialFrameTime = TimeSpan.Zero;
        /// <summary>
        /// Completed once, from Starting, or cancelled when capture ends before the first frame.
        /// </summary>
        private TaskCompletionSource<TimeSpan> _initialFrameTimeCompletionSource = new();
        private TimeSpan _totalPausePeriod = TimeSpan.Zero;
        /// <summary>
        /// Set by Pause and consumed by the next sample request, which parks that request instead
        /// of answering it.
        /// </summary>
        private volatile TaskCompletionSource<object?>? _pauseRequest;
        /// <summary>
        /// Holds the parked request and its deferral while paused; Resume or Dispose must complete
        /// it, or the stream waits forever.
        /// </summary>
        private volatile ResumeState? _resumeState;

        /// <summary>
        /// Raised with the time elapsed since the first frame.
        /// </summary>
        public event EventHandler<ElapsedEventArgs>? OnElapsed;

        public MediaStreamSource MediaStreamSource => _mediaStreamSource;

        public CaptureItemFrameSource(IDirect3DDevice device, GraphicsCaptureItem item, CaptureArea captureArea, SizeInt32 outputSize)
        {
            _captureFrameWaiter = new(device, item, captureArea, outputSize);

            VideoStreamDescriptor videoProperties = new(VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8,(uint)outputSize.Width, (uint)outputSize.Height));
            _mediaStreamSource = new(videoProperties);
            _mediaStreamSource.IsLive = true; // Enables optimizations for live sources.
            // Zero buffering means a frame is never queued ahead of the encoder, so a slow
            // consumer sees dropped frames, not growing delay.
            _mediaStreamSource.BufferTime = TimeSpan.FromSeconds(0); // Requests that no buffering be done for the stream. We'd rather drop frames than be behind.
            _mediaStreamSource.Starting += OnMediaStreamSourceStarting;
            _mediaStreamSource.SampleRequested += OnMediaStreamSourceSampleRequested;
        }

        /// <summary>
        /// 最初のフレームが送られてきた手で結果を返します。
        /// すでにフレームが送られていた場合は即時返ります。
        /// まだ送られていない場合は最初のフレームの送られてくるすんでのところで返します。
        /// </summary>
        /// <returns></returns>
        public Task<TimeSpan> WaitForInitialFrame()
        {
            return _initialFrameTimeCompletionSource.Task;
        }

        /// <summary>
        /// 再生等を一時停止します。
        /// 次のフレームが送られてくるか、Resumeを呼び出すまで戻りません。
        /// </summary>
        /// <returns></returns>
        public Task Pause()
        {
            // A second Pause before a frame arrives shares the pending task rather than replacing
            // it, so earlier callers still complete; a Pause while already paused is done.
            if (_resumeState != null)
                return Task.CompletedTask;
            var taskCompletionSource = _pauseRequest;
            if (taskCompletionSource != null)
                return taskCompletionSource.Task;
            _pauseRequest = taskCompletionSource = new();
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// <see cref="Pause"/> で一時停止した再生等を再次開始します。
        /// </summary>
        /// <returns></returns>
        public void Resume()
        {
            // Cleared before answering so a second Resume does nothing; with no parked request
            // Resume has no effect.
            var s = _resumeState;
            _resumeState = null;
            if (s != null)
            {
                // The parked request is answered with a fresh frame, and the time between pause
                // and that frame is added to the total pause period.
                ProvideMediaStreamSample(s.Args, s);
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Dispose runs its cleanup once; later end-of-stream paths call DisposeInternal
            // directly and may repeat it.
            if (_isClosed) return;

            _isClosed = true;
            DisposeInternal();
        }

        /// <inheritdoc cref="Dispose"/>
        private void DisposeInternal()
        {
            _captureFrameWaiter.Dispose();

            // Waiters for the first frame or for a pause end with the stream.
            _initialFrameTimeCompletionSource.TrySetCanceled();
            _pauseRequest?.TrySetResult(null);

            // A request parked by Pause gets a null sample so the stream ends instead of hanging
            // on an open deferral.
            var s = _resumeState;
            _resumeState = null;
            if (s != null)
            {
                s.Args.Request.Sample = null;
                s.Deferral.Complete();
            }
        }

        private void OnMediaStreamSourceSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
        {
            ProvideMediaStreamSample(args);
        }

        /// <summary>
        /// A null sample tells the stream it has ended; every failure path sets it and tears down
        /// capture.
        /// </summary>
        private void ProvideMediaStreamSample(MediaStreamSourceSampleRequestedEventArgs args, ResumeState? resumeState = null)
        {
            if (_isClosed == false)
            {
                try
                {
                    // Blocks until a rendered frame exists; null means the renderer stopped or its
                    // queue was cancelled.
                    using (var nextSurface = _captureFrameWaiter.WaitForNewFrame())
                    {
                        if (nextSurface == null)
                        {
                            // End of stream
                            args.Request.Sample = null;
                            resumeState?.Deferral.Complete();
                            DisposeInternal();
                            return;
                        }

                        var timestamp = nextSurface.SystemRelativeTime;

                        // The frame just taken is dropped; its timestamp becomes the pause start,
                        // and the request stays open under a deferral until Resume.
                        if (_pauseRequest != null)
                        {
                            _resumeState = new(timestamp, args.Request.GetDeferral(), args);
                            _pauseRequest.SetResult(null);
                            _pauseRequest = null;
                            return;
                        }
                        else if (resumeState != null)
                        {
                            // Example: paused at 10s, next frame after resume at 25s adds 15s, so
                            // that frame is stamped 10s and time stays continuous.
                            _totalPausePeriod += timestamp - resumeState.PauseTime;
                            timestamp -= _totalPausePeriod;
                            args.Request.Sample = MediaStreamSample.CreateFromDirect3D11Surface(nextSurface.Surface, timestamp);
                            resumeState.Deferral.Complete();
                        }
                        else
                        {
                            // Every timestamp is shifted by all earlier pauses so the encoded
                            // stream has no gap.
                            timestamp -= _totalPausePeriod;
                            args.Request.Sample = MediaStreamSample.CreateFromDirect3D11Surface(nextSurface.Surface, timestamp);
                        }

                        // Zero means Starting has not run yet, so no elapsed time can be reported.
                        if (_initialFrameTime != TimeSpan.Zero)
                        {
                            var elapsedPeriod = timestamp - _initialFrameTime;
                            OnElapsed?.Invoke(this, new()
                            {
                                ElapsedPeriod = elapsedPeriod
                            });
                        }
                    }
                }
                catch (Exception)
                {
                    args.Request.Sample = null;
                    resumeState?.Deferral.Complete();
                    DisposeInternal();
                }
            }
            else
            {
                args.Request.Sample = null;
                resumeState?.Deferral.Complete();
                DisposeInternal();
            }
        }

        private void OnMediaStreamSourceStarting(MediaStreamSource sender, MediaStreamSourceStartingEventArgs args)
        {
            // Blocks the start of the stream until the first frame is rendered, which sets the
            // start position; a null frame means capture ended first, which cancels the waiters.
            using (var frame = _captureFrameWaiter.WaitForNewFrame())
            {
                if (frame == null)
                {
                    DisposeInternal();
                    return;
                }
                args.Request.SetActualStartPosition(frame.SystemRelativeTime);
                _initialFrameTime = frame.SystemRelativeTime;
                _initialFrameTimeCompletionSource.TrySetResult(frame.SystemRelativeTime);
            }
        }

        /// <summary>
        /// PauseTime is the system-relative time of the frame dropped when the pause took effect.
        /// </summary>
        private record ResumeState(TimeSpan PauseTime, MediaStreamSourceSampleRequestDeferral Deferral, MediaStreamSourceSampleRequestedEventArgs Args);
    }
}
