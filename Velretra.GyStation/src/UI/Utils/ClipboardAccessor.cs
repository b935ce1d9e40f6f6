/*
 * Copies text, or an image loaded from a file, to the Windows Forms clipboard, retrying failed
 * attempts with a pause between them. Failures are logged to the console and reported as false.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velretra.GyStation.UI.Utils
{
    public class ClipboardAccessor
    {
        private static readonly TimeSpan ClipboardRetryInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// With 5 attempts and 100 ms pauses, a call that keeps failing waits about 400 ms in all,
        /// since no pause follows the last attempt.
        /// </summary>
        private const int ClipboardRetryCount = 5;

        public async Task<bool> SetClipboardTextRetrying(
            string text,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            for (var i = 0; i < ClipboardRetryCount; i++)
            {
                try
                {
                    Clipboard.SetText(text);
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to set text to clipboard : " + e.Message);
                }

                if (i != ClipboardRetryCount - 1)
                {
                    // A cancelled token makes this delay throw, and the exception leaves the
                    // method.
                    await Task.Delay(ClipboardRetryInterval, cancellationToken);
                }
            }

            return false;
        }

        public async Task<bool> SetClipboardImageRetrying(
            string imagePath,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // The image is loaded once and reused by every attempt. A missing or unreadable
                // file goes to the outer catch.
                using var image = System.Drawing.Image.FromFile(imagePath);
                for (var i = 0; i < ClipboardRetryCount; i++)
                {
                    try
                    {
                        Clipboard.SetImage(image);
                        return true;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Failed to set image to clipboard : {e}");
                    }

                    if (i != ClipboardRetryCount - 1)
                    {
                        await Task.Delay(ClipboardRetryInterval, cancellationToken);
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to set image to clipboard : {e}");
                return false;
            }
        }
    }
}
