/*
 * Sets up one hardware-accelerated H.264/MP4 transcode of a capture item into a stream. Prepare
 * builds a CaptureItemFrameSource for the item, area and output size, connects its
 * MediaStreamSource to a MediaTranscoder, and returns a PreparedRecording that owns both the frame
 * source and the prepared transcode. A flag blocks a second Prepare until Dispose clears it.
 */
using System;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage.Streams;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

/// <summary>
/// Chases item, records and asynchronously encodes.
/// </summary>
public sealed class CaptureItemRecorder : IDisposable
{
    public CaptureItemRecorder(IDirect3DDevice device, GraphicsCaptureItem item, CaptureArea captureArea)
    {
        (_device, _captureItem, _captureArea) = (device, item, captureArea);
        _isRecording = false;
    }

    private IDirect3DDevice _device;
    private GraphicsCaptureItem _captureItem;
    private CaptureArea _captureArea;
    private bool _isRecording;
    private bool _closed;

    /// <summary>
    ///  Takes some seconds(0.3s in 2560x1600 on 3900X).
    /// </summary>
    public async Task<PreparedRecording> Prepare(
        IRandomAccessStream stream,
        SizeInt32 outputSize,
        uint bitrateInBps,
        uint frameRate)
    {
        // _isRecording is set before the first await, so a concurrent or repeated Prepare on this
        // recorder throws until Dispose resets it.
        if (_isRecording)
        {
            throw new Exception("Another encoding is already running.");
        }

        _isRecording = true;

        MediaTranscoder transcoder = new MediaTranscoder();
        transcoder.HardwareAccelerationEnabled = true;
        CaptureItemFrameSource captureItemFrameSource = new(_device, _captureItem, _captureArea, outputSize);
        // Output profile is an MP4 container with H.264 video at outputSize, a bitrate in bits per
        // second, a frame rate of frameRate/1 (e.g. 30 gives 30 fps) and square pixels.
        MediaEncodingProfile encoding = new MediaEncodingProfile();
        encoding.Container.Subtype = "MPEG4";
        encoding.Video.Subtype = "H264";
        encoding.Video.Width = (uint)outputSize.Width;
        encoding.Video.Height = (uint)outputSize.Height;
        encoding.Video.Bitrate = bitrateInBps;
        encoding.Video.FrameRate.Numerator = frameRate;
        encoding.Video.FrameRate.Denominator = 1;
        encoding.Video.PixelAspectRatio.Numerator = 1;
        encoding.Video.PixelAspectRatio.Denominator = 1;
        // Using try-catch as currently captureItemFrameSource doesn't depends on the lifetime of PrepareTranscodeResult and MediaTranscoder.
        // Not using `using` for passing resource captureItemFrameSource, which I don't want to dispose in this method.
        try
        {
            PrepareTranscodeResult prepareTranscodeResult =
                await transcoder.PrepareMediaStreamSourceTranscodeAsync(captureItemFrameSource.MediaStreamSource, stream, encoding);
            // A false CanTranscode is turned into an exception so that it reaches the catch below
            // like any other failure.
            if (!prepareTranscodeResult.CanTranscode)
            {
                // Don't know why limitation occurs.
                throw new ArgumentException($"Can not transcode due to following reason. : {prepareTranscodeResult.FailureReason}");
            }



            // On success the frame source passes to PreparedRecording, which disposes it later.
            return new PreparedRecording(prepareTranscodeResult, captureItemFrameSource);
        }
        catch (Exception)
        {
            // On any failure the caller never receives the frame source, so it is disposed here
            // before the original exception is rethrown.
            captureItemFrameSource.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only resets the flags; the device and capture item given to the constructor are not disposed
    /// here.
    /// </summary>
    public void Dispose()
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        _isRecording = false;
    }
}
