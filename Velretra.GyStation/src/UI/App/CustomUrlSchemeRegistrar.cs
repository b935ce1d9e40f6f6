/*
 * Writes and removes per-user URL scheme registrations under HKCU\Software\Classes, each one
 * pointing at an executable in the directory that holds this assembly. Each public method handles
 * exactly one scheme.
 */
using System.IO;
using Microsoft.Win32;
using Velretra.Base;

namespace Velretra.GyStation.UI.App
{
    /// <summary>
    /// Registers the URL schemes that open the programs: velretra: the personal capture program,
    /// velretrateams: the Teams one, gystation: this program (the notifications' click URLs).
    /// </summary>
    public class CustomUrlSchemeRegistrar
    {
        private const string SchemePersonal = "velretra";
        private const string SchemeTeams = "velretrateams";
        private const string SchemeGyStation = "gystation";

        private readonly string _appDir;

        public CustomUrlSchemeRegistrar(IPathProvider pathProvider)
        {
            // Read once, so every registration uses the directory found at construction.
            _appDir = pathProvider.GetAssemblyContainingDirectory();
        }

        public void RegisterPersonal() => Register(SchemePersonal, AppRegistrar.ExeFileNameStandard);

        public void RegisterTeams() => Register(SchemeTeams, AppRegistrar.ExeFileNameTeams);

        public void RegisterGyStation() => Register(SchemeGyStation, AppRegistrar.ExeFileNameStation);

        public void UnregisterPersonal() => Unregister(SchemePersonal);

        public void UnregisterTeams() => Unregister(SchemeTeams);

        public void UnregisterGyStation() => Unregister(SchemeGyStation);

        private void Register(string scheme, string exeFileName)
        {
            var exePath = Path.Combine(_appDir, exeFileName);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme))
            {
                // The default value "URL:<scheme>" and an empty "URL Protocol" value mark the key
                // as a URL protocol for the Windows shell.
                key.SetValue("", "URL:" + scheme);
                key.SetValue("URL Protocol", "");
                using (var command = key.CreateSubKey(@"shell\open\command"))
                {
                    // Writes a command line of the form "<dir>\<exe>" "%1"; the shell replaces %1
                    // with the full URL that was opened.
                    command.SetValue("", '"' + exePath + "\" \"%1\"");
                }
            }
        }

        private static void Unregister(string scheme)
        {
            // Passing false makes a missing key no error, so unregistering twice is harmless.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + scheme, false);
        }
    }
}
