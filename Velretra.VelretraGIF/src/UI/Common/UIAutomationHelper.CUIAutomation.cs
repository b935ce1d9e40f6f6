using System.Runtime.InteropServices;

namespace Velretra.VelretraGIF.UI.Common
{
    public static partial class UIAutomationHelper
    {
        /// <summary>
        /// The UI Automation COM class; creating it gives the IUIAutomation object.
        /// </summary>
        [ComImport]
        [Guid("FF48DBA4-60EF-4201-AA87-54103EEF594E")]
        private class CUIAutomation
        {
        }
    }
}
