/*
 * Lists the control commands exchanged between processes and maps each one to a window message
 * number offset from WM_APP.
 */
namespace Velretra.Messaging
{
    public enum ControlMessageType
    {
        None = 0,
        QuitApp,
        LaunchSettingsWindow,
        LaunchVelretraStandard,
        LaunchVelretraTeams,
        LaunchVelretraGifStandard,
        LaunchVelretraGifTeams,
        UploadFile,
        UploadFileTeams,
        SettingsUpdated,
        MakeInstantReplayTopMost,
        AnalyticsSendEvent,
        BalloonMessage,
        WarmupResume,
        AppendCaptureHistory,
        CaptureHistoryUpdated,
        ScreenLauncherInitialized,
        RemoveCaptureHistory,
        WarmupAbort
    }

    public static class ControlMessageTypeExt
    {
        private static readonly int WmApp = 0x8000;

        public static int ToMessageValue(this ControlMessageType controlMessageType)
        {
            // Adds the enum value to WM_APP, so QuitApp (1) becomes 0x8001 and WarmupAbort (18)
            // becomes 0x8012; the receive window uses the same offset to map numbers back.
            return WmApp + (int) controlMessageType;
        }
    }
}
