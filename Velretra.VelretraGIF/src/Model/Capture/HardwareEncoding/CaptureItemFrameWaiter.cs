/*
 * Feeds Windows graphics capture frames to a background renderer and hands rendered frames back on
 * request. The constructor picks the capture region, starts a free-threaded capture session, then
 * launches Renderer.RunInBackground with two shared queues. Captured frames go into _frameQueue,
 * and each notification (frame arrived, output requested, close) goes into _rendererEventQueue.
 * WaitForNewFrame posts a request and blocks on the queue the renderer fills. Closing the item and
 * calling Dispose both post Close to stop the render loop.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding;

public sealed partial class CaptureItemFrameWaiter : IDisposable
{
    // NOTE: Everything references by the stack is guaranteed to not be null/destoryed (I think).
    public CaptureItemFrameWaiter(IDirect3DDevice device, GraphicsCaptureItem item, CaptureArea captureArea, SizeInt32 outputSize)
    {
        (_device, _item, _captureArea) = (device, item, captureArea);
        _rendererEventQueue = new BlockingCollection<Renderer.Event>();
        _frameQueue = new ConcurrentQueue<Direct3D11CaptureFrame>();
        // Defaults to the whole item, e.g. a 1920x1080 item gives region (0,0,1920,1080); a
        // non-null captureArea replaces all four values.
        RectInt32 captureRegion = new()
        {
            X = 0,
            Y = 0,
            Width = item.Size.Width,
            Height = item.Size.Height,
        };

        if (captureArea != null)
        {
            captureRegion = new RectInt32
            {
                X = captureArea.X,
                Y = captureArea.Y,
                Width = captureArea.Width,
                Height = captureArea.Height,
            };
        }

        // Capture starts here, before the renderer is launched, so frames that arrive early are
        // held in the queues created above.
        InitializeCapture(new SizeInt32 { Width = captureRegion.Width, Height = captureRegion.Height });


        (_renderLoopTask, _renderedFrameQueue) =
            Renderer.RunInBackground(device, captureRegion, outputSize, _rendererEventQueue, _frameQueue);
    }

    private readonly IDirect3DDevice _device;
    private readonly GraphicsCaptureItem _item;
    private GraphicsCaptureSession _session;
    private Direct3D11CaptureFramePool _framePool;
    private readonly CaptureArea _captureArea;
    private readonly BlockingCollection<Renderer.Event> _rendererEventQueue;
    private readonly ConcurrentQueue<Direct3D11CaptureFrame> _frameQueue;
    private readonly OutputFrameBlockingQueue _renderedFrameQueue;
    private readonly Task _renderLoopTask;
    private bool _disposed;

    private void InitializeCapture(SizeInt32 size)
    {
        // Subscribe before creating any Direct3D resources
        // so that we don't miss sending the Close event to the renderer.
        _item.Closed += OnClosed;

        // A free-threaded pool raises FrameArrived on a worker thread rather than a dispatcher
        // thread; it holds two buffers and is sized to the full item, not the region.
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _item.Size);
        _framePool.FrameArrived += OnFrameArrived;

        _session = _framePool.CreateCaptureSession(_item);
        _session.IsCursorCaptureEnabled = true;

        var videoFeatureChecker = new Velretra.Base.Utils.VideoFeatureAvailabilityChecker();
        // The border setting is only changed where the checker reports support; otherwise the
        // session keeps its default.
        if (videoFeatureChecker.IsDisablingRecordingIndicatingBorderSupported)
        {
            SetBorderRequiredVersionChecked( /*isBorderRequired*/ false);
        }

        // Taken for allow gif capturing in background.
        _session.StartCapture();
    }

    private void SetBorderRequiredVersionChecked(bool isBorderRequired)
    {
        // Indicating gything to the user is not good, so we force disabling it.
        _session.IsBorderRequired = isBorderRequired;
    }

    /// <summary>
    ///  Must call this from main thread.
    /// </summary>
    public SurfaceWithTimestamp WaitForNewFrame()
    {
        // The request is posted first, then the caller blocks until the renderer puts a frame into
        // _renderedFrameQueue.
        _rendererEventQueue.Add(Renderer.Event.OutputFrameRequested);
        return _renderedFrameQueue.Take();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }



        // Set before the stop request so that a second Dispose returns at once instead of posting
        // another Close.
        _disposed = true;
        RequestRendererToStopLoop();
        Cleanup();
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        Direct3D11CaptureFrame frame = sender.TryGetNextFrame();
        // The frame is queued before the event is posted, so it is already in _frameQueue when the
        // renderer handles InputFrameArrived.
        _frameQueue.Enqueue(frame);
        _rendererEventQueue.Add(Renderer.Event.InputFrameArrived);
    }

    private void OnClosed(GraphicsCaptureItem sender, object args)
    {
        // Stops the renderer the same way Dispose does when the capture item closes.
        RequestRendererToStopLoop();
    }

    private void RequestRendererToStopLoop()
    {
        _rendererEventQueue.Add(Renderer.Event.Close);
    }
}
