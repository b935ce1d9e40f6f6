// Stand-in for Windows.Graphics: the Windows Runtime's integer size and rectangle.
namespace Windows.Graphics;

public struct SizeInt32
{
    public int Width;
    public int Height;
}

public struct RectInt32
{
    public int X;
    public int Y;
    public int Width;
    public int Height;
}
