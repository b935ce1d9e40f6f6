/*
 * Decides at startup whether to open the auto-recording window, and opens it if so. It guesses the
 * launch origin from the command-line arguments, then runs the version check and the Media
 * Foundation check in that order; either one may alert, and an Unsupported result stops the
 * launch. If the replay window-message service already exists, the running window is asked to come
 * to the top and no second window opens. Otherwise a view model is built from the Teams flag and
 * the origin, then bound to a new window and shown. The method returns true only when a window was
 * shown.
 */
using System;
using System.Threading;
using Velretra.VelretraGIF.Model;
using Velretra.VelretraGIF.UI.Init;
using Velretra.Messaging;

namespace Velretra.VelretraGIF.UI.AutoRecording
{
    public class AutoRecordingLauncher
    {

        private readonly AutoRecordingViewModelFactory _viewModelFactory;
        private readonly VersionCheckHandler _versionCheckHandler;
        /// <summary>
        /// Called on each launch, and only after the version check passes, so each launch gets a
        /// fresh Media Foundation handler.
        /// </summary>
        private readonly Func<MediaFoundationCheckHandler> _mfCheckHandlerFactory;
        private readonly IWindowMessageClient _windowMessageClient;

        public AutoRecordingLauncher(AutoRecordingViewModelFactory viewModelFactory,
            VersionCheckHandler versionCheckHandler,
            Func<MediaFoundationCheckHandler> mfCheckHandlerFactory, 
            Func<string, IWindowMessageClient>windowMessageClientFactory)
        {
            _viewModelFactory = viewModelFactory;
            _versionCheckHandler = versionCheckHandler;
            _mfCheckHandlerFactory = mfCheckHandlerFactory;
            // The client is bound once, here, to the replay service name that
            // AutoRecordingViewModel.Initialize registers. Every later existence check and control
            // message uses this same name.
            _windowMessageClient = windowMessageClientFactory(MessagingConstants.ServiceNameForVelretraReplay);
        }

        public bool LaunchAutoRecording(InstantReplayCaptureOptions captureOptions)
        {
            var guesser = new AppLaunchOriginGuesser();
            var launchOrigin = guesser.Guess(Environment.GetCommandLineArgs());

            if (_versionCheckHandler.CheckVersionAndAlertIfNeeded() == EnvironmentCheckResult.Unsupported)
            {
                return false;    
            }

            if (_mfCheckHandlerFactory().CheckAndAlertIfNeeded() == EnvironmentCheckResult.Unsupported)
            {
                return false;
            }

            if (_windowMessageClient.DoesWindowMessageServiceExist())
            {
                // Blocks the calling thread for one second before the existing instance is told to
                // make itself topmost.
                Thread.Sleep(1000);
                _windowMessageClient.SendControlMessage(new ControlMessage(ControlMessageType.MakeInstantReplayTopMost));
                return false;
            }

            var autoRecordingViewModel = _viewModelFactory.Create(captureOptions.IsTeams, launchOrigin);
            var autoRecordingWindow = new AutoRecordingWindow();
            autoRecordingWindow.DataContext = autoRecordingViewModel;
            // When RunBackground is set, the window is shown without being activated, so it does
            // not take focus.
            autoRecordingWindow.ShowActivated = !captureOptions.RunBackground;
            autoRecordingWindow.Show();
            
            return true;
        }
    }
}
