/*
 * Reads the current value of whichever UI element has keyboard focus, through the UI Automation
 * COM API with hand-declared COM interfaces. GetFocusedElementValue creates the automation object
 * and asks it for the focused element. It then requests that element's Value pattern as a raw
 * IUnknown pointer, wraps the pointer in a managed interface and reads the string. Any failing
 * HRESULT or missing object along this path returns null rather than throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;

namespace Velretra.VelretraGIF.UI.Common
{
    /// <summary>
    /// UIAutomation APIのサポート機能を提供するクラスです。
    /// </summary>
    public static partial class UIAutomationHelper
    {
        #region Win32

        /// <summary>
        /// フォーカスされているUI要素の値を取得します。
        /// </summary>
        /// <returns>要素の値。取得できない場合はnull</returns>
        public static string GetFocusedElementValue()
        {
            // The as cast gives null instead of throwing when the created object does not expose
            // IUIAutomation.
            var automationObj = new CUIAutomation() as IUIAutomation;
            if (automationObj == null)
            {
                return null;
            }

            IUIAutomationElement focusedElement = null;
            // With PreserveSig the HRESULT comes back as an int instead of being thrown, so a
            // negative value means failure; success with no element is also treated as no value.
            if (automationObj.GetFocusedElement(out focusedElement) < 0 || focusedElement == null)
            {
                return null;
            }

            IntPtr patternObject = IntPtr.Zero;
            // An element without the Value pattern leaves the pointer at zero, and the method
            // returns null with nothing to release.
            if (focusedElement.GetCurrentPattern(
                UIA_PatternIds.UIA_ValuePatternId, out patternObject) < 0 || patternObject == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // GetObjectForIUnknown wraps the pointer in a runtime callable wrapper holding its
                // own reference, so the raw pointer still needs a separate release.
                var valuePattern = Marshal.GetObjectForIUnknown(patternObject) as IUIAutomationValuePattern;
                if (valuePattern == null)
                {
                    return null;
                }

                string currentValue = null;
                // The BStr marshalling turns the native string into a managed string.
                if (valuePattern.get_CurrentValue(out currentValue) < 0)
                {
                    return null;
                }

                return currentValue;
            }
            finally
            {
                // Releases the reference that GetCurrentPattern handed out with the pointer, on
                // every path after it is non-zero, including the null returns inside the try.
                Marshal.Release(patternObject);
            }
        }

        /// <summary>
        /// For IUnknown-based interfaces the declaration order maps to vtable slots after
        /// IUnknown's, so these members must keep their order; only GetFocusedElement is called,
        /// and the members before it put it in its slot.
        /// </summary>
        [Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE")]
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IUIAutomation
        {
            [PreserveSig]
            int CompareElements(IntPtr el1, IntPtr el2, out bool same);
            [PreserveSig]
            int CompareRuntimeIds(IntPtr firstArray, IntPtr secondArray, out bool same);
            [PreserveSig]
            int GetRootElement(out IUIAutomationElement root);
            [PreserveSig]
            int ElementFromHandle(IntPtr hwnd, out IUIAutomationElement element);
            [PreserveSig]
            int ElementFromPoint(tagPOINT pt, out IUIAutomationElement element);
            [PreserveSig]
            int GetFocusedElement(out IUIAutomationElement element);
        }

        /// <summary>
        /// Likewise, the order here fixes slot positions, and GetCurrentPattern, the only member
        /// called, depends on every member above it.
        /// </summary>
        [Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E")]
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IUIAutomationElement
        {
            [PreserveSig]
            int SetFocus();
            [PreserveSig]
            int GetRuntimeId(out IntPtr runtimeId);
            [PreserveSig]
            int FindFirst(TreeScope scope, [MarshalAs(UnmanagedType.Interface)] object condition, out IUIAutomationElement found);
            [PreserveSig]
            int FindAll(TreeScope scope, [MarshalAs(UnmanagedType.Interface)] object condition, out object found);
            [PreserveSig]
            int FindFirstBuildCache(TreeScope scope, [MarshalAs(UnmanagedType.Interface)] object condition, [MarshalAs(UnmanagedType.Interface)] object cacheRequest, out IUIAutomationElement found);
            [PreserveSig]
            int FindAllBuildCache(TreeScope scope, [MarshalAs(UnmanagedType.Interface)] object condition, [MarshalAs(UnmanagedType.Interface)] object cacheRequest, out object found);
            [PreserveSig]
            int BuildUpdatedCache([MarshalAs(UnmanagedType.Interface)] object cacheRequest, out IUIAutomationElement updatedElement);
            [PreserveSig]
            int GetCurrentPropertyValue(int propertyId, out object retVal);
            [PreserveSig]
            int GetCurrentPropertyValueEx(int propertyId, bool ignoreDefaultValue, out object retVal);
            [PreserveSig]
            int GetCachedPropertyValue(int propertyId, out object retVal);
            [PreserveSig]
            int GetCachedPropertyValueEx(int propertyId, bool ignoreDefaultValue, out object retVal);
            [PreserveSig]
            int GetCurrentPatternAs(int patternId, ref Guid riid, out IntPtr patternObject);
            [PreserveSig]
            int GetCachedPatternAs(int patternId, ref Guid riid, out IntPtr patternObject);
            [PreserveSig]
            int GetCurrentPattern(int patternId, out IntPtr patternObject);
        }

        /// <summary>
        /// SetValue comes before get_CurrentValue in slot order, so it must stay declared even
        /// though only get_CurrentValue is called.
        /// </summary>
        [Guid("a94cd8b1-0844-4cd6-9d2d-640537ab39e9")]
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IUIAutomationValuePattern
        {
            [PreserveSig]
            int SetValue([MarshalAs(UnmanagedType.BStr)] string val);
            [PreserveSig]
            int get_CurrentValue([MarshalAs(UnmanagedType.BStr)] out string retVal);
            [PreserveSig]
            int get_CurrentIsReadOnly(out bool retVal);
            [PreserveSig]
            int get_CachedValue([MarshalAs(UnmanagedType.BStr)] out string retVal);
            [PreserveSig]
            int get_CachedIsReadOnly([MarshalAs(UnmanagedType.BStr)] out string retVal);
        }

        /// <summary>
        /// The values are bit flags, so Subtree is 0x1 | 0x2 | 0x4, which is 0x7.
        /// </summary>
        private enum TreeScope
        {
            Element = 0x1,
            Children = 0x2,
            Descendants = 0x4,
            Parent = 0x8,
            Ancestors = 0x10,
            Subtree = (Element | Children | Descendants)
        }

        private static class UIA_PatternIds
        {
            public const int UIA_ValuePatternId = 10002;
        }

        /// <summary>
        /// Passed by value to ElementFromPoint, so the two int fields keep this order to match the
        /// native point layout.
        /// </summary>
        private struct tagPOINT
        {
            public int x;
            public int y;
        }

        #endregion
    }
}
