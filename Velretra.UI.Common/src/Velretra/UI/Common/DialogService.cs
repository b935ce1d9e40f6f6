/*
 * Shows errors in a modal message box with an OK button, an error icon and a fixed caption.
 */
using System.Windows;

namespace Velretra.UI.Common;

public class DialogService : IDialogService
{
    public void ShowErrorDialog(string message)
    {
        MessageBox.Show(message, "Velretra", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
