/*
 * Checks an OS version for Windows 7 or later, showing a localized error dialog and returning
 * Unsupported when it fails; the parameterless overload passes Environment.OSVersion.Version.
 */
using System;
using Velretra.Error;
using Velretra.UI.Common;

namespace Velretra.VelretraGIF.UI.Init
{
    public class VersionCheckHandler
    {
        private readonly IDialogService _dialogService;

        public VersionCheckHandler(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        public EnvironmentCheckResult CheckVersionAndAlertIfNeeded()
        {
            return CheckVersionAndAlertIfNeeded(Environment.OSVersion.Version);
        }

        public EnvironmentCheckResult CheckVersionAndAlertIfNeeded(Version version)
        {
            // Windows7以降であるかを検査
            if (!(version.Major == 6 && version.Minor >= 1 || version.Major >= 10))
            {
                _dialogService.ShowErrorDialog(Multilingual.Search(Multilingual.Key.ErrorUnsupportedWindowsVersion));
                return EnvironmentCheckResult.Unsupported;
            }
            
            return EnvironmentCheckResult.Supported;
        }
    }
}
