using System;
using Velretra.Base.Utils;

namespace Velretra.VelretraGIF.UI.Init
{
    /// <summary>
    /// Opens the program's dialogs; the start hands over how the Media Feature Pack dialog (a WPF
    /// window) is shown for its view model.
    /// </summary>
    public class WindowNavigator
    {
        private readonly WindowsVersionChecker _versionChecker;
        private readonly Action<MediaFeaturePackInfoDialogViewModel> _showMediaFeaturePackInfoDialog;

        public WindowNavigator(WindowsVersionChecker versionChecker, Action<MediaFeaturePackInfoDialogViewModel> showMediaFeaturePackInfoDialog)
        {
            _versionChecker = versionChecker;
            _showMediaFeaturePackInfoDialog = showMediaFeaturePackInfoDialog;
        }

        public void ShowMediaFeaturePackInfoDialog()
        {
            _showMediaFeaturePackInfoDialog(new MediaFeaturePackInfoDialogViewModel(_versionChecker));
        }
    }
}
