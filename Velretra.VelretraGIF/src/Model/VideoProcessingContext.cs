/*
 * Bundles the recorder choice, recorded format and recording length into one value.
 */
using System;
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.Model;

public sealed record VideoProcessingContext(
    RecorderSelection Recorder,
    VideoEncodingFormat RecordedFormat,
    TimeSpan RecordingDuration);
