/*
 * Crops and scales captured frames on a background task and hands them to a consumer through a
 * blocking queue. Renderer.RunInBackground starts the render loop, which blocks on an event queue.
 * OutputFrameRequested marks that one frame is wanted. InputFrameArrived drains the input frame
 * queue and, if a frame is wanted, renders only the newest frame. Close ends the loop. Each
 * rendered frame is copied out of the crop area, scaled by Direct2D to the output size and added
 * to the output queue with its capture time. When the loop ends, a cancellation token is cancelled
 * so that OutputFrameBlockingQueue.Take returns null instead of blocking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Device = SharpDX.Direct3D11.Device;
using Multithread = SharpDX.Direct3D11.Multithread;
using DeviceContext = SharpDX.Direct2D1.DeviceContext;
using Resource = SharpDX.Direct3D11.Resource;
using Texture2DDescription = SharpDX.Direct3D11.Texture2DDescription;
using Texture2D = SharpDX.Direct3D11.Texture2D;
using Bitmap1 = SharpDX.Direct2D1.Bitmap1;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using InterpolationMode = SharpDX.Direct2D1.InterpolationMode;
using Surface = SharpDX.DXGI.Surface;
using BindFlags = SharpDX.Direct3D11.BindFlags;
using CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags;
using ResourceOptionFlags = SharpDX.Direct3D11.ResourceOptionFlags;
using ResourceRegion = SharpDX.Direct3D11.ResourceRegion;
using ResourceUsage = SharpDX.Direct3D11.ResourceUsage;

namespace Velretra.VelretraGIF.Model.Capture.HardwareEncoding
{
    /// <summary>
    /// IDisposable Multithread class that calls Multithread.Enter/Leave.
    /// </summary>
    internal class MultithreadLock : IDisposable
    {
        /// <summary>
        /// Enters the lock in the constructor, so a using block holds it until Dispose. A null
        /// argument makes both steps do nothing.
        /// </summary>
        public MultithreadLock(Multithread multithread)
        {
            _multithread = multithread;
            if (_multithread != null)
                _multithread.Enter();
        }

        /// <summary>
        /// Leaves the lock once and clears the field, so a second Dispose is a no-op and cannot
        /// call Leave twice.
        /// </summary>
        public void Dispose()
        {
            if (_multithread != null)
            {
                _multithread.Leave();
                _multithread = null;
            }
        }

        /// <summary>
        /// Null after Dispose or when constructed with null. The null checks use it to tell whether
        /// Leave is still owed.
        /// </summary>
        Multithread? _multithread;
    }

    /// <summary>
    /// Blocking access to the output frame queue.
    /// </summary>
    internal class OutputFrameBlockingQueue
    {
        /// <param name="queue">The queue to iterate over.</param>
        internal OutputFrameBlockingQueue(
            BlockingCollection<SurfaceWithTimestamp> queue,
            CancellationToken cancellationToken)
        {
            _queue = queue;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Returns next available queue entry, will block until entry exists or queue has been marked for CompleteAdding.
        /// </summary>
        /// <returns></returns>
        internal SurfaceWithTimestamp? Take()
        {
            // Returns null rather than throwing in both end cases. After the render task disposes
            // the collection, Take throws ObjectDisposedException; after the token is cancelled,
            // it throws OperationCanceledException. Callers can therefore read null as end of
            // stream.
            try
            {
                return _queue.Take(_cancellationToken);
            }
            // If parent Collection is disposed, treat it the same as if it was empty
            catch (ObjectDisposedException) { return null; }
            // If parent Collection is closed by cancellation token, treat it the same as if it was empty.
            catch (OperationCanceledException) { return null; }
        }
        private readonly BlockingCollection<SurfaceWithTimestamp> _queue;
        private readonly CancellationToken _cancellationToken;
    }

    /// <summary>
    /// Runs the rendering loop on a background thread, consumes input frames perform processing on them
    /// and then places the result on the output queue to be rendered to the destination.
    /// </summary>
    internal static class Renderer
    {
        /// <summary>
        /// Tuple. Item1 is the task that is ready ,and Item2 is the
        /// queue for storing SurfaceWithTImestamp. 
        /// </summary>
        internal static Tuple<Task, OutputFrameBlockingQueue> RunInBackground(
            IDirect3DDevice device,
            RectInt32 cropArea,
            SizeInt32 outputSize,
            BlockingCollection<Event> eventQueue,
            ConcurrentQueue<Direct3D11CaptureFrame> inputFrameQueue)
        {
            // The task below owns the token source and the output collection and disposes both
            // when the render loop exits. The returned wrapper keeps only the token and a
            // reference to the collection.
            var cts = new CancellationTokenSource();
            var outputFrameQueue = new BlockingCollection<SurfaceWithTimestamp>();

            return Tuple.Create(
                Task.Run(() =>
                {
                    using (cts)
                    using (outputFrameQueue)
                    {
                        try
                        {
                            RunRenderLoop(device, cropArea, outputSize, eventQueue, inputFrameQueue, outputFrameQueue);
                        }
                        finally
                        {
                            // Cancelled in finally, before the using blocks dispose the token
                            // source and the collection. A consumer blocked in Take therefore
                            // wakes up whether the loop returned on Close or threw.
                            cts.Cancel();
                        }
                    }
                }),
                new OutputFrameBlockingQueue(outputFrameQueue, cts.Token));
        }

        /// <summary>
        /// Outputs the final texture to outputFrameQueue.
        /// </summary>
        /// <param name="device">Direct3D device used for the capture.</param>
        /// <param name="cropArea">Area to crop on image</param>
        /// <param name="outputSize">size of the image generated</param>
        /// <param name="eventQueue">Events that drive the rendering.</param>
        /// <param name="inputFrameQueue">frame queue produced by scren capture process.</param>
        /// <param name="outputFrameQueue">Queue receiving the cropped and resized frames.</param>
        private static void RunRenderLoop(
            IDirect3DDevice device,
            RectInt32 cropArea,
            SizeInt32 outputSize,
            BlockingCollection<Event> eventQueue,
            ConcurrentQueue<Direct3D11CaptureFrame> inputFrameQueue,
            BlockingCollection<SurfaceWithTimestamp> outputFrameQueue)
        {
            // Wraps the capture's WinRT device as a SharpDX device and builds a Direct2D device
            // and context on its DXGI interface. All of them, and the reusable textures, are
            // disposed when the loop returns or throws.
            using var d3dDevice = Direct3D11Helpers.CreateSharpDXDevice(device);
            using var d2dDevice = new SharpDX.Direct2D1.Device(d3dDevice.QueryInterface<SharpDX.DXGI.Device3>());
            using var d2dContext = new DeviceContext(d2dDevice, DeviceContextOptions.None);
            using var reusableTextures = new ReusableTextures();

            // No frame is requested at first, so input frames that arrive before the first
            // OutputFrameRequested are drained and dropped.
            State state = new(false);
            while (true)
            {
                // Blocks until the next event. Events are handled one at a time on this thread, so
                // the state needs no locking.
                var ev = eventQueue.Take();
                switch (ev)
                {
                    case Event.Close:
                        return;
                    case Event.OutputFrameRequested:
                        state = ProcessOutputFrameRequestedEvent(state);
                        break;
                    case Event.InputFrameArrived:
                        state = ProcessInputFrameArrivedEvent(state, d3dDevice, d2dContext,cropArea, outputSize, inputFrameQueue, outputFrameQueue, reusableTextures);
                        break;
                    default:
                        // An unknown event, like a duplicate request, throws out of the loop. That
                        // ends the task and cancels the consumer's queue.
                        throw new ArgumentException($"Unknown event : {ev}");
                }
            }
        }

        /// <summary>
        /// Set state.IsFrameRequested to true during OutputFrameRequested event.
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        private static State ProcessOutputFrameRequestedEvent(State state)
        {
            // At most one request may be outstanding, so a second OutputFrameRequested before a
            // frame is delivered throws. The with expression returns a changed copy of the
            // value-type state.
            if (state.IsFrameRequested) throw new InvalidOperationException("state.IsFrameRequested is already set");

            return state with
            {
                IsFrameRequested = true,
            };
        }

        /// <summary>
        /// Renders the last frame held in inputFrameQueue into outputFrameQueue, filtering unnecessary frames.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="d3dDevice"></param>
        /// <param name="d2dContext"></param>
        /// <param name="cropArea"></param>
        /// <param name="outputSize"></param>
        /// <param name="inputFrameQueue"></param>
        /// <param name="outputFrameQueue"></param>
        /// <param name="reusableTextures"></param>
        private static State ProcessInputFrameArrivedEvent(
            State state,
            Device d3dDevice,
            DeviceContext d2dContext,
            RectInt32 cropArea,
            SizeInt32 outputSize,
            ConcurrentQueue<Direct3D11CaptureFrame> inputFrameQueue,
            BlockingCollection<SurfaceWithTimestamp> outputFrameQueue,
            ReusableTextures reusableTextures)
        {
            // Empties the input queue, disposes every frame except the last, and renders at most
            // that newest one. With three queued frames, two are disposed unrendered and the third
            // is rendered only if a frame was requested. The third is disposed in finally either
            // way.
            List<Direct3D11CaptureFrame> discardedFrames = new();
            while (true)
            {
                if (!inputFrameQueue.TryDequeue(out var it))
                    break;
                discardedFrames.Add(it);
            }
            // With nothing queued the event is ignored, and a pending request stays pending for
            // the next InputFrameArrived.
            if (discardedFrames.Count == 0)
                // なんもなかった時の不要行を消すパッチ
                return state;

            var latestFrame = discardedFrames.Last();
            try
            {
                discardedFrames.RemoveAt(discardedFrames.Count - 1);
                foreach (var item in discardedFrames)
                {
                    // 使用しないフレームを掃除
                    item.Dispose();
                }
                // Without a pending request the newest frame is also dropped through finally, so
                // only frames captured after a request can be delivered.
                if (!state.IsFrameRequested)
                {
                    // 取れるけど単単に捨てているので新しいフレームが欲しいだけ
                    return state;
                }

                var outputFrame = new SurfaceWithTimestamp()
                {
                    SystemRelativeTime = latestFrame.SystemRelativeTime,
                };

                using (var source = Direct3D11Helpers.CreateSharpDXTexture2D(latestFrame.Surface))
                {
                    // Both textures start from the source description, so the format follows the
                    // captured frame. They are made GPU-only targets that Direct2D can draw from
                    // and into. Only their sizes differ: the crop size for the first and the
                    // output size for the second.
                    var croppedTextureDescription = source.Description;
                    croppedTextureDescription.Usage = ResourceUsage.Default;
                    croppedTextureDescription.BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget;
                    croppedTextureDescription.CpuAccessFlags = CpuAccessFlags.None;
                    croppedTextureDescription.OptionFlags = ResourceOptionFlags.None;
                    croppedTextureDescription.Width = cropArea.Width; // crop width
                    croppedTextureDescription.Height = cropArea.Height; // crop height

                    var outputTextureDescription = croppedTextureDescription;
                    outputTextureDescription.Width = outputSize.Width; // scale width
                    outputTextureDescription.Height = outputSize.Height; // scale height

                    // 変更が入る際、記憶域を使用破棄する
                    if(reusableTextures.CropTexture?.Description.Width != croppedTextureDescription.Width
                        || reusableTextures.CropTexture?.Description.Height != croppedTextureDescription.Height)
                    {
                        // A missing texture compares null against an int, which is unequal, so the
                        // first rendered frame creates both textures. Later frames reuse them
                        // while width and height stay the same.
                        reusableTextures.CropTexture?.Dispose();
                        reusableTextures.CropTexture = new Texture2D(d3dDevice, croppedTextureDescription);
                    }
                    if (reusableTextures.OutputTexture?.Description.Width != outputTextureDescription.Width
                        || reusableTextures.OutputTexture?.Description.Height != outputTextureDescription.Height)
                    {
                        reusableTextures.OutputTexture?.Dispose();
                        reusableTextures.OutputTexture = new Texture2D(d3dDevice, outputTextureDescription);
                    }

                    // 描画初期化
                    var cropBox = new ResourceRegion(
                        cropArea.X,
                        cropArea.Y,
                        0,
                        Clamp(cropArea.X + cropArea.Width, 0, latestFrame.Surface.Description.Width),
                        Clamp(cropArea.Y + cropArea.Height, 0, latestFrame.Surface.Description.Height),
                        1);
                    // Copies the crop rectangle to the top-left corner of the crop texture. Right
                    // and bottom edges are clamped to the captured surface. For example, X = 100,
                    // Width = 800 and an 850-pixel-wide surface give a right edge of 850, so 750
                    // columns are copied.
                    d3dDevice.ImmediateContext.CopySubresourceRegion(source, 0, cropBox, reusableTextures.CropTexture, 0, 0, 0, 0);

                    using (var cropSurface = reusableTextures.CropTexture.QueryInterface<Surface>())
                    using (var cropBitmap = new Bitmap1(d2dContext, cropSurface))
                    using (var outputSurface = reusableTextures.OutputTexture.QueryInterface<Surface>())
                    using (var outputBitmap = new Bitmap1(d2dContext, outputSurface)) //crop destination
                    {
                        // Direct2D draws the whole crop bitmap into a rectangle of the output
                        // size, so each axis is scaled by output over crop. For example, an
                        // 800×600 crop drawn into 400×300 is halved in each direction with cubic
                        // interpolation.
                        d2dContext.Target = outputBitmap;
                        d2dContext.BeginDraw();
                        d2dContext.DrawBitmap(
                            cropBitmap,
                            new SharpDX.Mathematics.Interop.RawRectangleF(0, 0, outputSize.Width, outputSize.Height),
                            1.0f,
                            InterpolationMode.HighQualityCubic,
                            null,
                            null);
                        d2dContext.EndDraw();
                        // The returned surface wraps the reused output texture, so a later
                        // rendered frame writes into that same texture.
                        outputFrame.Surface = Direct3D11Helpers.CreateDirect3DSurfaceFromSharpDXTexture(reusableTextures.OutputTexture);
                    }
                }

                // Adding the frame releases a consumer blocked in Take. Clearing the flag then
                // drops further input frames until the next request.
                outputFrameQueue.Add(outputFrame);

                return state with
                {
                    IsFrameRequested = false,
                };
            }
            finally
            {
                // Disposes the newest capture frame on every path, including early returns and
                // exceptions, after its pixels have been copied into the crop texture.
                latestFrame.Dispose();
            }
        }

        /// <summary>
        /// Limits value to the range min to max. It is applied only to the right and bottom edges
        /// of the crop box.
        /// </summary>
        private static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);

        /// <summary>
        /// Loop state carried between events as a value. It only tracks whether a frame is
        /// requested.
        /// </summary>
        internal record struct State(bool IsFrameRequested);

        /// <summary>
        /// Textures kept between frames and recreated only when their size changes.
        /// </summary>
        internal class ReusableTextures : IDisposable
        {
            public Texture2D? CropTexture { get; set; }

            public Texture2D? OutputTexture { get; set; }

            /// <summary>
            /// Either texture may still be null if no frame was ever rendered.
            /// </summary>
            public void Dispose()
            {
                CropTexture?.Dispose();
                OutputTexture?.Dispose();
            }
        }

        /// <summary>
        /// Close makes RunRenderLoop return, which disposes the devices and ends the output queue.
        /// </summary>
        internal enum Event
        {
            Close,
            InputFrameArrived,
            OutputFrameRequested,
        }
    }
}
