using System;
using System.Collections.Generic;
using Velretra.Base.Exceptions;
using Velretra.GyStation.Model.App;
using Velretra.GyStation.Model.Service;
using Velretra.Messaging;

namespace Velretra.GyStation.UI.App.Video
{
    /// <summary>
    /// Keeps a video program waiting in warm-up mode for each installed variant, so a launch starts
    /// at once: the shell service's video launch is handed to the waiting program (WarmupResume
    /// with the launch switches) and the next one is warmed up. Stop ends the waiting programs
    /// (WarmupAbort).
    /// </summary>
    public class AggregateVideoWarmupProcessKeeper : IDisposable
    {
        private readonly IShellService _shellService;
        private readonly Dictionary<LaunchVariant, IWindowMessageClient> _clients = new Dictionary<LaunchVariant, IWindowMessageClient>();
        private bool _started;

        public AggregateVideoWarmupProcessKeeper(IShellService shellService, Func<string, IWindowMessageClient> windowMessageClientFactory, ClientType clientType)
        {
            _shellService = shellService;
            if (clientType != ClientType.Teams)
            {
                _clients[LaunchVariant.Personal] = windowMessageClientFactory(MessagingConstants.ServiceNameForVelretraVideo);
            }
            if (clientType != ClientType.Normal)
            {
                _clients[LaunchVariant.Teams] = windowMessageClientFactory(MessagingConstants.ServiceNameForVelretraTeamsVideo);
            }
        }

        public void Start()
        {
            if (_started)
            {
                return;
            }
            _started = true;
            _shellService.VelretraGifLaunching += OnVelretraGifLaunching;
            foreach (var variant in _clients.Keys)
            {
                WarmUp(variant);
            }
        }

        public void Stop()
        {
            if (!_started)
            {
                return;
            }
            _started = false;
            _shellService.VelretraGifLaunching -= OnVelretraGifLaunching;
            foreach (var client in _clients.Values)
            {
                // A program that is not (or no longer) waiting has no message window to tell.
                client.TrySendControlMessage(ControlMessageType.WarmupAbort);
            }
        }

        /// <summary>
        /// Replaces the waiting programs with new ones, which read the current settings.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        public void Dispose()
        {
            Stop();
        }

        private void OnVelretraGifLaunching(object sender, VelretraGifLaunchingEventArgs e)
        {
            // A program still getting ready has no message window yet; the launch then starts its
            // own program.
            if (e.Handled || !_clients.TryGetValue(e.Variant, out var client) || !client.DoesWindowMessageServiceExist())
            {
                return;
            }
            client.SendControlMessage(new ControlMessage(ControlMessageType.WarmupResume, e.Arguments));
            e.Handled = true;
            WarmUp(e.Variant);
        }

        private void WarmUp(LaunchVariant variant)
        {
            try
            {
                _shellService.LaunchVelretraGifWarmup(variant);
            }
            catch (RequiredFileNotFoundException)
            {
                // A variant installed without its video program has nothing to warm up.
            }
        }
    }
}
