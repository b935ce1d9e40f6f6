/*
 * Records a capture area at up to 25 frames per second by repeatedly capturing the screen into one
 * reused bitmap and passing it to MotionJpegWriter, which produces the AVI file when recording is
 * finished. A small state machine governs the public calls. StartRecording and ResumeRecording
 * launch a background loop that runs while the state is Recording. PauseRecording,
 * FinishRecordingAsync and CancelRecording change the state and then await that loop's completion
 * task, so no frame is in flight afterwards. Elapsed time is added per frame on the captured
 * synchronization context, where PropertyChanged and MaxRecordingTimeExceeded are raised.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture
{
    public class ScreenRecorder : IScreenRecorder
    {
        /// <summary>
        /// Pausing, Cancelling and Finalizing are transitional states. The loop sees a state other
        /// than Recording and exits, and then the caller moves on.
        /// </summary>
        private enum State
        {
            Initial,
            Recording,
            Paused,
            Pausing,
            Cancelling,
            Finalizing,
        }

        public ScreenRecorderKind Kind => ScreenRecorderKind.MotionJpeg;

        private TimeSpan _elapsedTime;
        private readonly IScreenCapturer _screenCapturer;
        private readonly MotionJpegWriter _motionJpegWriter;
        private volatile State _currentState;
        private CaptureArea _captureArea;
        private string _motionJpegPath;
        private TimeSpan _maxRecordingTime;
        private volatile int _frameCount;
        private Task _loopTask;
        /// <summary>
        /// Set only while StartRecording waits. The loop completes it with the timestamp taken just
        /// before its first capture and then clears it, so later iterations and resumed loops skip
        /// it.
        /// </summary>
        private volatile TaskCompletionSource<TimeSpan> _initialFrameTimestampCompletionSource;

        public event EventHandler<EventArgs> MaxRecordingTimeExceeded;
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public TimeSpan ElapsedTime
        {
            // Locked because the loop thread reads this value while posted updates write it on the
            // context thread.
            get { lock (this) return _elapsedTime; }
            set { lock (this) { if (_elapsedTime != value) { _elapsedTime = value; OnPropertyChanged("ElapsedTime"); } } }
        }

        /// <summary>
        /// Pausing still counts as recording until the loop has stopped and the state becomes
        /// Paused.
        /// </summary>
        public bool IsRecording => _currentState == State.Recording || _currentState == State.Paused || _currentState == State.Pausing;

        public ScreenRecorder(IScreenCapturer screenCapturer, MotionJpegWriter motionJpegWriter)
        {
            _screenCapturer = screenCapturer;
            _motionJpegWriter = motionJpegWriter;
            _currentState = State.Initial;
        }

        public async Task<TimeSpan> StartRecording(CaptureArea area, TimeSpan maxRecordingTime)
        {
            if (_currentState != State.Initial)
            {
                throw new InvalidOperationException("Current state is not initial");
            }

            _captureArea = area;
            _maxRecordingTime = maxRecordingTime;
            // A new buffer stream is used each time, so frames from an earlier recording are not
            // mixed in.
            _motionJpegWriter.StartWriting(new SimpleBufferStream<TimeBuffer>());
            // The backing field is set directly, so the reset to zero raises no PropertyChanged.
            _elapsedTime = TimeSpan.Zero;
            _frameCount = 0;

            _currentState = State.Recording;

            // 録画ループを開始する前に、最初のフレームのキャプチャの開始時刻を記録しておかなければならないので、
            // ここでの Task の終了は録画の開始を意味しない。
            // 最初のフレームの開始時刻は録画ループから返される。
            var initialFrameTimestampTcs = new TaskCompletionSource<TimeSpan>();
            _initialFrameTimestampCompletionSource = initialFrameTimestampTcs;

            var tcs = new TaskCompletionSource<bool>();
            RunWriteLoop(tcs);//★ここでスクリーン映像の録画を開始してる
            _loopTask = tcs.Task;

            var initialFrameTimestamp = await initialFrameTimestampTcs.Task;
            _initialFrameTimestampCompletionSource = null;
            return initialFrameTimestamp;
        }

        public async Task PauseRecording()
        {
            if (_currentState != State.Recording)
            {
                throw new InvalidOperationException("Current state is not recording");
            }

            _currentState = State.Pausing;
            // The loop exits at its next state check, which may come after a capture or sleep that
            // is already under way.
            await _loopTask;
            _currentState = State.Paused;
        }

        public void ResumeRecording()
        {
            if (_currentState != State.Paused)
            {
                throw new InvalidOperationException("Current state is not paused");
            }

            _currentState = State.Recording;
            var tcs = new TaskCompletionSource<bool>();
            // ElapsedTime and the frame count carry on from before the pause, so paused time is
            // not counted.
            RunWriteLoop(tcs);
            _loopTask = tcs.Task;
        }

        public async Task<VideoRecordingResult> FinishRecordingAsync()
        {
            if (_currentState != State.Recording && _currentState != State.Pausing && _currentState != State.Paused)
            {
                throw new InvalidOperationException("FinishRecordingAsync can only be called when state is recording, pausing or paused");
            }

            _currentState = State.Finalizing;
            // Waiting for the loop first means the last frame has already been handed to the
            // writer and no AddFrameAsync call overlaps the file write.
            await _loopTask;

            Console.WriteLine($"ElapsedTime={ElapsedTime} , fps={_frameCount / ElapsedTime.TotalSeconds}");

            // ElapsedTime is the sum of frame intervals, and the writer divides its frame count by
            // it to get the fps. Example: 100 frames over 4 s of intervals gives 25.
            var info = await _motionJpegWriter.FinishWriting(ElapsedTime);

            var r = new VideoRecordingResult(VideoEncodingFormat.MotionJpeg, info.VideoPath, _captureArea.Width, _captureArea.Height,
                _captureArea.Scale, info.ElapsedTime, info.Fps);

            // Returns to Initial so that StartRecording can be called again; the writer has
            // already cleared its own state.
            Reset();

            return r;
        }

        public async Task CancelRecording()
        {
            if (_currentState != State.Recording && _currentState != State.Pausing && _currentState != State.Paused)
            {
                throw new InvalidOperationException("CancelRecording can only be called when state is recording, pausing or paused");
            }

            _currentState = State.Cancelling;
            await _loopTask;
            // The writer discards its buffered frames and writes no AVI.
            await _motionJpegWriter.CancelWriting();

            if (_motionJpegPath != null)
            {
                try
                {
                    System.IO.File.Delete(_motionJpegPath);
                }
                catch (Exception)
                {
                }
            }

            Reset();
        }

        private void Reset()
        {
            _motionJpegPath = null;
            _captureArea = null;
            _currentState = State.Initial;
        }

        /// <summary>
        /// The completion task is set before any loop exception is rethrown. Callers awaiting
        /// _loopTask therefore see completion (false), while the exception itself propagates
        /// through this async void method to the captured context.
        /// </summary>
        private async void RunWriteLoop(TaskCompletionSource<bool> tcs)
        {
            // Copied into locals so that a later Reset does not change the area or the limit this
            // loop uses.
            var area = _captureArea;
            var maxRecordingTime = _maxRecordingTime;
            var context = SynchronizationContext.Current;

            Task t = Task.Run(() =>
          {
            // One bitmap is reused for every frame. This works because AddFrameAsync is waited on,
            // and it encodes the bitmap to JPEG before the next capture overwrites it.
            using (var bitmap = new Bitmap(area.Width, area.Height))
              {
                  while (_currentState == State.Recording)
                  {
                      var lastFrameTime = DateTime.Now;

                      var initialFrameTimestamp = PerformanceCounterUtil.GetElapsed();
                      // The null-conditional call plus the clearing below make this run only on
                      // the first iteration after StartRecording.
                      _initialFrameTimestampCompletionSource?.SetResult(initialFrameTimestamp);
                      _initialFrameTimestampCompletionSource = null;

                      _screenCapturer.CaptureScreenAsync(area, bitmap, true, false).Wait();
                      // The state is checked after each blocking step, so pause, finish or cancel
                      // take effect without storing another frame.
                      if (_currentState != State.Recording)
                      {
                          break;
                      }

                      _motionJpegWriter.AddFrameAsync(bitmap).Wait();
                      if (_currentState != State.Recording)
                      {
                          break;
                      }

                      var now = DateTime.Now;
                      var elapsed = now - lastFrameTime;

                      const double motionJpegFps = 25;

                      // Example: the interval is 40 ms. If capture and encoding took 15 ms, the
                      // thread sleeps 25 ms and elapsed is measured again to include the sleep.
                      // Slower frames are not padded, so the rate then drops below 25.
                      var intervalTimeSpan = TimeSpan.FromSeconds(1 / motionJpegFps);
                      if (intervalTimeSpan > elapsed)
                      {
                          Thread.Sleep(intervalTimeSpan - elapsed);
                          if (_currentState != State.Recording)
                          {
                              break;
                          }

                          elapsed = DateTime.Now - lastFrameTime;
                      }

                      // The frame count feeds only the console line in FinishRecordingAsync.
                      _frameCount++;
                      context.Post((_) => ElapsedTime += elapsed, null);

                      // Once the limit is reached, the event is posted again on every later frame
                      // until the state leaves Recording.
                      if (ElapsedTime >= maxRecordingTime)
                      {
                          context.Post((_) => MaxRecordingTimeExceeded?.Invoke(this, EventArgs.Empty), null);
                      }
                  }
              }
          });

            try
            {
                await t;
                tcs.SetResult(true);
            }
            catch (Exception)
            {
                tcs.SetResult(false);
                throw;
            }
        }
    }
}
