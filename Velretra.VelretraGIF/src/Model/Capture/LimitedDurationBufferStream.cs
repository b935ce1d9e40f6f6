/*
 * Keeps a sliding window of timestamped buffers no longer than a set duration and reads them in
 * order through a position cursor. Adding a buffer drops the oldest ones until the span from the
 * first to the last timestamp fits the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture;

public class LimitedDurationBufferStream<T> : IBufferStream<T>
    where T : TimeBuffer
{
    public long Position { get; set; }
    public long BufferCount => _buffers.Count;
    public bool HasNextBuffer => Position <= BufferCount - 1;
    public TimeSpan LimitDuration { get; private set; }
    /// <summary>
    /// Measured from the first to the last buffer, so buffers must be added in time order; the
    /// result is zero with fewer than two buffers.
    /// </summary>
    public TimeSpan ElapsedTime => _buffers switch
    {
        { Count: <= 1 } => TimeSpan.Zero,
        { } b => b.Last().Timestamp - b.First().Timestamp,
    };

    private readonly List<T> _buffers = new();

    public LimitedDurationBufferStream(TimeSpan limitDuration)
    {
        LimitDuration = limitDuration;
    }

    public void AddBuffer(T buffer)
    {
        _buffers.Add(buffer);

        // At least one buffer always stays. With a 10 s limit and timestamps of 0, 5 and 12 s, the
        // 12 s span exceeds the limit, so the 0 s buffer goes and 7 s remain. Position is not
        // shifted by the removal.
        while (_buffers.Count > 1 && ElapsedTime > LimitDuration)
        {
            _buffers.RemoveAt(0);
        }
    }

    public T GetNextBuffer()
    {
        if (!HasNextBuffer)
        {
            throw new InvalidOperationException("There are no more buffers");
        }

        var buffer = _buffers[(int)Position];
        Position++;
        return buffer;
    }

    public T PeekNextBuffer()
    {
        if (!HasNextBuffer)
        {
            throw new InvalidOperationException("There are no more buffers");
        }

        return _buffers[(int)Position];
    }

    public void Reset()
    {
        _buffers.Clear();
        Position = 0;
    }

    public Task Finalize()
    {
        return Task.CompletedTask;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Reset();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
