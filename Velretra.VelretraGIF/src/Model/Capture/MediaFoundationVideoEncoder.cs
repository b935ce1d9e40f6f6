/*
 * Converts a motion-JPEG recording into an MP4 through a native Media Foundation library, running
 * the blocking native call on the thread pool. The native result code is turned into an exception,
 * which is rewrapped with an H.264 message. The returned video keeps the source's scale, duration,
 * frame rate and audio paths, with the new path, size and format.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Velretra.VelretraGIF.Model.Capture
{
    public class MediaFoundationVideoEncoder : IVideoEncoder
    {
        public void Initialize()
        {
            // The result code is discarded; the call makes a missing or unloadable library fail
            // here rather than at encode time.
            NativeMethods.CheckLoadable();
        }

        public Task<RecordedVideo> EncodeToMp4Async(
            RecordedVideo motionJpeg,
            string outputPath,
            IProgress<int> progress)
        {
            // Keeps the source width and height.
            return EncodeToMp4Async(motionJpeg, outputPath, motionJpeg.Width, motionJpeg.Height, progress);
        }

        public async Task<RecordedVideo> EncodeToMp4Async(
            RecordedVideo motionJpeg,
            string outputPath,
            int outputWidth,
            int outputHeight,
            IProgress<int> progress)
        {
            var encodingStartTime = DateTime.Now;

            await Task.Run(() =>
            {
                try
                {
                    // A negative result code makes ThrowExceptionForHR throw, while success codes
                    // return normally.
                    Marshal.ThrowExceptionForHR(
                        NativeMethods.EncodeToMP4ByMediaFoundation(
                            motionJpeg.FilePath,
                            outputPath,
                            motionJpeg.Fps,
                            outputWidth,
                            outputHeight,
                            i => progress.Report(i)));
                }
                catch (Exception e)
                {
                    throw new Exception("Encoding to H.264 failed. " + e.Message, e);
                }
            });

            var encodingTime = DateTime.Now - encodingStartTime;
            // Wall-clock encode time is written to the console alongside the video length.
            Console.WriteLine($"EncodingTime = {encodingTime} Duration = {motionJpeg.Duration}");

            return new RecordedVideo(
                VideoEncodingFormat.Mp4,
                outputPath,
                outputWidth,
                outputHeight,
                motionJpeg.Scale,
                motionJpeg.Duration,
                motionJpeg.Fps,
                motionJpeg.SystemAudioFilePath,
                motionJpeg.MicAudioFilePath);
        }

        static class NativeMethods
        {
            /// <summary>
            /// Strings are passed to the library as UTF-16.
            /// </summary>
            [DllImport("MFVideoEncoder.dll", EntryPoint = "EncodeToMP4", CharSet = CharSet.Unicode)]
            internal static extern int EncodeToMP4ByMediaFoundation(
                string motionJpegPath,
                string outputMp4Path,
                double fps, int outputWidth,
                int outputHeight,
                ProgressDelegate progress);

            [DllImport("MFVideoEncoder.dll", EntryPoint = "CheckLoadable")]
            internal static extern int CheckLoadable();
        }

        delegate void ProgressDelegate(int progress);
    }
}
