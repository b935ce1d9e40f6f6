using System;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.UI.Service
{
    /// <summary>
    /// Lets the user pick a window to record.
    /// </summary>
    public interface IWindowSelector
    {
        /// <summary>
        /// Ends with the picked window, or without one when the user gave up; a cancelled token ends
        /// it with OperationCanceledException.
        /// </summary>
        Task<WindowSelectionResult> SelectWindowAsync(CancellationToken cancellationToken);
    }

    public sealed record WindowSelectionResult(bool Success, IntPtr HWnd);
}
