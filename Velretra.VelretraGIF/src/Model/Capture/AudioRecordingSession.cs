/*
 * Records system and microphone audio to temporary MP3 files alongside a screen recording, and
 * reports each source's live level. SetupAudioSources must run first: it rebuilds the aggregate
 * recorder with one recorder per listed source, and it wires volume and state events into
 * SystemSoundLevel and MicSoundLevel, which raise PropertyChanged. The shared timestamp subject
 * carries the first screen-frame time from OnScreenRecordingStarted into the MP3 sinks.
 * FinishRecordingAsync or CancelRecording stops the aggregate recorder. Pause, resume, mute and
 * mic device changes can happen in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Velretra.Base;
using Velretra.VelretraGIF.Model.Audio;
using Velretra.VelretraGIF.UI.Capture.MicSound;
using Reactive.Bindings.Extensions;

namespace Velretra.VelretraGIF.Model.Capture;

public class AudioRecordingSession(IPathProvider pathProvider)
{
    /// <summary>
    /// Passed to every MP3 sink, for system audio and microphone alike.
    /// </summary>
    private static readonly int Mp3BitRate = 256;
    private readonly IPathProvider _pathProvider = pathProvider;
    private readonly AggregateAudioRecorder<MP3BufferSink> _audioRecorder = new();
    /// <summary>
    /// Kept apart from the aggregate recorder so the mic can be waited on and switched to another
    /// device.
    /// </summary>
    private MicRecorder<MP3BufferSink>? _currentMicRecorder;

    private readonly CompositeDisposable _disposables = new();
    /// <summary>
    /// A plain subject does not replay, so a sink only receives a timestamp published after that
    /// sink was created, and Take(1) keeps just the first one.
    /// </summary>
    private readonly Subject<System.TimeSpan> _initialFrameTimestampSubject = new();

    #region IPropertyChanged

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string name)
    {
        if (PropertyChanged == null)
            return;

        PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
    #endregion

    /// <summary>
    /// Remains Disabled until a recorder for that source is set up.
    /// </summary>
    private SoundLevel _systemSoundLevel = SoundLevel.Disabled.Instance;

    public SoundLevel SystemSoundLevel
    {
        get => _systemSoundLevel;
        private set
        {
            if (_systemSoundLevel == value) return;

            _systemSoundLevel = value;
            OnPropertyChanged(nameof(SystemSoundLevel));
        }
    }

    private SoundLevel _micSoundLevel = SoundLevel.Disabled.Instance;

    public SoundLevel MicSoundLevel
    {
        get => _micSoundLevel;
        private set
        {
            if (_micSoundLevel == value) return;

            _micSoundLevel = value;
            OnPropertyChanged(nameof(MicSoundLevel));
        }
    }

    #region AudioSources

    public void SetupAudioSources(Dictionary<AudioSource, bool> recordAudioSources,
        MicSoundDevice? selectedMicDevice = null)
    {
        // Earlier recorders are cleared first, so each call replaces the whole set; each
        // recorder's mute state comes from the dictionary value.
        _audioRecorder.ClearAllAudioRecorders();

        foreach (var pair in recordAudioSources)
        {
            var source = pair.Key;
            var enabled = pair.Value;
            switch (source)
            {
                case AudioSource.System:
                    // Each call of this factory creates a new temp-file sink plus a timestamp
                    // subscription held in _disposables.
                    var systemAudioRecorder = new AudioRecorder<MP3BufferSink>((waveFormat, audioSource) =>
                    {
                        var bufferSink = new MP3BufferSink(waveFormat, audioSource, Mp3BitRate,
                            _pathProvider.GetTempFilePath("mp3"));
                        _initialFrameTimestampSubject.Take(1)
                            .Subscribe(ts => bufferSink.SetInitialTimestamp(ts))
                            .AddTo(_disposables);
                        return bufferSink;
                    });
                    // A disabled source still gets a recorder, only muted, so
                    // UpdateAudioRecordingState can unmute it later.
                    systemAudioRecorder.SetMuted(!enabled);
                    SystemSoundLevel = SoundLevel.Low.Instance;
                    systemAudioRecorder.CurrentSoundVolumeChanged += (s, e) =>
                    {
                        // Once the source is Unavailable, volume updates stop changing its level,
                        // so the error stays visible. Otherwise a volume above 0.005 counts as
                        // High: 0.01 gives High and 0.003 gives Low.
                        if (SystemSoundLevel is SoundLevel.Unavailable)
                            return;
                        if (e.Volume > 0.005)
                            SystemSoundLevel = SoundLevel.High.Instance;
                        else
                            SystemSoundLevel = SoundLevel.Low.Instance;
                    };
                    systemAudioRecorder.StateUpdated += (s, e) =>
                    {
                        if (e.State.RecordingState is RecordingState.Unavailable unavailable)
                        {
                            SystemSoundLevel = new SoundLevel.Unavailable(unavailable.Error);
                        }
                    };
                    _audioRecorder.AddAudioRecorder(systemAudioRecorder);
                    break;
                case AudioSource.Mic:
                    // Passes the chosen device number, or null when no device is given.
                    _currentMicRecorder = new MicRecorder<MP3BufferSink>((waveFormat, audioSource) =>
                    {
                        // 保存すべき mp3 ファイルは、マイクのみ別のものを生成する必要がある
                        var micFilePath = _pathProvider.GetTempFilePath("mp3")
                            .Replace(".mp3", "_mic.mp3");
                        // A temp path ending in .mp3 becomes the same path ending in _mic.mp3, so
                        // it cannot clash with the system audio file.
                        var bufferSink = new MP3BufferSink(waveFormat, audioSource, Mp3BitRate, micFilePath);
                        _initialFrameTimestampSubject.Take(1)
                            .Subscribe(ts => bufferSink.SetInitialTimestamp(ts))
                            .AddTo(_disposables);
                        return bufferSink;
                    }, selectedMicDevice?.DeviceNumber);
                    _currentMicRecorder.SetMuted(!enabled);
                    MicSoundLevel = SoundLevel.Low.Instance;
                    _currentMicRecorder.CurrentSoundVolumeChanged += (s, e) =>
                    {
                        if (MicSoundLevel is SoundLevel.Unavailable)
                            return;
                        if (e.Volume > 0.005)
                            MicSoundLevel = SoundLevel.High.Instance;
                        else
                            MicSoundLevel = SoundLevel.Low.Instance;
                    };
                    _currentMicRecorder.StateUpdated += (s, e) =>
                    {
                        if (e.State.RecordingState is RecordingState.Unavailable unavailable)
                        {
                            MicSoundLevel = new SoundLevel.Unavailable(unavailable.Error);
                        }
                    };
                    _audioRecorder.AddAudioRecorder(_currentMicRecorder);
                    break;
                default:
                    // Recorders for entries already visited stay added when this throws.
                    throw new ArgumentException($"Unsupported source : {source}");
            }
        }
    }

    #endregion

    public void StartRecording()
    {
        _audioRecorder.StartRecording();
    }

    public void OnScreenRecordingStarted(System.TimeSpan initialFrameTimestamp)
    {
        // Handed to each sink created so far that has not yet received a timestamp.
        _initialFrameTimestampSubject.OnNext(initialFrameTimestamp);
    }

    /// <summary>
    /// マイクが有効な場合、録音が開始され、音声データが書き込まれるまで待機する
    /// タイムアウトした場合は false を返す（それでも録画は継続）
    /// </summary>
    public async Task<bool> WaitForMicRecordingReady(bool micEnabled, int timeoutMs = 3000)
    {
        if (!micEnabled || _currentMicRecorder == null)
            return true;

        var startTime = System.DateTime.UtcNow;

        // Polls every 50 ms until the mic is both recording and has written data; the default 3000
        // ms allows about 60 checks.
        while ((System.DateTime.UtcNow - startTime).TotalMilliseconds < timeoutMs)
        {
            if (_currentMicRecorder.IsRecording && _currentMicRecorder.HasWrittenAudioData)
            {
                return true;
            }

            await Task.Delay(50);
        }

        return false;
    }

    public void PauseRecording()
    {
        _audioRecorder.PauseRecording();
    }

    public void ResumeRecording()
    {
        _audioRecorder.ResumeRecording();
    }

    /// <summary>
    /// Stops and deletes the MP3 files already written; it does nothing when no recorder is
    /// running.
    /// </summary>
    public async Task CancelRecording()
    {
        if (_audioRecorder.IsRecordingAny)
        {
            // The property pattern also skips null entries. Delete errors are ignored so that each
            // remaining file is still tried.
            foreach (var sink in (await _audioRecorder.StopRecording()).Where(x => x is { IsAvailable: true }))
            {
                try
                {
                    System.IO.File.Delete(sink.OutputPath);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public async Task<AudioRecordingResult> FinishRecordingAsync()
    {
        // Null and unavailable sinks are dropped, so a source that produced no usable file ends up
        // with a null path.
        var recordingFileInfos = (await _audioRecorder.StopRecording())
            .Where(x => x != null)
            .ToList()
            .FindAll(stream => stream.IsAvailable);

        string? systemAudioFilePath = null;
        string? micAudioFilePath = null;

        // If a source appears more than once, the last one's path wins.
        foreach (var info in recordingFileInfos)
        {
            if (info.AudioSource == AudioSource.System)
            {
                systemAudioFilePath = info.OutputPath;
            }
            else if (info.AudioSource == AudioSource.Mic)
            {
                micAudioFilePath = info.OutputPath;
            }
        }

        return new AudioRecordingResult(systemAudioFilePath, micAudioFilePath);
    }

    public void UpdateAudioRecordingState(Dictionary<AudioSource, bool> audioRecordingStates)
    {
        foreach (var pair in audioRecordingStates)
        {
            var audioSource = pair.Key;
            // True in the dictionary means record, so it is inverted into the mute flag; sources
            // not listed are not touched here.
            var isMuted = !pair.Value;
            _audioRecorder.SetMuted(audioSource, isMuted);
        }
    }

    public async Task UpdateMicDevice(MicSoundDevice? selectedMicDevice, bool isEnabled)
    {
        // Does nothing when no microphone recorder has been set up.
        if (_currentMicRecorder == null)
        {
            return;
        }

        try
        {
            // The mute flag is reapplied after the switch. A failure from the device change
            // propagates unchanged and skips that step.
            await _currentMicRecorder.ChangeDevice(selectedMicDevice?.DeviceNumber);
            _currentMicRecorder.SetMuted(!isEnabled);
        }
        catch (Exception)
        {
            throw;
        }
    }
}
