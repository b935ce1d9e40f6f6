/*
 * Starts a capture session. It runs two environment checks, then builds the session, its view
 * model and a capture window. In warmup mode it waits for a resume or abort control message, or
 * for the parent process to exit. It then prepares and shows the window, and in full-screen mode
 * it starts recording the monitor under the cursor. Open capture windows are tracked in a list, an
 * event fires when that list becomes empty, and FinishAllCaptureSession force-finishes every
 * window still tracked.
 */
using Velretra.Base.Utils;
using Velretra.Error;
using Velretra.VelretraGIF.Analytics;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.Capture.Camera;
using Velretra.VelretraGIF.UI.Init;
using Velretra.Messaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Velretra.VelretraGIF.UI.Capture
{
    public class CaptureSessionLauncher
    {
        /// <summary>
        /// Raised from a window's Closed handler whenever the tracked list drops to zero, so it can
        /// fire more than once over the launcher's life.
        /// </summary>
        public event EventHandler AllCaptureWindowClosed;
        /// <summary>
        /// Windows are added at launch and removed only by their own Closed handler.
        /// </summary>
        private readonly List<CaptureWindow> _captureWindows = new List<CaptureWindow>();
        
        private readonly CaptureSessionFactory _captureSessionFactory;
        private readonly CaptureSessionViewModelFactory _captureSessionViewModelFactory;
        private readonly VersionCheckHandler _versionCheckHandler;
        /// <summary>
        /// Invoked on every launch, so each launch gets a fresh check handler.
        /// </summary>
        private readonly Func<MediaFoundationCheckHandler> _mfCheckHandlerFactory;
        private readonly CameraWindowFactory _cameraWindowFactory;
        private readonly IWindowMessageServiceFactory _windowMessageServiceFactory;

        public CaptureSessionLauncher(
            CaptureSessionFactory captureSessionFactory, CaptureSessionViewModelFactory captureSessionViewModelFactory,
            VersionCheckHandler versionCheckHandler, Func<MediaFoundationCheckHandler> mfCheckHandlerFactory, 
            CameraWindowFactory cameraWindowFactory, IWindowMessageServiceFactory windowMessageServiceFactory)
        {
            _captureSessionFactory = captureSessionFactory;
            _captureSessionViewModelFactory = captureSessionViewModelFactory;
            _versionCheckHandler = versionCheckHandler;
            _mfCheckHandlerFactory = mfCheckHandlerFactory;
            _cameraWindowFactory = cameraWindowFactory;
            _windowMessageServiceFactory = windowMessageServiceFactory;
        }

        /// <summary>
        /// Returns Failed when a check reports Unsupported, before any window exists. Returns
        /// WarmupAborted when warmup ends without a resume, and Launched otherwise.
        /// </summary>
        public async Task<CaptureSessionLaunchResult> LaunchCaptureGifSession(CaptureOptions captureOptions)
        {
            var commandLineArgs = Environment.GetCommandLineArgs();
            // This origin comes from this process's own arguments; in warmup mode both it and the
            // options are replaced with values taken from the resume message.
            var launchOrigin = new AppLaunchOriginGuesser().Guess(commandLineArgs);

            if (_versionCheckHandler.CheckVersionAndAlertIfNeeded() == EnvironmentCheckResult.Unsupported)
            {
                return CaptureSessionLaunchResult.Failed;
            }
            // The checks run in order, so the Media Foundation check is skipped when the version
            // check already failed.
            if (_mfCheckHandlerFactory.Invoke().CheckAndAlertIfNeeded() == EnvironmentCheckResult.Unsupported)
            {
                return CaptureSessionLaunchResult.Failed;
            }

            var captureSession = _captureSessionFactory.Create(captureOptions.IsTeams);
            var captureSessionVM = _captureSessionViewModelFactory.Create(captureSession);

            var window = new CaptureWindow(captureSessionVM, _cameraWindowFactory);
            // The window is registered and its Closed handler attached before Show, so closing it
            // always updates the list.
            _captureWindows.Add(window);
            window.Closed += (o, e) =>
            {
                ErrorTrailLogger.AddTrail(nameof(CaptureSessionLauncher), "window.Closed event handler");
                _captureWindows.Remove(window);
                CheckIfAllCaptureWindowsRemoved();
            };

            if (captureOptions.IsWarmupMode)
            {
                // One token is shared by both waits and is cancelled as soon as either finishes.
                // The parent-exit wait then stops, and the message wait returns null and disposes
                // its service.
                using var cts = new CancellationTokenSource();
                var waitForResumeTask = WaitForWarmupResumeOrAbortMessage(captureOptions.IsTeams, cts.Token);
                var waitForParentExitTask = WaitForParentProcessExit(cts.Token);

                var doneTask = await Task.WhenAny(waitForResumeTask, waitForParentExitTask);
                cts.Cancel();
                
                // Awaiting the finished parent-exit task surfaces its outcome. A normal exit
                // becomes WarmupAborted, and a wrapped monitoring failure becomes Failed.
                if (doneTask == waitForParentExitTask)
                {
                    try
                    {
                        await waitForParentExitTask;
                        return CaptureSessionLaunchResult.WarmupAborted;
                    }
                    catch (ParentProcessMonitoringFailedException)
                    {
                        return CaptureSessionLaunchResult.Failed;
                    }
                }
                // Here the message wait won; null means an abort message arrived.
                commandLineArgs = await waitForResumeTask;
                if (commandLineArgs == null)
                {
                    return CaptureSessionLaunchResult.WarmupAborted;
                }

                // For example, resume data "a b" arrives as [exePath, "a", "b"] and is parsed just
                // like a shell launch.
                captureOptions = new CommandLineParser().Parse(commandLineArgs);
                launchOrigin = new AppLaunchOriginGuesser().Guess(commandLineArgs);
            }

            VideoAnalytics.SendAppLaunchEvent(launchOrigin);
            // Prepare runs before Show, so the view model is configured with the final,
            // post-warmup options.
            captureSessionVM.Prepare(launchOrigin, captureOptions.InvertOpenBrowser, captureOptions.IsFullScreenCaptureMode, captureOptions.RecordSystemAudioOverride, captureOptions.RecordMicAudioOverride);

            window.Show();

            if (captureOptions.IsFullScreenCaptureMode)
            {
                // Uses the screen whose bounds contain the cursor. If none does, the session is
                // cancelled and the launch reports Failed.
                var currentPoint = System.Windows.Forms.Cursor.Position;
                var currentScreen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(x => x.Bounds.Contains(currentPoint));
                if (currentScreen == null)
                {
                    ErrorTrailLogger.AddTrail(nameof(CaptureSessionLauncher), $"Calling {nameof(captureSession)}.{nameof(captureSession.Cancel)}() (IsFullScreenCaptureMode)" );
                    await captureSession.Cancel();
                    return CaptureSessionLaunchResult.Failed;
                }
                var currentScreenBounds = currentScreen.Bounds;
                // Covers the whole monitor at 1:1 scale; for example, a 1920x1080 monitor to the
                // right of a 1920-wide primary gives CaptureArea(1920, 0, 1920, 1080).
                var captureArea = new CaptureArea(currentScreenBounds.X, currentScreenBounds.Y, currentScreenBounds.Width, currentScreenBounds.Height, new Scale(1, 1));
                await captureSession.StartRecording(captureArea, waitForLatestContractInfo: true);
            }

            return CaptureSessionLaunchResult.Launched;
        }

        /// <summary>
        /// Cancellation is rethrown unchanged so the caller sees a normal stop. Any other error,
        /// such as a failed parent lookup or a missing process, is wrapped so the caller can tell a
        /// monitoring failure from a real exit.
        /// </summary>
        private async Task WaitForParentProcessExit(CancellationToken cancellationToken)
        {
            try
            {
                var parentId = ParentProcessUtil.GetParentProcessId();
                using var parentProcess = Process.GetProcessById(parentId);
                await parentProcess.WaitForExitAsync(cancelBehavior: ProcessExtensions.CancelBehavior.CancelWaiting, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ParentProcessMonitoringFailedException(e);
            }
        }

        /// <summary>
        /// Completes with full arguments on WarmupResume, or with null on WarmupAbort or
        /// cancellation. TrySetResult means only the first relevant message counts.
        /// </summary>
        private async Task<string[]?> WaitForWarmupResumeOrAbortMessage(bool isTeams, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<string[]?>();
            var serviceName = isTeams ? MessagingConstants.ServiceNameForVelretraTeamsVideo : MessagingConstants.ServiceNameForVelretraVideo;
            var messageService = _windowMessageServiceFactory.Create(serviceName);
            try
            {
                messageService.ControlMessageReceived += (_, msg) =>
                {
                    if (msg.MessageType == ControlMessageType.WarmupResume)
                    {
                        // Message data is split on single spaces; null data adds no arguments.
                        var args = msg.Data?.Split(' ') ?? Array.Empty<string>();
                        // Put the current exe's path in to be consistent with exe's launching by shell.
                        var fullArgs = new[] { Environment.GetCommandLineArgs().FirstOrDefault() ?? "" }.Concat(args).ToArray();
                        tcs.TrySetResult(fullArgs);
                    }
                    if (msg.MessageType == ControlMessageType.WarmupAbort)
                    {
                        tcs.TrySetResult(null);
                    }
                };
                // An infinite delay bound to the token turns cancellation into a task for WhenAny.
                // WhenAny returns that task without awaiting it, so no exception escapes here.
                var cancellationTask = Task.Delay(Timeout.Infinite, cancellationToken);
                var doneTask = await Task.WhenAny(tcs.Task, cancellationTask);
                if (doneTask == cancellationTask)
                {
                    return null;
                }
                return await tcs.Task;
            }
            finally
            {
                // Runs on every exit path, including cancellation, so the message service is
                // released once the wait ends.
                messageService?.Dispose();
            }
        }

        private void CheckIfAllCaptureWindowsRemoved()
        {
            if (_captureWindows.Count == 0)
            {
                AllCaptureWindowClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void FinishAllCaptureSession()
        {
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionLauncher), "FinishAllCaptureSession start");
            // Iterates a copy so that Closed handlers removing windows during the loop do not
            // change the list being enumerated.
            foreach (var window in new List<CaptureWindow>(_captureWindows))
            {
                window.ForceFinishCapture();
            }
            ErrorTrailLogger.AddTrail(nameof(CaptureSessionLauncher), "FinishAllCaptureSession end");
        }
    }

    /// <summary>
    /// Thrown only by WaitForParentProcessExit; LaunchCaptureGifSession catches it and reports
    /// Failed.
    /// </summary>
    [Serializable]
    class ParentProcessMonitoringFailedException : Exception
    {
        public ParentProcessMonitoringFailedException(Exception innerException) : base("Failed to monitor the parent process exit.", innerException)
        {
        }
    }
}
