/*
 * Records a rectangular screen area into a new temporary MP4 file, using a capture item for the
 * monitor that holds the area and a recorder prepared with an output size, bitrate and frame rate.
 * StartRecording picks the monitor, moves the area into that monitor's coordinates, opens the
 * file, prepares the recorder and starts it in the background. The recorder's elapsed callbacks
 * update the latest duration and post throttled ElapsedTime changes and MaxRecordingTimeExceeded
 * to the UI context captured at construction. FinishRecordingAsync or CancelRecording then cancel
 * the run, await the encode task and close the stream. PauseRecording and ResumeRecording work
 * only after StartRecording has set up the prepared recording.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Storage;
using Windows.Storage.Streams;
using Velretra.Base.Setting;
using Velretra.Base.Setting.Store;
using Velretra.Base;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding
{
    /// <summary>
    /// The fields below the constants hold one recording's state; StartRecording sets them and
    /// StopRecording tears down the token, the task and the stream.
    /// </summary>
    public class HardwareEncodingScreenRecorder : IScreenRecorder, INotifyPropertyChanged
    {
        /// <summary>
        /// Upper bound checked by LoadRecordingFrameRate; a stored rate above it is ignored rather
        /// than clamped.
        /// </summary>
        private const int MaxRecordingFrameRate = 120;

        public ScreenRecorderKind Kind => ScreenRecorderKind.RealtimeH264;

        public event EventHandler<EventArgs> MaxRecordingTimeExceeded;

        /// <summary>
        /// Lets ElapsedTime reach the UI at most once per 100 ms of elapsed time; StopRecording
        /// resets it so the next recording starts fresh.
        /// </summary>
        private readonly EventThrottler elapsedEventThrottler = new EventThrottler(TimeSpan.FromMilliseconds(100));
        private TimeSpan _elapsedTime = TimeSpan.Zero;
        /// <summary>
        /// TimeSpan is a struct and cannot be marked volatile, so it is wrapped in a reference that
        /// HandleOnElapsed replaces and StopRecording reads.
        /// </summary>
        private volatile TimeSpanHolder _latestElapsedTime = new TimeSpanHolder(TimeSpan.Zero);
        private readonly ISettingStore _settingStore;
        private readonly IPathProvider _pathProvider;
        private readonly SynchronizationContext _uiContext;
        private CaptureArea _captureArea = null;
        private string _outputPath = null;
        private uint? _recordingFrameRate = null;
        private IRandomAccessStream _outputStream = null;
        private CancellationTokenSource _cancellationTokenSource = null;
        private PreparedRecording _preparedRecording = null;
        private Task _encodeTask = null;

        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged == null)
                return;
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public bool IsRecording { get; private set; } = false;
        /// <summary>
        /// Assigned only through posts to the UI context, so PropertyChanged is raised there, and
        /// only when the value actually changes.
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get { return _elapsedTime; }
            set
            {
                if (_elapsedTime == value)
                    return;
                _elapsedTime = value;
                OnPropertyChanged(nameof(ElapsedTime));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public HardwareEncodingScreenRecorder(ISettingStore settingStore, IPathProvider pathProvider)
        {
            _settingStore = settingStore;
            _pathProvider = pathProvider;
            // The context present at construction becomes the target for every UI notification;
            // without one the recorder refuses to be built.
            _uiContext = SynchronizationContext.Current;
            if (_uiContext == null)
            {
                throw new InvalidOperationException("Expected to be called in UI thread");
            }
        }

        /// <summary>
        /// Relies on StartRecording having run, because StopRecording awaits the encode task and
        /// disposes the output stream it set.
        /// </summary>
        public async Task CancelRecording()
        {
            await StopRecording();
            // The file is deleted, so a restart within the same second can create its path anew.
            System.IO.File.Delete(_outputPath);

            IsRecording = false;
        }

        public async Task<TimeSpan> StartRecording(CaptureArea area, TimeSpan maxRecordingTime)
        {
            _captureArea = area;
            var capturedMonitor = FindCapturedMonitor(MonitorEnumerationHelper.GetMonitors(), area);
            var captureItem = CaptureHelper.CreateItemForMonitor(capturedMonitor.Hmon);
            // Converts screen coordinates to monitor-relative ones, e.g. area X 2000 on a monitor
            // starting at X 1920 gives X 80.
            var areaInsideCapturedMonitor = new CaptureArea(
                x: area.X - (int)capturedMonitor.MonitorArea.X,
                y: area.Y - (int)capturedMonitor.MonitorArea.Y,
                width: area.Width,
                height: area.Height,
                scale: area.Scale);
            _outputPath = _pathProvider.GetTempFilePath("mp4");
            // CreateNew makes opening fail if a file already exists at the path.
            _outputStream = await FileRandomAccessStream.OpenAsync(_outputPath, FileAccessMode.ReadWrite, StorageOpenOptions.None, FileOpenDisposition.CreateNew);
            var recordingFrameRate = LoadRecordingFrameRate();
            var outputSize = CalcOutputSize(areaInsideCapturedMonitor);
            uint outputBitrate = BitrateCalculator.CalculateBitrate(outputSize, recordingFrameRate);
            _preparedRecording = await new CaptureItemRecorder(
                Direct3D11Helpers.CreateDevice(),
                captureItem,
                areaInsideCapturedMonitor)
                .Prepare(_outputStream, outputSize, outputBitrate, recordingFrameRate);
            // The lambda captures maxRecordingTime, so each elapsed report is compared with this
            // call's limit.
            _preparedRecording.OnElapsed += (sender, e) => HandleOnElapsed(e.ElapsedPeriod, maxRecordingTime);
            _recordingFrameRate = recordingFrameRate;

            _cancellationTokenSource = new CancellationTokenSource();
            // The returned encode task is kept so StopRecording can wait for encoding to finish
            // before the stream is closed.
            var (elapsed, encodeTask) = await _preparedRecording.RunInBackground(_cancellationTokenSource.Token);
            _encodeTask = encodeTask;
            IsRecording = true;
            return elapsed;
        }

        private uint LoadRecordingFrameRate()
        {
            var settingValue = _settingStore.LoadVideoFrameRate();
            // A missing value, or one outside 1 to 120, falls back to 30 fps.
            if (!settingValue.HasValue || settingValue.Value <= 0 || settingValue.Value > MaxRecordingFrameRate)
                return DefaultSetting.VideoFrameRate;
            return (uint)settingValue.Value;
        }

        /// <summary>
        /// Chooses the monitor whose rectangle overlaps the area most, then demands that it fully
        /// contains the area. With monitors at (0,0,1920,1080) and (1920,0,1920,1080) and a 100x100
        /// area at X 1900, the overlaps are 2000 and 8000, so the second wins but does not contain
        /// it, and an ArgumentException is thrown. No overlap gives an empty intersection of area
        /// 0.
        /// </summary>
        private MonitorInfo FindCapturedMonitor(IEnumerable<MonitorInfo> monitors, CaptureArea area)
        {
            var monitorList = monitors.ToList();
            var captureAreaRect = new Rectangle { X = area.X, Y = area.Y, Width = area.Width, Height = area.Height };
            var monitorRects = monitors.Select(x => new Rectangle
            {
                X = (int)x.MonitorArea.X,
                Y = (int)x.MonitorArea.Y,
                Width = (int)x.MonitorArea.Width,
                Height = (int)x.MonitorArea.Height
            }).ToList();
            var intersectingMonitorIndex = monitorRects
                .Select(x => Rectangle.Intersect(x, captureAreaRect))
                .Select(x => x.Width * x.Height).Select((i, index) => new { Area = i, Index = index })
                .OrderByDescending(x => x.Area).First().Index;
            var intersectingMonitorRect = monitorRects[intersectingMonitorIndex];
            if (!intersectingMonitorRect.Contains(captureAreaRect))
            {
                throw new ArgumentException("CaptureArea must be within the monitor area.");
            }
            return monitorList[intersectingMonitorIndex];
        }

        /// <summary>
        /// For a taller-than-wide area the Swapped form of the resolution setting is passed, so the
        /// limit's orientation follows the area's.
        /// </summary>
        private SizeInt32 CalcOutputSize(CaptureArea captureArea)
        {
            var setting = _settingStore.LoadGifMovieResolution() ?? DefaultSetting.GifMaxMovieResolution;
            var calculator = new VideoSizeCalculator();
            calculator.Calculate(captureArea.Width, captureArea.Height,
                (captureArea.Width >= captureArea.Height ? setting : setting.Swapped).Width,
                (captureArea.Width >= captureArea.Height ? setting : setting.Swapped).Height, out var outputWidth,
                out var outputHeight);
            return new SizeInt32
            {
                Width = outputWidth,
                Height = outputHeight,
            };
        }

        /// <summary>
        /// Every report updates the latest duration, but only throttled ones reach ElapsedTime. The
        /// limit event is posted on each report at or past maxRecordingTime, so it can fire
        /// repeatedly until the recording is stopped.
        /// </summary>
        private void HandleOnElapsed(TimeSpan elapsedTime, TimeSpan maxRecordingTime)
        {
            _latestElapsedTime = new TimeSpanHolder(elapsedTime);
            if (elapsedEventThrottler.ShouldInvoke(elapsedTime))
            {
                _uiContext.Post(_ => ElapsedTime = elapsedTime, null);
            }
            if (elapsedTime >= maxRecordingTime)
            {
                _uiContext.Post(_ => MaxRecordingTimeExceeded?.Invoke(this, EventArgs.Empty), null);
            }
        }

        private uint EnsureEven(uint number)
        {
            if (number % 2 == 0)
                return number;
            return number + 1;
        }

        /// <summary>
        /// Cancels first so the background run can end, then waits for the encode task and flushes
        /// before disposing, so the stream is not closed under a running encoder.
        /// </summary>
        private async Task<TimeSpan> StopRecording()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            // Read before awaiting, so the duration is the last one reported when the stop began.
            var duration = _latestElapsedTime.TimeSpan;
            await _encodeTask;
            await _outputStream.FlushAsync();
            _outputStream.Dispose();
            elapsedEventThrottler.Reset();
            return duration;
        }

        public async Task<VideoRecordingResult> FinishRecordingAsync()
        {
            // Cleared before stopping, so a cancel while finishing does not stop a second time.
            IsRecording = false;
            var duration = await StopRecording();

            // Reports the capture area's size and scale rather than the encoded output size; the
            // frame rate must have been stored by StartRecording.
            return new VideoRecordingResult(VideoEncodingFormat.Mp4, _outputPath, _captureArea.Width, _captureArea.Height, _captureArea.Scale, duration, (double)_recordingFrameRate.Value);
        }

        /// <summary>
        /// Forwards to the prepared recording, which exists only after StartRecording.
        /// </summary>
        public async Task PauseRecording()
        {
            await _preparedRecording.Pause();
        }

        public void ResumeRecording()
        {
            _preparedRecording.Resume();
        }
    }

    /// <summary>
    /// Monitor description whose MonitorArea drives monitor selection and the offset, and whose
    /// Hmon creates the capture item.
    /// </summary>
    class MonitorInfo
    {
        public bool IsPrimary { get; set; }
        public System.Numerics.Vector2 ScreenSize { get; set; }
        public Rect MonitorArea { get; set; }
        public Rect WorkArea { get; set; }
        public String DeviceName { get; set; }
        public IntPtr Hmon { get; set; }
    }
}
