/*
 * Tests ProcessExtensions.WaitForExitAsync against real child processes, using the Unix sleep and
 * true commands, and tests PathProvider.GetTempFilePath. The wait tests check how cancelling the
 * wait treats the process under each CancelBehavior. The path test checks the file name form and
 * that the folder exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Velretra.Base;
using Velretra.Base.Utils;
using Xunit;

namespace Velretra.Tests.Base;

public class ProcessAndPathTests
{
    /// <summary>
    /// It sleeps for 30 s, longer than any wait here, so only a kill or the cancellation ends the
    /// wait first.
    /// </summary>
    private static Process StartSleeper() => Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });

    [Theory]
    [InlineData(ProcessExtensions.CancelBehavior.KillProcess, true)]
    [InlineData(ProcessExtensions.CancelBehavior.CancelWaiting, false)]
    public async Task CancellingTheWaitKillsTheProcessOnlyWhenAsked(ProcessExtensions.CancelBehavior behavior, bool killed)
    {
        using var process = StartSleeper();
        // It cancels after 300 ms.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        try
        {
            // Once killed, the exit may complete the wait before the cancellation does.
            var waited = process.WaitForExitAsync(behavior, cts.Token);
            await Task.WhenAny(waited, Task.Delay(5000));
            // With CancelWaiting the task must be cancelled. With KillProcess it may instead have
            // completed, if the exit beat the cancellation.
            Assert.True(waited.IsCanceled || killed && waited.Status == TaskStatus.RanToCompletion);
            // Only a killed sleeper exits within 2 s; under CancelWaiting it is still running.
            Assert.Equal(killed, process.WaitForExit(2000));
        }
        finally
        {
            // It ends a sleeper that is still running, so it does not outlive the test.
            if (!process.HasExited) process.Kill();
        }
    }

    [Fact]
    public async Task WaitEndsWhenTheProcessExits()
    {
        using var process = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
        // The behaviour is left at its default. The 5 s token only bounds a hang.
        await process.WaitForExitAsync(cancellationToken: new CancellationTokenSource(5000).Token);
        Assert.True(process.HasExited);
    }

    [Fact]
    public void TempFilePathsAreTimestampsInAnExistingFolder()
    {
        // Unix temp paths are not plain ASCII to PathProvider, so it uses the shared folder; that
        // folder exists already here, as the ACL it sets on creation is Windows'.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velretra", "Temp"));
        var provider = new PathProvider();
        var withExtension = provider.GetTempFilePath("mp4");
        var bare = provider.GetTempFilePath(null);

        Assert.Matches(@"^\d{14}\.mp4$", Path.GetFileName(withExtension));
        // The stamp is 14 digits. An extension is added after a dot, and null adds neither dot nor
        // extension.
        Assert.Matches(@"^\d{14}$", Path.GetFileName(bare));
        Assert.True(Directory.Exists(Path.GetDirectoryName(withExtension)));
    }
}
