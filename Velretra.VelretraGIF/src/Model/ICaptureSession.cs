using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.Model;

/// <summary>
/// One video capture, from area selection through recording and upload; the views drive it.
/// </summary>
public interface ICaptureSession : INotifyPropertyChanged, IDisposable
{
    event EventHandler<EventArgs> MaxRecordingTimeExceeded;

    CaptureSessionState CurrentState { get; }
    TimeSpan ElapsedTime { get; }
    TimeSpan MaxRecordingTime { get; }
    SoundLevel SystemSoundLevel { get; }
    SoundLevel MicSoundLevel { get; }
    bool IsMicEnabledAutomatically { get; }
    bool IsTeams { get; }
    bool CanCancel { get; }
    bool CanFinishRecording { get; }
    IObservable<string> Error { get; }
    CaptureArea CaptureArea { get; }

    void Prepare(AppLaunchOrigin launchOrigin, bool? recordSystemAudioOverride, bool? recordMicAudioOverride);
    Task StartRecording(CaptureArea area, bool waitForLatestContractInfo);
    Task PauseRecording();
    void ResumeRecording();
    void ToggleSystemSound();
    void ToggleMicSound();

    /// <summary>
    /// An automatic change (auto) is not stored as the user's choice.
    /// </summary>
    void SetMicEnabled(bool isEnabled, bool auto);

    Task Cancel();
    Task RestartRecording();
    Task FinishRecording(bool openBrowser, bool isCameraUsed);
    Task RetryUpload();
    void FinishSession();
}
