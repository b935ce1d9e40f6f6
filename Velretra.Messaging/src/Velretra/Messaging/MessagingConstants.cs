/*
 * Window titles for receive windows; the service and any client must use the same string, because
 * FindWindow matches the title exactly.
 */
namespace Velretra.Messaging
{
    public static class MessagingConstants
    {
        public static string ServiceNameForGyStation => "VelretraMessageReceiveWindow";
        public static string ServiceNameForVelretraVideo => "VelretraVideoMessageReceiveWindow";
        public static string ServiceNameForVelretraTeamsVideo => "VelretraTeamsVideoMessageReceiveWindow";
        public static string ServiceNameForVelretraReplay => "VelretraGIFMessageReceiveWindow";
        public static string ServiceNameForScreenLauncher => "ScreenLauncherMessageReceiveWindow";
        public static string ServiceNameForTasktrayScreenLauncher => "TasktrayScreenLauncherMessageReceiveWindow";
    }
}
