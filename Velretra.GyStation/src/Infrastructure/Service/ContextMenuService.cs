using Microsoft.Win32;
using Velretra.GyStation.Model.Service;

namespace Velretra.GyStation.Infrastructure.Service
{
    /// <summary>
    /// Context menu entries under the current user's classes: a shell verb named after the app
    /// with its command. The current layout puts it under the extension's
    /// SystemFileAssociations key, which holds whatever program opens the file type; the old one
    /// put it under the extension's own key.
    /// </summary>
    public class ContextMenuService : IContextMenuService
    {
        private static string VerbKey(string ext, string appName) => $@"Software\Classes\SystemFileAssociations\{ext}\shell\{appName}";

        private static string OldVerbKey(string ext, string appName) => $@"Software\Classes\{ext}\shell\{appName}";

        public void RegisterApp(string ext, string appName, string subMenuName, string exePath, string command)
        {
            using (var verb = Registry.CurrentUser.CreateSubKey(VerbKey(ext, appName)))
            {
                verb.SetValue("", subMenuName);
                verb.SetValue("Icon", exePath);
                using (var commandKey = verb.CreateSubKey("command"))
                {
                    commandKey.SetValue("", command);
                }
            }
        }

        public void UnregisterApp(string ext, string appName)
        {
            Registry.CurrentUser.DeleteSubKeyTree(VerbKey(ext, appName), false);
        }

        public void UnregisterAppOld(string ext, string appName)
        {
            Registry.CurrentUser.DeleteSubKeyTree(OldVerbKey(ext, appName), false);
        }

        public bool IsAppRegistered(string ext, string appName) => Exists(VerbKey(ext, appName));

        public bool IsAppRegisteredOld(string ext, string appName) => Exists(OldVerbKey(ext, appName));

        private static bool Exists(string keyName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(keyName))
            {
                return key != null;
            }
        }
    }
}
