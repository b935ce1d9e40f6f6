using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture;

/// <summary>
/// Records the screen area to a video file; ElapsedTime changes are raised through PropertyChanged.
/// </summary>
public interface IScreenRecorder : INotifyPropertyChanged
{
    ScreenRecorderKind Kind { get; }
    event EventHandler<EventArgs> MaxRecordingTimeExceeded;
    bool IsRecording { get; }
    TimeSpan ElapsedTime { get; }

    /// <summary>
    /// Returns the first frame's timestamp on the PerformanceCounterUtil clock.
    /// </summary>
    Task<TimeSpan> StartRecording(CaptureArea area, TimeSpan maxRecordingTime);

    Task PauseRecording();
    void ResumeRecording();
    Task CancelRecording();
    Task<VideoRecordingResult> FinishRecordingAsync();
}
