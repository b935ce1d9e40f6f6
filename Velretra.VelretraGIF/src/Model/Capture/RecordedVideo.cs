/*
 * Describes a finished recording: the video file, its format, pixel size, scale, duration and
 * frame rate, plus optional separate audio files. The two audio paths stay settable after
 * construction. HasSystemAudio and HasMicAudio follow those paths and are true exactly when the
 * matching path is not null.
 */
using System;

namespace Velretra.VelretraGIF.Model.Capture;

public class RecordedVideo
{
    public VideoEncodingFormat Format { get; private set; }
    public string FilePath { get; private set; }

    /// <summary>
    /// Has value if the recording includes system audio.
    /// </summary>
    public string? SystemAudioFilePath { get; set; }

    /// <summary>
    /// Has value if the recording includes microphone audio.
    /// </summary>
    public string? MicAudioFilePath { get; set; }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public Scale Scale { get; private set; }
    public TimeSpan Duration { get; private set; }
    public double Fps { get; private set; }
    public bool HasSystemAudio => SystemAudioFilePath != null;
    public bool HasMicAudio => MicAudioFilePath != null;

    /// <summary>
    /// The audio paths are stored as given; passing null marks that audio source as absent.
    /// </summary>
    public RecordedVideo(VideoEncodingFormat format, string filePath, int width, int height, Scale scale,
        TimeSpan duration, double fps,
        string? systemAudioFilePath, string? micAudioFilePath)
    {
        Format = format;
        FilePath = filePath;
        Width = width;
        Height = height;
        Scale = scale;
        Duration = duration;
        Fps = fps;
        SystemAudioFilePath = systemAudioFilePath;
        MicAudioFilePath = micAudioFilePath;
    }
}
