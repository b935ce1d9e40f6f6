/*
 * Backs a launcher window. Start opens a message window under the given service name and replaces
 * CaptureHistories whenever a CaptureHistoryUpdated message arrives. It then tells the resident
 * program that the launcher is ready, which prompts it to send the history. Capture buttons go to
 * the shell service with this launcher's origin and the Auto variant. Removing a history entry is
 * sent to the resident program as a message, so the list changes only when the next update comes
 * back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Reactive.Bindings;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.Service;
using Velretra.Messaging;
using CaptureHistory = Velretra.GyStation.Model.CaptureHistory.CaptureHistory;

namespace Velretra.GyStation.UI.ScreenLauncher
{
    /// <summary>
    /// A launcher (at the screen's edge, or beside the task tray): buttons that start the captures
    /// and the capture history, which the resident program sends to the launcher's message window
    /// when it changes and when the launcher asks for it at its start.
    /// </summary>
    public class ScreenLauncherViewModel : IDisposable
    {
        private readonly IShellService _shellService;
        private readonly IWindowMessageServiceFactory _windowMessageServiceFactory;
        /// <summary>
        /// Created in the constructor; messages reach the resident program only while its message
        /// window exists.
        /// </summary>
        private readonly IWindowMessageClient _windowMessageClientForStation;
        private readonly string _serviceName;
        private readonly LaunchOrigin _launchOrigin;
        /// <summary>
        /// Null until Start, which is why Dispose uses the null-conditional call.
        /// </summary>
        private IWindowMessageService _windowMessageService;

        public ScreenLauncherViewModel(IShellService shellService, IWindowMessageServiceFactory windowMessageServiceFactory, Func<string, IWindowMessageClient> windowMessageClientFactory, string serviceName, LaunchOrigin launchOrigin)
        {
            _shellService = shellService;
            _windowMessageServiceFactory = windowMessageServiceFactory;
            _windowMessageClientForStation = windowMessageClientFactory(MessagingConstants.ServiceNameForGyStation);
            _serviceName = serviceName;
            _launchOrigin = launchOrigin;
        }

        /// <summary>
        /// Starts as an empty list, so bindings never see null.
        /// </summary>
        public ReactiveProperty<List<CaptureHistory>> CaptureHistories { get; } = new ReactiveProperty<List<CaptureHistory>>(new List<CaptureHistory>());

        public void Start()
        {
            _windowMessageService = _windowMessageServiceFactory.Create(_serviceName);
            _windowMessageService.ControlMessageReceived += (_, message) =>
            {
                if (message.MessageType == ControlMessageType.CaptureHistoryUpdated)
                {
                    // Missing data becomes "", which Json.NET deserializes to null; that null, and
                    // the literal "null", both end up as an empty list.
                    CaptureHistories.Value = JsonConvert.DeserializeObject<List<CaptureHistory>>(message.Data ?? "") ?? new List<CaptureHistory>();
                }
            };
            // If the resident program's window is absent, this sends nothing and the list stays
            // empty until an update arrives.
            _windowMessageClientForStation.TrySendControlMessage(ControlMessageType.ScreenLauncherInitialized);
        }

        public void OnCaptureImageClick()
        {
            _shellService.LaunchVelretra(_launchOrigin, LaunchVariant.Auto);
        }

        public void OnCaptureGifClick()
        {
            _shellService.LaunchVelretraGif(_launchOrigin, LaunchVariant.Auto);
        }

        public void OnCaptureInstantReplayClick()
        {
            _shellService.LaunchInstantReplay(_launchOrigin, LaunchVariant.Auto);
        }

        public void OnCaptureHistoryClick(CaptureHistory history)
        {
            _shellService.OpenUrlInBrowser(history.VelretraURL);
        }

        public void OnRemoveCaptureHistoryClick(CaptureHistory history)
        {
            // When the resident program's window is gone, the removal is dropped and the entry
            // stays in the list.
            if (_windowMessageClientForStation.DoesWindowMessageServiceExist())
            {
                _windowMessageClientForStation.SendControlMessage(new ControlMessage(ControlMessageType.RemoveCaptureHistory, history.Id));
            }
        }

        public void Dispose()
        {
            _windowMessageService?.Dispose();
        }
    }
}
