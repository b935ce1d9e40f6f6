// Replacement for SharpAvi (not served here): a writer of single-video-stream AVI files.
using System;
using System.Collections.Generic;
using System.IO;

namespace SharpAvi.Output
{
    public interface IAviVideoStream
    {
        FourCC Codec { get; set; }

        void WriteFrame(bool isKeyFrame, byte[] frameData, int startIndex, int count);
    }

    /// <summary>
    /// Writes a RIFF AVI with one video stream: frames go to the 'movi' list as they come, and
    /// Dispose adds the 'idx1' index and fills in the headers, whose size is fixed.
    /// </summary>
    public class AviWriter : IDisposable
    {
        // RIFF, hdrl LIST, avih, strl LIST, strh, strf and the movi LIST header.
        private const int HeaderLength = 12 + 12 + (8 + 56) + 12 + (8 + 56) + (8 + 40) + 12;
        private const int MoviListStart = HeaderLength - 4;
        private const uint KeyFrameFlag = 0x10;
        private const uint HasIndexFlag = 0x10;

        private readonly BinaryWriter _writer;
        private readonly List<(uint Flags, uint Offset, uint Size)> _index = new();
        private VideoStream _stream;

        public decimal FramesPerSecond { get; set; } = 1;

        public AviWriter(string fileName)
        {
            _writer = new BinaryWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write));
            _writer.Seek(HeaderLength, SeekOrigin.Begin);
        }

        public IAviVideoStream AddVideoStream(int width, int height, BitsPerPixel bitsPerPixel)
        {
            // Only one stream is accepted here, so a second call throws; SharpAvi's writer takes
            // several video and audio streams.
            if (_stream != null)
            {
                throw new InvalidOperationException("This writer holds one video stream.");
            }
            return _stream = new VideoStream(this, width, height, (int)bitsPerPixel);
        }

        private void WriteFrame(bool isKeyFrame, byte[] data, int startIndex, int count)
        {
            // The whole file is one RIFF list whose idx1 index holds 32-bit offsets counted from
            // the movi list. SharpAvi, by contrast, writes OpenDML indexes and further RIFF lists
            // so that files can grow large.
            _index.Add((isKeyFrame ? KeyFrameFlag : 0, (uint)(_writer.BaseStream.Position - MoviListStart), (uint)count));
            WriteChunkHeader("00dc", (uint)count);
            _writer.Write(data, startIndex, count);
            if (count % 2 == 1)
            {
                _writer.Write((byte)0);
            }
        }

        public void Dispose()
        {
            var moviEnd = _writer.BaseStream.Position;
            WriteChunkHeader("idx1", (uint)(_index.Count * 16));
            foreach (var (flags, offset, size) in _index)
            {
                _writer.Write(new FourCC("00dc").ToUInt32());
                _writer.Write(flags);
                _writer.Write(offset);
                _writer.Write(size);
            }
            var fileLength = _writer.BaseStream.Position;

            var stream = _stream ?? new VideoStream(this, 0, 0, 32);
            // The rate is frames per scale units of a second: 25.3 fps is 25300 / 1000.
            const uint scale = 1000;
            var rate = (uint)Math.Round(FramesPerSecond * scale);
            var maxFrameSize = 0u;
            _index.ForEach(entry => maxFrameSize = Math.Max(maxFrameSize, entry.Size));
            var frames = (uint)_index.Count;

            _writer.Seek(0, SeekOrigin.Begin);
            WriteListHeader("RIFF", (uint)(fileLength - 8), "AVI ");
            WriteListHeader("LIST", 4 + (8 + 56) + 12 + (8 + 56) + (8 + 40), "hdrl");

            WriteChunkHeader("avih", 56);
            _writer.Write(rate == 0 ? 0u : (uint)(1000000.0 * scale / rate)); // microseconds per frame
            _writer.Write((uint)(maxFrameSize * (double)FramesPerSecond)); // max bytes per second
            _writer.Write(0u); // padding granularity
            _writer.Write(HasIndexFlag);
            _writer.Write(frames);
            _writer.Write(0u); // initial frames
            _writer.Write(1u); // streams
            _writer.Write(maxFrameSize); // suggested buffer size
            _writer.Write(stream.Width);
            _writer.Write(stream.Height);
            _writer.Write(new byte[16]); // reserved

            WriteListHeader("LIST", 4 + (8 + 56) + (8 + 40), "strl");
            WriteChunkHeader("strh", 56);
            _writer.Write(new FourCC("vids").ToUInt32());
            _writer.Write(stream.Codec.ToUInt32());
            _writer.Write(0u); // flags
            _writer.Write((ushort)0); // priority
            _writer.Write((ushort)0); // language
            _writer.Write(0u); // initial frames
            _writer.Write(scale);
            _writer.Write(rate);
            _writer.Write(0u); // start
            _writer.Write(frames); // length
            _writer.Write(maxFrameSize); // suggested buffer size
            _writer.Write(uint.MaxValue); // quality: default
            _writer.Write(0u); // sample size: varies
            _writer.Write((short)0); // frame rectangle
            _writer.Write((short)0);
            _writer.Write((short)stream.Width);
            _writer.Write((short)stream.Height);

            // BITMAPINFOHEADER
            WriteChunkHeader("strf", 40);
            _writer.Write(40u);
            _writer.Write(stream.Width);
            _writer.Write(stream.Height);
            _writer.Write((ushort)1); // planes
            _writer.Write((ushort)stream.BitsPerPixel);
            _writer.Write(stream.Codec.ToUInt32());
            _writer.Write((uint)(stream.Width * stream.Height * stream.BitsPerPixel / 8));
            _writer.Write(new byte[16]); // resolution and colour counts

            WriteListHeader("LIST", (uint)(moviEnd - MoviListStart), "movi");
            _writer.Dispose();
        }

        private void WriteChunkHeader(string id, uint size)
        {
            _writer.Write(new FourCC(id).ToUInt32());
            _writer.Write(size);
        }

        private void WriteListHeader(string id, uint size, string type)
        {
            WriteChunkHeader(id, size);
            _writer.Write(new FourCC(type).ToUInt32());
        }

        private sealed class VideoStream(AviWriter writer, int width, int height, int bitsPerPixel) : IAviVideoStream
        {
            public int Width { get; } = width;
            public int Height { get; } = height;
            public int BitsPerPixel { get; } = bitsPerPixel;
            public FourCC Codec { get; set; } = KnownFourCCs.Codecs.MotionJpeg;

            public void WriteFrame(bool isKeyFrame, byte[] frameData, int startIndex, int count) =>
                writer.WriteFrame(isKeyFrame, frameData, startIndex, count);
        }
    }
}
