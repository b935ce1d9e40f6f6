/*
 * Turns the capture session's current state and the two-press cancel into the texts, percent and
 * flags that the progress panel binds to. The constructor derives each public ReactiveProperty
 * from the session's CurrentState stream, the cancel stream, or both. All of them, with their
 * subscriptions, sit in one CompositeDisposable that Dispose releases. The commands pass straight
 * through to the session, except that Cancel reaches it only when the confirmation's Press reports
 * the confirming press. CopyProcessingDetails formats the current state, puts it on the clipboard
 * through the shell service, and hands the outcome message to a transient state with a
 * three-second duration.
 */
using System;
using System.Globalization;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Velretra.Data.Api;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Service;
using Velretra.VelretraGIF.Properties;
using Velretra.VelretraGIF.UI.Common;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// The progress panel once recording ends: what the session does and how far it got, why an
    /// upload failed with retry and exit, a cancel that takes two presses, and the processing details
    /// copied for support.
    /// </summary>
    public sealed class UploadProgressViewModel : IDisposable
    {
        /// <summary>
        /// The duration handed to _copyResult with each copy outcome message.
        /// </summary>
        static readonly TimeSpan CopyResultDuration = TimeSpan.FromSeconds(3);

        readonly ICaptureSession _captureSession;
        readonly IShellService _shellService;
        /// <summary>
        /// Tracks the two-press cancel; its stream drives StatusText, IsCancelVisible and both
        /// cancel texts, and the constructor dismisses it once processing ends.
        /// </summary>
        readonly CancelConfirmation _cancelConfirmation = new CancelConfirmation();
        readonly TransientState<string> _copyResult = new TransientState<string>("");
        /// <summary>
        /// Owns every reactive property and subscription made in the constructor, plus the cancel
        /// confirmation and the copy result, so one Dispose releases them all.
        /// </summary>
        readonly CompositeDisposable _disposables = new CompositeDisposable();

        public ReactiveProperty<string> StatusText { get; }

        /// <summary>
        /// The upload's speed and time left, or why it failed.
        /// </summary>
        public ReactiveProperty<string> DetailText { get; }

        /// <summary>
        /// Null while the step's length is unknown.
        /// </summary>
        public ReactiveProperty<int?> ProgressPercent { get; }

        public ReactiveProperty<bool> IsUploadFailed { get; }
        public ReactiveProperty<bool> IsCancelVisible { get; }
        public ReactiveProperty<string> CancelText { get; }
        public ReactiveProperty<string> CancelButtonText { get; }
        public ReactiveProperty<string> CopyResultText { get; }

        public UploadProgressViewModel(ICaptureSession captureSession, IShellService shellService)
        {
            _captureSession = captureSession;
            _shellService = shellService;
            _disposables.Add(_cancelConfirmation);
            _disposables.Add(_copyResult);
            // Each derived property subscribes to this stream separately; ObserveProperty pushes
            // the current state on subscribe, so the properties start from the session's present
            // step.
            var state = _captureSession.ObserveProperty(x => x.CurrentState);
            var cancel = _cancelConfirmation.AsObservable();
            // A Requested cancel overrides the state's own text; otherwise GetStatusText maps the
            // state, and CombineLatest recomputes whenever either stream changes.
            StatusText = state.CombineLatest(cancel, (s, c) => c == CancelInteraction.Requested ? Resources.VideoCancellingStatus : GetStatusText(s))
                .ToReactiveProperty().AddTo(_disposables);
            DetailText = state.Select(GetDetailText).ToReactiveProperty().AddTo(_disposables);
            ProgressPercent = state.Select(GetProgressPercent).ToReactiveProperty().AddTo(_disposables);
            IsUploadFailed = state.Select(s => s is CaptureSessionState.UploadFailed).ToReactiveProperty().AddTo(_disposables);
            // The cancel button shows only during the processing steps and hides once the cancel
            // is Requested, so it cannot be pressed again while Cancel awaits the session.
            IsCancelVisible = state.CombineLatest(cancel, (s, c) => IsProcessing(s) && c != CancelInteraction.Requested)
                .ToReactiveProperty().AddTo(_disposables);
            CancelText = cancel.Select(c => c == CancelInteraction.Confirming ? Resources.ConfirmCancelVideoProcessing : Resources.CancelVideoProcessing)
                .ToReactiveProperty().AddTo(_disposables);
            CancelButtonText = cancel.Select(c => c == CancelInteraction.Confirming ? Resources.ConfirmCancelVideoProcessingButton : Resources.CancelVideoProcessingButton)
                .ToReactiveProperty().AddTo(_disposables);
            CopyResultText = _copyResult.ToReactiveProperty().AddTo(_disposables);
            // A confirmation still pending when processing ends has nothing left to cancel.
            state.Where(s => !IsProcessing(s)).Subscribe(_ => _cancelConfirmation.DismissConfirmation()).AddTo(_disposables);
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }

        /// <summary>
        /// The first press asks for confirmation, a second one within CancelConfirmation's time
        /// cancels; the session then ends without uploading.
        /// </summary>
        public async Task Cancel()
        {
            // Press reports whether this press confirms; a first press only leaves the interaction
            // Confirming, which the two cancel texts reflect.
            if (_cancelConfirmation.Press())
            {
                await _captureSession.Cancel();
            }
        }

        public async Task RetryUpload()
        {
            await _captureSession.RetryUpload();
        }

        /// <summary>
        /// Gives up after a failed upload; the session removes the video it kept for a retry.
        /// </summary>
        public void ExitAfterUploadFailure()
        {
            _captureSession.FinishSession();
        }

        public async Task CopyProcessingDetails()
        {
            // The details are built from the state at the moment of the press, so they describe
            // the current step or failure.
            var details = ProcessingDiagnosticsFormatter.Format(_captureSession.CurrentState, _captureSession.IsTeams);
            var copied = await _shellService.SetClipboardText(details);
            // A clipboard that stays busy yields false, and the failure message is shown instead.
            _copyResult.Set(copied ? Resources.ProcessingDetailsCopied : Resources.ProcessingDetailsCopyFailed, CopyResultDuration);
        }

        /// <summary>
        /// These are the five steps between recording and the finished upload during which cancel
        /// is offered. UploadFailed is not among them, so a pending confirmation is dismissed when
        /// an upload fails.
        /// </summary>
        static bool IsProcessing(CaptureSessionState state)
        {
            return state is CaptureSessionState.RecordingFinalizing || state is CaptureSessionState.Encoding || state is CaptureSessionState.PreparingUpload
                || state is CaptureSessionState.Uploading || state is CaptureSessionState.WaitingForServer;
        }

        static string GetStatusText(CaptureSessionState state)
        {
            switch (state)
            {
                case CaptureSessionState.RecordingFinalizing _:
                    return Resources.VideoFinalizingStatus;
                case CaptureSessionState.Encoding _:
                    return Resources.VideoEncodingStatus;
                case CaptureSessionState.PreparingUpload _:
                    return Resources.VideoPreparingUploadStatus;
                case CaptureSessionState.Uploading _:
                    return Resources.VideoUploadingStatus;
                case CaptureSessionState.WaitingForServer _:
                    return Resources.VideoWaitingForServerStatus;
                case CaptureSessionState.UploadFailed _:
                    return Resources.VideoUploadFailedStatus;
                // States the panel has no step for get an empty status.
                default:
                    return "";
            }
        }

        static string GetDetailText(CaptureSessionState state)
        {
            switch (state)
            {
                // The guard requires a measured, positive rate, so no speed is shown before one is
                // known and the division below never divides by zero; such cases fall to the empty
                // default.
                case CaptureSessionState.Uploading uploading when uploading.Transfer.Rate is UploadTransferRate.Measured rate && rate.BytesPerSecond > 0:
                    var secondsLeft = (uploading.Transfer.TotalBytes - uploading.Transfer.TransferredBytes) / rate.BytesPerSecond;
                    // For 50,000,000 total bytes, 20,000,000 transferred and 3,000,000 bytes per
                    // second, this gives 10 seconds left and a speed of 3 (bytes divided by
                    // 1,000,000), formatted in the current culture.
                    return string.Format(CultureInfo.CurrentCulture, Resources.VideoUploadSpeedAndRemaining, rate.BytesPerSecond / 1000000, Math.Ceiling(secondsLeft));
                case CaptureSessionState.UploadFailed failed:
                    switch (failed.Failure)
                    {
                        case UploadFailure.ConnectionFailed _:
                            return Resources.VideoUploadConnectionFailed;
                        case UploadFailure.TimedOut _:
                            return Resources.VideoUploadTimedOut;
                        case UploadFailure.HttpStatus status:
                            // The numeric HTTP status code is placed in the rejection text.
                            return string.Format(Resources.VideoUploadRejected, (int)status.StatusCode);
                    }
                    // An unexpected failure is told by the processing details.
                    return "";
                default:
                    return "";
            }
        }

        static int? GetProgressPercent(CaptureSessionState state)
        {
            switch (state)
            {
                case CaptureSessionState.Encoding encoding:
                    return encoding.Percent;
                case CaptureSessionState.Uploading uploading:
                    // Multiplying before dividing keeps whole-number percents exact: 25,000,000 of
                    // 50,000,000 bytes gives 2,500,000,000 / 50,000,000 = 50. A zero total shows 0
                    // instead of dividing by zero.
                    return uploading.Transfer.TotalBytes > 0 ? (int)(uploading.Transfer.TransferredBytes * 100 / uploading.Transfer.TotalBytes) : 0;
                case CaptureSessionState.WaitingForServer _:
                    // Once every byte is sent, the bar stays full while the server finishes.
                    return 100;
                default:
                    // RecordingFinalizing, PreparingUpload and every other state have no measured
                    // length.
                    return null;
            }
        }
    }
}
