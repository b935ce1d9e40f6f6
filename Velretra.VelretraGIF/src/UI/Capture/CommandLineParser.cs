using System;
using System.Collections.Generic;
using System.Linq;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// VelretraVideo.exe's command line. The tray program writes a launch origin switch (read by
    /// AppLaunchOriginGuesser), /invert_open_browser, /fullscreen and, for a start that waits to be
    /// resumed, /warmup; the video program's own mode change writes the audio overrides. Other
    /// arguments are ignored.
    /// </summary>
    public class CommandLineParser
    {
        internal const string InvertOpenBrowser = "/invert_open_browser";
        internal const string FullScreen = "/fullscreen";
        internal const string Warmup = "/warmup";
        internal const string SystemAudioOn = "/system_audio_on";
        internal const string SystemAudioOff = "/system_audio_off";
        internal const string MicAudioOn = "/mic_audio_on";
        internal const string MicAudioOff = "/mic_audio_off";

        /// <summary>
        /// The executable's path comes first, as in Environment.GetCommandLineArgs. The variant is
        /// the running program's (BuildConf.IsTeams).
        /// </summary>
        public CaptureOptions Parse(string[] argsWithExePathFirst)
        {
            var args = new HashSet<string>(argsWithExePathFirst.Skip(1), StringComparer.OrdinalIgnoreCase);
            return new CaptureOptions
            {
                IsTeams = BuildConf.IsTeams,
                InvertOpenBrowser = args.Contains(InvertOpenBrowser),
                IsFullScreenCaptureMode = args.Contains(FullScreen),
                IsWarmupMode = args.Contains(Warmup),
                RecordSystemAudioOverride = ReadOverride(args, SystemAudioOn, SystemAudioOff),
                RecordMicAudioOverride = ReadOverride(args, MicAudioOn, MicAudioOff),
            };
        }

        private static bool? ReadOverride(HashSet<string> args, string on, string off)
        {
            if (args.Contains(on))
            {
                return true;
            }
            return args.Contains(off) ? false : (bool?)null;
        }
    }
}
