// Stand-in for Windows.Graphics.DirectX: the pixel format the capture frame pool is asked for.
namespace Windows.Graphics.DirectX;

public enum DirectXPixelFormat
{
    B8G8R8A8UIntNormalized = 87,
}
