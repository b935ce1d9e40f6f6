/*
 * Provides an in-memory, list-backed buffer stream. Buffers are appended with AddBuffer and read
 * forward by a position cursor through GetNextBuffer or PeekNextBuffer. Reading does not remove
 * buffers. Reset clears the list and rewinds the cursor, and disposal does the same through Reset.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture
{
    public class SimpleBufferStream<T> : IBufferStream<T> where T : Buffer
    {
        public long Position { get; set; }
        public long BufferCount => _buffers.Count;
        /// <summary>
        /// Example: with 3 buffers, positions 0 to 2 have a next buffer and position 3 does not. On
        /// an empty list BufferCount - 1 is -1, so this is false.
        /// </summary>
        public bool HasNextBuffer => Position <= BufferCount - 1;

        private readonly List<T> _buffers = new List<T>();

        public SimpleBufferStream()
        {
        }

        #region IDisposable Support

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
        #endregion

        public void AddBuffer(T buffer)
        {
            _buffers.Add(buffer);
        }

        public T GetNextBuffer()
        {
            if (!HasNextBuffer)
            {
                throw new InvalidOperationException("There are no more buffers");
            }

            T b = _buffers[(int)Position];
            Position++;
            return b;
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

        /// <summary>
        /// Nothing is held back for later, so this completes at once.
        /// </summary>
        public Task Finalize()
        {
            return Task.CompletedTask;
        }
    }
}
