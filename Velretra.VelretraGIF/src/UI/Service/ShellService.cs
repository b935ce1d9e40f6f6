using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Velretra.Base;
using Velretra.Base.Exceptions;
using Velretra.Base.Utils;
using Velretra.Messaging;
using Velretra.Messaging.Infrastructure;
using Velretra.UI.Common;
using Velretra.VelretraGIF.Model.Service;
using Velretra.VelretraGIF.UI.Capture;

namespace Velretra.VelretraGIF.UI.Service
{
    /// <summary>
    /// Launches the programs installed beside this one, in this program's variant (personal or
    /// Teams), as the tray program's ShellService does.
    /// </summary>
    public class ShellService : IShellService
    {
        private readonly IPathProvider _pathProvider;
        private readonly bool _isTeams;

        public ShellService(IPathProvider pathProvider, bool isTeams)
        {
            _pathProvider = pathProvider;
            _isTeams = isTeams;
        }

        public void LaunchVelretra()
        {
            Launch(_isTeams ? "VelretraTeams.exe" : "Gyazowin.exe", null);
        }

        /// <summary>
        /// The video program reads the two audio overrides with its CommandLineParser.
        /// </summary>
        public void LaunchVelretraGif(AudioRecordingSource audioRecordingSource)
        {
            var recordSystemAudio = audioRecordingSource == AudioRecordingSource.SystemAudio || audioRecordingSource == AudioRecordingSource.Both;
            var recordMicAudio = audioRecordingSource == AudioRecordingSource.MicAudio || audioRecordingSource == AudioRecordingSource.Both;
            Launch(_isTeams ? "VelretraTeamsVideo.exe" : "VelretraVideo.exe",
                (recordSystemAudio ? CommandLineParser.SystemAudioOn : CommandLineParser.SystemAudioOff) + " " +
                (recordMicAudio ? CommandLineParser.MicAudioOn : CommandLineParser.MicAudioOff));
        }

        public void LaunchInstantReplay()
        {
            Launch(_isTeams ? "VelretraTeamsReplay.exe" : "VelretraReplay.exe", null);
        }

        public void LaunchGyStationSetting()
        {
            Launch("GyStation.exe", "/option");
        }

        public async Task<bool> SetClipboardText(string text)
        {
            // Another program may hold the clipboard for a moment; the accessor retries.
            return await new ClipboardAccessor().SetClipboardTextRetrying(text);
        }

        public void OpenUrlInBrowser(string url, bool isAfterUpload = false)
        {
            if (!BrowserUrlValidator.IsAllowed(url))
            {
                return;
            }
            using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
            {
            }
        }

        /// <summary>
        /// Sent as the JSON that the tray program's BalloonMessage.Parse reads.
        /// </summary>
        public void SendBalloonMessage(string title, string message, string url, bool isTeams)
        {
            var client = new WindowMessageClient(MessagingConstants.ServiceNameForGyStation);
            if (!client.DoesWindowMessageServiceExist())
            {
                return;
            }
            var json = JsonConvert.SerializeObject(new { Title = title, Content = message, Url = url, FilePath = (string)null, IsTeams = isTeams, Option = (string)null });
            try
            {
                client.SendControlMessage(new ControlMessage(ControlMessageType.BalloonMessage, json));
            }
            catch (Exception e)
            {
                // As for the capture history, a notification that cannot be handed over is dropped.
                Console.WriteLine($"Failed to send the balloon message : {e.Message}");
            }
        }

        /// <summary>
        /// A missing program throws before anything starts.
        /// </summary>
        private void Launch(string exeName, string arguments)
        {
            var path = Path.Combine(_pathProvider.GetAssemblyContainingDirectory(), exeName);
            if (!File.Exists(path))
            {
                throw new RequiredFileNotFoundException(path);
            }
            using (Process.Start(new ProcessStartInfo(path, arguments ?? "") { UseShellExecute = true }))
            {
            }
        }
    }
}
