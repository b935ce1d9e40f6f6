/*
 * Builds a plain-text diagnostics report for a capture session state, one "Key: value" entry per
 * list item, joined with the platform newline at the end. Format first pulls a processing context
 * from whichever states carry one and resolves the recorder choice. It then writes app and OS
 * lines and adds detail specific to the state. The private helpers append two-space-indented
 * sub-lines for file sizes and multiline exception text into the same list, so their output nests
 * under the heading written just before each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Velretra.Data.Api;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Capture;

namespace Velretra.VelretraGIF.UI.Capture
{
    internal static class ProcessingDiagnosticsFormatter
    {
        public static string Format(CaptureSessionState state, bool isTeams)
        {
            VideoProcessingContext context;
            // States not matched here, such as RecordingFinalizing, leave context null, which
            // later skips the RecordedFormat and duration lines.
            switch (state)
            {
                case CaptureSessionState.Encoding encoding:
                    context = encoding.Context;
                    break;
                case CaptureSessionState.PreparingUpload preparing:
                    context = preparing.Context;
                    break;
                case CaptureSessionState.Uploading uploadingState:
                    context = uploadingState.Context;
                    break;
                case CaptureSessionState.WaitingForServer waitingState:
                    context = waitingState.Context;
                    break;
                case CaptureSessionState.UploadFailed failedState:
                    context = failedState.Context;
                    break;
                case CaptureSessionState.WatingForFinish finished:
                    context = finished.Context;
                    break;
                default:
                    context = null;
                    break;
            }

            // The context's recorder is used first; the RecordingFinalizing recorder is used only
            // when there is no context or its Recorder is null. If neither yields one, the switch
            // below writes "Unknown".
            var recorder = context?.Recorder ?? (state as CaptureSessionState.RecordingFinalizing)?.Recorder;

            string recorderText;
            switch (recorder)
            {
                case RecorderSelection.NormallySelected normal:
                    recorderText = normal.Kind.ToString();
                    break;
                case RecorderSelection.Fallback fallback:
                    // Produces text shaped like "To (fallback from From: Reason)", so both
                    // recorder kinds and the reason for the switch appear on one line.
                    recorderText = string.Format("{0} (fallback from {1}: {2})", fallback.To, fallback.From, fallback.Reason);
                    break;
                default:
                    recorderText = "Unknown";
                    break;
            }

            // state must be non-null, because the Stage line calls GetType on it; the Stage value
            // is the runtime type's short name, such as "Uploading".
            var lines = new List<string>
            {
                string.Format("AppVersion: {0}", typeof(ProcessingDiagnosticsFormatter).Assembly.GetName().Version),
                "AppVariant: " + (isTeams ? "Teams" : "Personal"),
                "OSVersion: " + Environment.OSVersion.VersionString,
                "OSArchitecture: " + (Environment.Is64BitOperatingSystem ? "x64" : "x86"),
                "ProcessArchitecture: " + (Environment.Is64BitProcess ? "x64" : "x86"),
                "Stage: " + state.GetType().Name,
                "Recorder: " + recorderText
            };

            if (context != null)
            {
                lines.Add(string.Format("RecordedFormat: {0}", context.RecordedFormat));
                // The "0.###" format keeps up to three decimals and drops trailing zeros, so
                // 12.3456 seconds becomes "12.346" and 5 seconds becomes "5", the same under any
                // locale.
                lines.Add("RecordingDurationSeconds: " + context.RecordingDuration.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture));
            }

            switch (state)
            {
                case CaptureSessionState.Uploading uploading:
                    lines.Add(string.Format("TransferredBytes: {0}", uploading.Transfer.TransferredBytes));
                    lines.Add(string.Format("TotalBytes: {0}", uploading.Transfer.TotalBytes));
                    switch (uploading.Transfer.Rate)
                    {
                        case UploadTransferRate.Measured measuredRate:
                            // The "0" format rounds to whole bytes per second, so 1536.6 becomes
                            // "1537".
                            lines.Add("TransferSpeedBytesPerSecond: " + measuredRate.BytesPerSecond.ToString("0", CultureInfo.InvariantCulture));
                            break;
                        case UploadTransferRate.Unavailable _:
                            lines.Add("TransferSpeedBytesPerSecond: Unavailable");
                            break;
                        default:
                            lines.Add("TransferSpeedBytesPerSecond: Unknown");
                            break;
                    }
                    break;
                case CaptureSessionState.WaitingForServer waiting:
                    // In this state the transferred count is written from TotalBytes, so both
                    // lines show the same number.
                    lines.Add(string.Format("TransferredBytes: {0}", waiting.Transfer.TotalBytes));
                    lines.Add(string.Format("TotalBytes: {0}", waiting.Transfer.TotalBytes));
                    lines.Add("TransferDurationSeconds: " + waiting.Transfer.TransferDuration.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture));
                    break;
                case CaptureSessionState.UploadFailed failed:
                    // Every failure writes its type name; only HttpStatus and Unexpected failures
                    // add a further detail line.
                    lines.Add("Failure: " + failed.Failure.GetType().Name);
                    if (failed.Failure is UploadFailure.HttpStatus status)
                    {
                        // The cast writes the numeric code, such as 503, rather than the enum
                        // member name.
                        lines.Add(string.Format("HttpStatus: {0}", (int)status.StatusCode));
                    }
                    else if (failed.Failure is UploadFailure.Unexpected unexpected)
                    {
                        AddMultilineDiagnostic(lines, "Failure.Exception", unexpected.ExceptionDetails);
                    }
                    // The indented lines that follow nest under this heading, and the total is
                    // computed separately from the three per-file lines.
                    lines.Add("UploadFiles:");
                    AddUploadFileSizeDiagnostic(lines, "VideoBytes", failed.FileSizes.Video);
                    AddUploadFileSizeDiagnostic(lines, "SystemAudioBytes", failed.FileSizes.SystemAudio);
                    AddUploadFileSizeDiagnostic(lines, "MicrophoneAudioBytes", failed.FileSizes.MicrophoneAudio);
                    lines.Add("  TotalBytes: " + FormatTotalUploadFileSize(failed.FileSizes));
                    lines.Add("Transfer:");
                    // A LastProgress of any other kind, or null, adds nothing, which leaves the
                    // "Transfer:" heading with no lines under it.
                    switch (failed.LastProgress)
                    {
                        case VideoUploadProgress.Sending sending:
                            lines.Add(string.Format("  TransferredBytes: {0}", sending.TransferredBytes));
                            lines.Add(string.Format("  ExpectedBytes: {0}", sending.TotalBytes));
                            break;
                        case VideoUploadProgress.WaitingForResponse waitingForResponse:
                            lines.Add(string.Format("  TransferredBytes: {0}", waitingForResponse.TotalBytes));
                            lines.Add(string.Format("  ExpectedBytes: {0}", waitingForResponse.TotalBytes));
                            lines.Add("  TransferDurationSeconds: " + waitingForResponse.TransferDuration.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture));
                            break;
                    }
                    lines.Add(string.Format("UploadAttemptCount: {0}", failed.Attempts.Count));
                    foreach (var attempt in failed.Attempts)
                    {
                        // An attempt numbered 2 produces keys such as "Attempt2.UseIeProxyConfig"
                        // and "Attempt2.Exception".
                        var prefix = string.Format("Attempt{0}", attempt.AttemptNumber);
                        lines.Add(string.Format("{0}.UseIeProxyConfig: {1}", prefix, attempt.UseIeProxyConfig));
                        AddMultilineDiagnostic(lines, prefix + ".Exception", attempt.ExceptionDetails);
                        lines.Add(prefix + ".HResults: " + attempt.HResultChain);
                        // The optional network fields are left out when null or empty rather than
                        // written blank, while the HResults line is always written.
                        if (!string.IsNullOrEmpty(attempt.WebExceptionStatus))
                        {
                            lines.Add(prefix + ".WebExceptionStatus: " + attempt.WebExceptionStatus);
                        }
                        if (!string.IsNullOrEmpty(attempt.SocketErrorCode))
                        {
                            lines.Add(prefix + ".SocketErrorCode: " + attempt.SocketErrorCode);
                        }
                    }
                    break;
            }

            // Lines are joined without a trailing newline.
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Maps each size variant to text and adds it as an indented line; a null or unrecognised
        /// size falls to the default and reads "Unknown".
        /// </summary>
        private static void AddUploadFileSizeDiagnostic(List<string> lines, string name, UploadFileSize size)
        {
            string value;
            switch (size)
            {
                case UploadFileSize.Measured measured:
                    value = measured.Bytes.ToString(CultureInfo.InvariantCulture);
                    break;
                case UploadFileSize.NotAttached _:
                    value = "NotAttached";
                    break;
                case UploadFileSize.Unavailable unavailable:
                    value = "Unavailable (" + unavailable.Reason + ")";
                    break;
                default:
                    value = "Unknown";
                    break;
            }

            lines.Add("  " + name + ": " + value);
        }

        private static string FormatTotalUploadFileSize(UploadFileSizes sizes)
        {
            var items = new[] { sizes.Video, sizes.SystemAudio, sizes.MicrophoneAudio };
            // Any Unavailable entry makes the whole total unavailable, and the reason reported is
            // that of the first such entry in the order Video, SystemAudio, MicrophoneAudio.
            var unavailable = Array.Find(items, size => size is UploadFileSize.Unavailable) as UploadFileSize.Unavailable;
            if (unavailable != null)
            {
                return "Unavailable (" + unavailable.Reason + ")";
            }

            // NotAttached and any other non-measured entry count as zero, so Video 1000,
            // SystemAudio NotAttached and MicrophoneAudio 250 total "1250".
            return items.Sum(size =>
            {
                switch (size)
                {
                    case UploadFileSize.Measured measured:
                        return measured.Bytes;
                    default:
                        return 0L;
                }
            }).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the key as a heading and each line of the value indented beneath it, writing
        /// "Unavailable" when the value is null, empty or whitespace.
        /// </summary>
        private static void AddMultilineDiagnostic(List<string> lines, string key, string value)
        {
            lines.Add(key + ":");
            if (string.IsNullOrWhiteSpace(value))
            {
                lines.Add("  Unavailable");
                return;
            }

            // "\r\n" is listed first so that a CRLF pair splits once instead of leaving an empty
            // line between "\r" and "\n". StringSplitOptions.None keeps blank lines, including an
            // empty last entry when the value ends with a line break.
            foreach (var line in value.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                lines.Add("  " + line);
            }
        }
    }
}
