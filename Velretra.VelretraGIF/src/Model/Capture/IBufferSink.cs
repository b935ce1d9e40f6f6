using System;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture;

/// <summary>
/// Receives buffers while recording; Finalize completes what was received.
/// </summary>
public interface IBufferSink<T> : IDisposable
{
    void AddBuffer(T buffer);

    Task Finalize();
}
