/*
 * Pairs a captured Direct3D surface with its system-relative capture time. Dispose releases the
 * surface and clears it, so repeated calls do nothing more.
 */
using System;
using Windows.Graphics.DirectX.Direct3D11;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding
{
    public sealed class SurfaceWithTimestamp : IDisposable
    {
        public IDirect3DSurface? Surface
        {
            get;
            internal set;
        }
        public TimeSpan SystemRelativeTime
        {
            get;
            internal set;
        }

        public void Dispose()
        {
            Surface?.Dispose();
            Surface = null;
        }
    }
}
