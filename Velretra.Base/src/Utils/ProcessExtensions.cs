/*
 * Adds an awaitable wait for a process to exit, finished by the Exited event or by cancellation,
 * whichever comes first. The TrySet calls turn the later one into a no-op, and the handler is
 * detached in finally.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.Base.Utils;

public static class ProcessExtensions
{
    public enum CancelBehavior
    {
        /// <summary>
        /// WaitForExit のキャンセルを行った場合に、待機対象のプロセスをKillする
        /// </summary>
        KillProcess,
        /// <summary>
        /// WaitForExit のキャンセルを行った場合に、待機処理のみをキャンセルし、プロセスをKillしない
        /// </summary>
        CancelWaiting
    }

    public static async Task WaitForExitAsync(this Process process,
        CancelBehavior cancelBehavior = CancelBehavior.KillProcess,
        CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<bool>();

        void HandleExited(object sender, System.EventArgs e)
        {
            tcs.TrySetResult(true);
        }

        process.EnableRaisingEvents = true;
        // Subscribing before the HasExited check means an exit between the two still completes the
        // task instead of being missed.
        process.Exited += HandleExited;
        try
        {
            // Returns normally even if the token is already cancelled.
            if (process.HasExited)
                return;

            // An already cancelled token runs this callback inside Register, and the await then
            // throws TaskCanceledException.
            using (cancellationToken.Register(() =>
                   {
                       // Cancelされた時は プロセスが生存している + 放置 = 意図しないゾンビプロセスになるので、
                       // 安全のためにKillしてゾンビプロセスにならないようにしておく。
                       // cancelBehavior=CancelWaiting のときはKillはしない。
                       if (cancelBehavior == CancelBehavior.KillProcess) process.Kill();

                       tcs.TrySetCanceled();
                   }))
            {
                await tcs.Task;
            }
        }
        finally
        {
            process.Exited -= HandleExited;
        }
    }
}
