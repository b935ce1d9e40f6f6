/*
 * Turns per-part stream positions of a multipart upload into VideoUploadProgress reports for an
 * optional IProgress. Report keeps each part's furthest position and sums them, sending at most
 * one Sending report per 250 ms. A one-second timer samples the running total into a ten-second
 * queue, and the upload rate comes from that queue. Once the total reaches the full size, or
 * ReportWaitingForResponse is called, a single WaitingForResponse is sent and the timer stops. All
 * state is guarded by locking the positions dictionary, because the timer callback runs on another
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Velretra.Data.Api
{
    /// <summary>
    /// HTTP multipart body の送信進捗と上り転送速度を UI に報告します。
    /// </summary>
    internal sealed class VideoUploadProgressTracker : IDisposable
    {
        /// <summary>
        /// Report sends Sending no more often than this; timer reports also restart this clock.
        /// </summary>
        private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Samples older than this relative to the newest are dropped, so the rate is a moving
        /// average over about ten seconds.
        /// </summary>
        private static readonly TimeSpan SpeedWindow = TimeSpan.FromSeconds(10);
        /// <summary>
        /// A shorter span between the oldest and newest sample leaves the rate Unavailable, so the
        /// first measured rate appears around the third timer tick.
        /// </summary>
        private static readonly TimeSpan MinimumMeasurementDuration = TimeSpan.FromSeconds(3);

        private readonly IProgress<VideoUploadProgress> _progress;
        private readonly long _totalBytes;
        /// <summary>
        /// Highest position seen per part name; their sum is the transferred total.
        /// </summary>
        private readonly Dictionary<string, long> _positions = new Dictionary<string, long>();
        private readonly Queue<Sample> _samples = new Queue<Sample>();
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly Timer _sampleTimer;
        /// <summary>
        /// MinValue means nothing has been reported through Report or the timer yet, so the first
        /// Report call is never throttled.
        /// </summary>
        private TimeSpan _lastReportedAt = TimeSpan.MinValue;
        private bool _waitingReported;
        private bool _disposed;
        private UploadTransferRate _rate = new UploadTransferRate.Unavailable();

        /// <summary>
        /// VideoUploadProgressTracker の新しいインスタンスを初期化します。
        /// </summary>
        public VideoUploadProgressTracker(IProgress<VideoUploadProgress> progress, long totalBytes)
        {
            _progress = progress;
            _totalBytes = totalBytes;
            // Seeds a zero-byte sample at time zero so the rate is measured from the start of the
            // upload.
            _samples.Enqueue(new Sample(TimeSpan.Zero, 0));
            _progress?.Report(new VideoUploadProgress.Sending(0, totalBytes, _rate));
            // The first tick fires one second after construction, then every second.
            _sampleTimer = new Timer(SampleTransferRate, null, SampleInterval, SampleInterval);
        }

        /// <summary>
        /// multipart partごとの送信位置を更新し、最新の全体送信bytesを報告します。
        /// </summary>
        public void Report(string partName, long position)
        {
            lock (_positions)
            {
                if (_disposed || _waitingReported)
                {
                    return;
                }

                if (_positions.TryGetValue(partName, out var currentPosition))
                {
                    // A part's position only moves forward, so a stale or repeated lower value
                    // cannot shrink the total.
                    _positions[partName] = Math.Max(currentPosition, position);
                }
                else
                {
                    // A negative first position counts as zero.
                    _positions[partName] = Math.Max(0, position);
                }

                // Clamped to the total; e.g. parts at 600 and 500 with a 1000-byte total give
                // 1000.
                var transferredBytes = Math.Min(_totalBytes, _positions.Values.Sum());
                var now = _stopwatch.Elapsed;

                // Reaching the total sends WaitingForResponse instead of a final Sending report,
                // and later Report and timer calls then return early.
                if (transferredBytes >= _totalBytes)
                {
                    ReportWaitingForResponseCore();
                    return;
                }

                if (_lastReportedAt != TimeSpan.MinValue && now - _lastReportedAt < ReportInterval)
                {
                    return;
                }

                _lastReportedAt = now;
                _progress?.Report(new VideoUploadProgress.Sending(transferredBytes, _totalBytes, _rate));
            }
        }

        /// <summary>
        /// 送信開始からレスポンス待ち開始までの経過時間を一度だけ報告します。
        /// </summary>
        public void ReportWaitingForResponse()
        {
            lock (_positions)
            {
                ReportWaitingForResponseCore();
            }
        }

        private void ReportWaitingForResponseCore()
        {
            if (_waitingReported)
            {
                return;
            }

            _waitingReported = true;
            // Only stops further ticks; Dispose still releases the timer.
            _sampleTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _progress?.Report(new VideoUploadProgress.WaitingForResponse(_totalBytes, _stopwatch.Elapsed));
        }

        private void SampleTransferRate(object state)
        {
            lock (_positions)
            {
                if (_disposed || _waitingReported)
                {
                    return;
                }

                var now = _stopwatch.Elapsed;
                var transferredBytes = Math.Min(_totalBytes, _positions.Values.Sum());
                _samples.Enqueue(new Sample(now, transferredBytes));

                // At least one sample is always kept; e.g. at 12 s the samples from 0 s and 1 s
                // are dropped, and the one from 2 s, exactly 10 s old, stays.
                while (_samples.Count > 1 && now - _samples.Peek().Elapsed > SpeedWindow)
                {
                    _samples.Dequeue();
                }

                _rate = CalculateTransferRate();
                // A timer report counts for throttling, so Report waits 250 ms after it.
                _lastReportedAt = now;
                _progress?.Report(new VideoUploadProgress.Sending(transferredBytes, _totalBytes, _rate));
            }
        }

        private UploadTransferRate CalculateTransferRate()
        {
            var oldest = _samples.Peek();
            var newest = _samples.Last();
            var duration = newest.Elapsed - oldest.Elapsed;

            if (duration < MinimumMeasurementDuration)
            {
                return new UploadTransferRate.Unavailable();
            }

            var deltaBytes = Math.Max(0, newest.Bytes - oldest.Bytes);
            // E.g. 5,000,000 bytes gained over 5 seconds gives 1,000,000 bytes per second.
            return new UploadTransferRate.Measured(deltaBytes / duration.TotalSeconds);
        }

        /// <summary>
        /// リソースを解放します。
        /// </summary>
        public void Dispose()
        {
            lock (_positions)
            {
                // Repeated calls do nothing.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _sampleTimer.Dispose();
            }
        }

        private sealed class Sample
        {
            public Sample(TimeSpan elapsed, long bytes)
            {
                Elapsed = elapsed;
                Bytes = bytes;
            }

            public TimeSpan Elapsed { get; }

            public long Bytes { get; }
        }
    }
}
