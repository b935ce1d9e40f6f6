/*
 * An abstraction for showing error messages, implemented by DialogService.
 */
namespace Velretra.UI.Common;

public interface IDialogService
{
    void ShowErrorDialog(string message);
}
