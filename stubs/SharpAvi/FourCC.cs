// Replacement for SharpAvi (not served here): four-character codes and the values the callers use.
using System.Text;

namespace SharpAvi
{
    /// <summary>
    /// A four-character code as it is stored in an AVI file.
    /// </summary>
    public struct FourCC
    {
        private readonly string _value;

        public FourCC(string value)
        {
            _value = value;
        }

        public uint ToUInt32()
        {
            var bytes = Encoding.ASCII.GetBytes(_value.PadRight(4));
            return (uint)(bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24);
        }

        public override string ToString() => _value;
    }

    public static class KnownFourCCs
    {
        public static class Codecs
        {
            public static readonly FourCC MotionJpeg = new("MJPG");
        }
    }

    public enum BitsPerPixel
    {
        Bpp32 = 32,
    }
}
