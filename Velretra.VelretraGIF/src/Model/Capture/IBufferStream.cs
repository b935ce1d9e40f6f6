namespace Velretra.VelretraGIF.Model.Capture;

/// <summary>
/// A buffer sink that is read back in order from Position.
/// </summary>
public interface IBufferStream<T> : IBufferSink<T>
{
    long Position { get; set; }
    long BufferCount { get; }
    bool HasNextBuffer { get; }

    T GetNextBuffer();
    T PeekNextBuffer();
    void Reset();
}
