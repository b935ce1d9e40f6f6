/*
 * Immutable description of a recorded video: format, path, size, scale, length, frame rate.
 */
using System;

namespace Velretra.VelretraGIF.Model.Capture;

public record VideoRecordingResult(
    VideoEncodingFormat Format,
    string FilePath,
    int Width,
    int Height,
    Scale Scale,
    TimeSpan Duration,
    double Fps);
