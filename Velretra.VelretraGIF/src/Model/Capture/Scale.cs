/*
 * Holds a pair of horizontal and vertical scale factors, fixed at construction.
 */
namespace Velretra.VelretraGIF.Model.Capture;

public class Scale
{
    public double X { get; private set; }
    public double Y { get; private set; }

    public Scale(double x, double y)
    {
        X = x;
        Y = y;
    }
}
