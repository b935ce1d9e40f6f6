/*
 * Builds AutoRecorder instances that share one screen capturer and path provider, giving each one
 * its own new MotionJpegWriter, keep period and watermark setting.
 */
using Velretra.Base;
using Velretra.VelretraGIF.Model.Capture;
using System;

namespace Velretra.VelretraGIF.Model.AutoRecording
{
    public class AutoRecorderFactory
    {
        private readonly IScreenCapturer _screenCapturer;
        private readonly IPathProvider _pathProvider;

        public AutoRecorderFactory(IScreenCapturer screenCapturer, IPathProvider pathProvider)
        {
            _screenCapturer = screenCapturer;
            _pathProvider = pathProvider;
        }

        internal AutoRecorder Create(TimeSpan keepRecordingPeriod, bool drawWatermark)
        {
            var motionJpegWriter = new MotionJpegWriter(_pathProvider);

            return new AutoRecorder(_screenCapturer, motionJpegWriter, _pathProvider, keepRecordingPeriod, drawWatermark);
        }
    }
}
