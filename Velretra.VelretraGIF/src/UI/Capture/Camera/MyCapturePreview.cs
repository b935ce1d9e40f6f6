/*
 * Shows a live camera preview as a WPF D3DImage. The constructor reads the device's current
 * preview size and frame rate and creates a native preview sink tied to this image. StartAsync
 * then asks the MediaCapture to stream uncompressed RGB32 frames of that same size and rate into
 * the sink. Dispose releases only the native preview, not the capture.
 */
using MediaCaptureWPF.Native;
using System;
using System.Threading.Tasks;
using System.Windows.Interop;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;

namespace Velretra.VelretraGIF.UI.Capture.Camera
{
    public class MyCapturePreview : D3DImage, IDisposable
    {
        private CapturePreviewNative _preview;
        private MediaCapture _capture;
        private uint _width, _height;
        private uint _frameRateNumerator, _frameRateDenominator;

        public MyCapturePreview(MediaCapture capture)
        {
            // The cast throws if the preview stream's properties are not video properties.
            VideoEncodingProperties videoProperties = (VideoEncodingProperties)capture.VideoDeviceController.GetMediaStreamProperties(MediaStreamType.VideoPreview);

            _width = videoProperties.Width;
            _height = videoProperties.Height;
            _frameRateNumerator = videoProperties.FrameRate.Numerator;
            _frameRateDenominator = videoProperties.FrameRate.Denominator;

            // The sink is created with the device's preview dimensions, the same size StartAsync
            // later requests for the frames.
            _preview = new CapturePreviewNative(this, _width, _height);
            _capture = capture;
        }

        public async Task StartAsync()
        {
            var videoProperties = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Rgb32, _width, _height);
            // Copying numerator and denominator keeps the device's rate exact, so a rate of
            // 30000/1001 stays about 29.97 fps instead of being rounded.
            videoProperties.FrameRate.Numerator = _frameRateNumerator;
            videoProperties.FrameRate.Denominator = _frameRateDenominator;

            // Setup Preview
            var previewEncodingProfile = new MediaEncodingProfile()
            {
                Audio = null,
                Video = videoProperties,
                Container = null
            };

            // Start Preview
            await _capture.StartPreviewToCustomSinkAsync(previewEncodingProfile, _preview.MediaSink);
        }

        public void Dispose()
        {
            _preview.Dispose();
        }
    }
}
