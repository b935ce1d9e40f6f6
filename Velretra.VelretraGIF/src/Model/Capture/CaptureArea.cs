/*
 * Describes a screen region to capture: its position, size and scale, all set once in the
 * constructor.
 */
using System.Windows.Forms;

namespace Velretra.VelretraGIF.Model.Capture;

public class CaptureArea
{
    public int X { get; private set; }
    public int Y { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public Scale Scale { get; private set; }

    public CaptureArea(int x, int y, int width, int height, Scale scale)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
        Scale = scale;
    }
}
