namespace Velretra.VelretraGIF.UI.Service
{
    public class KeyStateService
    {
        /// <summary>
        /// Whether the key (a virtual-key code, such as 17 for Ctrl) is held down at this moment.
        /// </summary>
        public virtual bool IsKeyPressed(int virtualKey)
        {
            return (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;
        }
    }
}
