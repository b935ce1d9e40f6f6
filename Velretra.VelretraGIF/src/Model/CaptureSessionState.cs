/*
 * Models each stage a capture session can be in as a closed set of nested records, from area
 * selection through recording, encoding and upload to finish. The states from encoding onward
 * carry the VideoProcessingContext, so consumers can pattern-match on the state type and read the
 * data that stage needs. Record equality makes two states with equal values compare equal.
 */
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.Model;

public abstract record CaptureSessionState
{
    /// <summary>
    /// The private constructor means only these nested records can derive, so a switch over them
    /// can treat this list as complete.
    /// </summary>
    private CaptureSessionState()
    {
    }

    public sealed record WatingForAreaSelect : CaptureSessionState;

    public sealed record StartingRecording : CaptureSessionState;

    public sealed record Recording : CaptureSessionState;

    public sealed record RecordingPaused : CaptureSessionState;

    public sealed record RecordingPausing : CaptureSessionState;

    public sealed record RecordingFinalizing(RecorderSelection Recorder) : CaptureSessionState;

    public sealed record RecordingCancelling : CaptureSessionState;

    public sealed record RecordingRestarting : CaptureSessionState;

    /// <summary>
    /// Percent is a plain int, and no range is enforced here.
    /// </summary>
    public sealed record Encoding(VideoProcessingContext Context, int Percent) : CaptureSessionState;

    public sealed record PreparingUpload(VideoProcessingContext Context) : CaptureSessionState;

    public sealed record Uploading(VideoProcessingContext Context,
                                                  Velretra.Data.Api.VideoUploadProgress.Sending Transfer) : CaptureSessionState;

    public sealed record WaitingForServer(VideoProcessingContext Context,
                                                         Velretra.Data.Api.VideoUploadProgress.WaitingForResponse Transfer) : CaptureSessionState;

    /// <summary>
    /// Holds the last progress report, file sizes and per-attempt diagnostics alongside the failure
    /// itself.
    /// </summary>
    public sealed record UploadFailed(VideoProcessingContext Context,
                                                     UploadFailure Failure,
                                                     Velretra.Data.Api.VideoUploadProgress LastProgress,
                                                     UploadFileSizes FileSizes,
                                                     System.Collections.Generic.IReadOnlyList<UploadAttemptDiagnostic> Attempts) : CaptureSessionState;

    public sealed record WatingForFinish(Velretra.Model.ImageUrl ImageUrl,
                                         bool OpenBrowser,
                                         bool CopyURLToClipboard,
                                         Velretra.Base.Setting.CopyURLFormat CopyURLFormat,
                                         VideoProcessingContext Context) : CaptureSessionState;

    public sealed record Exit : CaptureSessionState;
}
