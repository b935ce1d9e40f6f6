using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Velretra.Base.Utils;
using Velretra.VelretraGIF.Model.Capture;
using Velretra.VelretraGIF.UI.Common;
using WindowNativeMethods = Velretra.VelretraGIF.UI.Service.NativeMethods;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// What was recorded: the program ("app", its executable's name) and title of the window, and
    /// the web address ("url") when the focused element holds one, as a browser's address bar does.
    /// A value that cannot be read is left out.
    /// </summary>
    public class MetadataService : IMetadataService
    {
        /// <summary>
        /// The window in the middle of the area; the capture window has moved to a corner by then.
        /// </summary>
        public Task<Dictionary<string, string>> GetMetadataAsync(CaptureArea area)
        {
            var center = new WindowNativeMethods.POINT { X = area.X + area.Width / 2, Y = area.Y + area.Height / 2 };
            return Task.Run(() => GetWindowMetadata(() => WindowNativeMethods.GetAncestor(WindowNativeMethods.WindowFromPoint(center), WindowNativeMethods.GA_ROOT)));
        }

        public Task<Dictionary<string, string>> GetForegroundWindowMetadata()
        {
            return Task.Run(() => GetWindowMetadata(WindowNativeMethods.GetForegroundWindow));
        }

        private static Dictionary<string, string> GetWindowMetadata(Func<IntPtr> findWindow)
        {
            var metadata = new Dictionary<string, string>();
            try
            {
                var window = findWindow();
                WindowNativeMethods.GetWindowThreadProcessId(window, out var processId);
                using (var process = Process.GetProcessById((int)processId))
                {
                    metadata["app"] = process.ProcessName + ".exe";
                }
                var title = new StringBuilder(512);
                WindowNativeMethods.GetWindowText(window, title, title.Capacity);
                metadata["title"] = title.ToString();
                var url = UIAutomationHelper.GetFocusedElementValue();
                if (BrowserUrlValidator.IsAllowed(url))
                {
                    metadata["url"] = url;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to read the window's metadata : {e.Message}");
            }
            return metadata;
        }
    }
}
