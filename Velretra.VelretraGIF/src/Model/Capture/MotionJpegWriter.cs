/*
 * Collects captured bitmaps as timestamped JPEG buffers in a buffer stream and, when finished,
 * writes them into an AVI file as a Motion JPEG video stream using SharpAvi. Calls must follow
 * this order: StartWriting, then AddFrameAsync calls made one at a time, then either FinishWriting
 * or CancelWriting. FinishWriting and CancelWriting both drop the buffer stream reference and
 * allow StartWriting to be called again. The frame rate stored in the file is the buffered frame
 * count divided by the elapsed time the caller passes in; the frame timestamps are not used for
 * it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using SharpAvi;
using SharpAvi.Output;
using Velretra.Base;

namespace Velretra.VelretraGIF.Model.Capture
{
    public class MotionJpegWriter : IDisposable
    {
        public class RecordingInfo
        {
            public double Fps { get; set; }
            public TimeSpan ElapsedTime { get; set; }
            public string VideoPath { get; set; }
        }

        private readonly IPathProvider _pathProvider;
        /// <summary>
        /// Set by StartWriting and cleared by ResetStates; it holds every encoded frame until
        /// FinishWriting drains it into the file.
        /// </summary>
        private volatile IBufferStream<TimeBuffer> _bufferStream;
        /// <summary>
        /// _writing is true from StartWriting until writing ends. _addingFrame rejects overlapping
        /// AddFrameAsync calls. _canAddFrame is cleared first when writing ends, so frames that
        /// arrive late are dropped quietly.
        /// </summary>
        private volatile bool _writing;
        private volatile bool _addingFrame;
        private volatile bool _canAddFrame;

        /// <summary>
        /// Zero means no frame has been seen yet; the first frame fixes the size, and the AVI
        /// stream is declared with it.
        /// </summary>
        private volatile int _videoWidth = 0;
        private volatile int _videoHeight = 0;

        private Task _addFrameTask;

        public MotionJpegWriter(IPathProvider pathProvider)
        {
            _pathProvider = pathProvider;
            _writing = false;
            _addingFrame = false;
            _canAddFrame = false;
            _videoWidth = 0;
            _videoHeight = 0;
            // Starts as a completed task, so FinishWriting and CancelWriting can await it even
            // when no frame was ever added.
            _addFrameTask = Task.FromResult(false);
        }

        #region IDisposable Support
        private bool _disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    ResetStates();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        public void StartWriting(IBufferStream<TimeBuffer> bufferStream)
        {
            if (_writing)
            {
                throw new InvalidOperationException("Currently writing");
            }

            _writing = true;
            _canAddFrame = true;
            _bufferStream = bufferStream;
            // Reset empties whatever the stream already held and rewinds it, so the recording
            // starts from its first frame.
            _bufferStream.Reset();
        }

        public async Task AddFrameAsync(Bitmap frame)
        {
            if (!_writing)
            {
                throw new InvalidOperationException("Writing is not started");
            }

            if (_addingFrame)
            {
                throw new InvalidOperationException("Adding frame");
            }

            // Once FinishWriting or CancelWriting has begun, a late frame is ignored instead of
            // throwing.
            if (!_canAddFrame)
            {
                return;
            }

            _addingFrame = true;
            // The timestamp is taken on the calling thread before encoding, so it marks when the
            // frame was handed over, not when its JPEG was ready.
            TimeSpan timestamp = PerformanceCounterUtil.GetElapsed();
            // Encoding runs on the thread pool, and the task is kept so that finishing or
            // cancelling can wait for it.
            _addFrameTask = Task.Run(() =>
            {
                using (var stream = new MemoryStream())
                {
                    // Example: a first frame of 800x600 sets the size, and a later 801x600 frame
                    // throws. That faults the task, and the exception surfaces from the await
                    // below.
                    if (_videoWidth == 0 || _videoHeight == 0)
                    {
                        _videoWidth = frame.Width;
                        _videoHeight = frame.Height;
                    }

                    if (_videoWidth != frame.Width || _videoHeight != frame.Height)
                    {
                        throw new ArgumentException("Size of frame does not match");
                    }

                    frame.Save(stream, ImageFormat.Jpeg);
                    _bufferStream.AddBuffer(new TimeBuffer(timestamp, stream.ToArray()));
                }
            });

            try
            {
                await _addFrameTask;
            }
            finally
            {
                // Cleared even when encoding throws, so a failed frame does not block the next
                // call.
                _addingFrame = false;
            }
        }

        public async Task<RecordingInfo> FinishWriting(TimeSpan elapsedTime)
        {
            if (!_writing)
            {
                throw new InvalidOperationException("Writing is not started");
            }

            _canAddFrame = false;

            // Waits for an in-flight frame so that it is also written to the file and counted. A
            // failed frame fails the writing, which still ends so that writing can start again.
            try
            {
                await _addFrameTask;
            }
            catch (Exception)
            {
                ResetStates();
                _writing = false;
                throw;
            }

            // Example: 250 buffered frames over 10 seconds gives 25 fps. The count covers every
            // frame since StartWriting, so the caller must pass the matching elapsed time.
            double fps = _bufferStream.BufferCount / elapsedTime.TotalSeconds;

            string videoFilePath = _pathProvider.GetTempFilePath("avi");
            await Task.Run(() =>
            {
                using (var writer = new AviWriter(videoFilePath))
                {
                    // Frames are written in the order they were added. Each one is a key frame,
                    // and its JPEG bytes are passed unchanged.
                    writer.FramesPerSecond = (decimal)fps;
                    var videoStream = writer.AddVideoStream(_videoWidth, _videoHeight, BitsPerPixel.Bpp32);
                    videoStream.Codec = KnownFourCCs.Codecs.MotionJpeg;

                    while (_bufferStream.HasNextBuffer)
                    {
                        var buffer = _bufferStream.GetNextBuffer();
                        videoStream.WriteFrame(true, buffer.Data, 0, buffer.Data.Length);
                    }
                }
            });

            ResetStates();
            _writing = false;

            return new RecordingInfo
            {
                Fps = fps,
                ElapsedTime = elapsedTime,
                VideoPath = videoFilePath,
            };
        }

        /// <summary>
        /// Does nothing when writing has not started, so callers may call it without checking
        /// first. Buffered frames are dropped and no file is produced.
        /// </summary>
        public async Task CancelWriting()
        {
            if (!_writing)
            {
                // ignore
                return;
            }

            _canAddFrame = false;

            try
            {
                await _addFrameTask;
            }
            catch (Exception)
            {
                // A frame that failed is discarded with the others.
            }

            ResetStates();
            _writing = false;
        }

        private void ResetStates()
        {
            _bufferStream = null;
        }
    }
}
