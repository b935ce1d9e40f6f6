// Stand-in for Windows.UI.Shell, the operating system's taskbar. The taskbar is the operating system's:
// the stand-in keeps in memory whether the running program was pinned, so a pin request pins it once.
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.Shell;

public sealed class TaskbarManager
{
    private static readonly TaskbarManager Default = new();
    private bool _isCurrentAppPinned;

    public static TaskbarManager GetDefault() => Default;

    public bool IsSupported => true;

    public bool IsPinningAllowed => true;

    public IAsyncOperation<bool> IsCurrentAppPinnedAsync() => new TaskOperation<bool, object>(Task.FromResult(_isCurrentAppPinned));

    public IAsyncOperation<bool> RequestPinCurrentAppAsync()
    {
        _isCurrentAppPinned = true;
        return new TaskOperation<bool, object>(Task.FromResult(true));
    }
}
