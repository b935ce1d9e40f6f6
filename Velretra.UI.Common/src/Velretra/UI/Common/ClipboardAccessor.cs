/*
 * Copies text, or the image loaded from a file, to the system clipboard, trying up to five times
 * 100 ms apart because the set call can throw. Each method returns true on the first success and
 * false once every attempt fails, and writes each exception to the console instead of rethrowing
 * it. The two methods treat cancellation differently.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Image = System.Drawing.Image;

namespace Velretra.UI.Common;

public class ClipboardAccessor
{
    /// <summary>
    /// Five attempts allow at most four waits, so a call that fails every time takes about 400 ms
    /// plus the time spent in the attempts.
    /// </summary>
    private const int ClipboardRetryCount = 5;
    private static readonly TimeSpan ClipboardRetryInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    ///     クリップボードにテキストを設定します。
    /// </summary>
    public async Task<bool> SetClipboardTextRetrying(string text, CancellationToken cancellationToken = default)
    {
        for (var retryCount = 0; retryCount < ClipboardRetryCount; retryCount++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to set text to clipboard : {ex.Message}");
            }

            // 次の試行が残っているときだけ待つ。最終試行後にも 100ms 待つと移動が遅く感じられる。
            if (retryCount != ClipboardRetryCount - 1)
            {
                // The delay is outside the try, so a cancelled token faults the returned task with
                // the cancellation exception instead of returning false.
                await Task.Delay(ClipboardRetryInterval, cancellationToken);
            }
        }

        return false;
    }


    /// <summary>
    ///     クリップボードに画像を設定します。
    /// </summary>
    public async Task<bool> SetClipboardImageRetrying(string imagePath, CancellationToken cancellationToken = default)
    {
        try
        {
            // Loading is inside the outer try, so a missing or unreadable file is logged and gives
            // false. The image stays alive across all attempts and is disposed when the method
            // exits.
            using var image = Image.FromFile(imagePath);

            for (var retryCount = 0; retryCount < ClipboardRetryCount; retryCount++)
            {
                try
                {
                    Clipboard.SetImage(image);
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to set image to clipboard : {ex}");
                }

                // 次の試行が残っているときだけ待つ。最終試行後にも 100ms 待つと移動が遅く感じられる。
                if (retryCount != ClipboardRetryCount - 1)
                {
                    // Unlike the text method, the outer handler catches a cancellation here, so
                    // cancelling is logged and the method returns false.
                    await Task.Delay(ClipboardRetryInterval, cancellationToken);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to set image to clipboard : {ex}");
        }

        return false;
    }
}
