/*
 * Carries a selected screen area's left, top, width and height, named as physical values, with X
 * and Y scale factors as the payload of a WPF routed event; only the constructor assigns them, and
 * every setter is private.
 */
using System.Windows;

namespace Velretra.VelretraGIF.UI.Capture
{
    public class AreaSelectionRoutedEventArgs : RoutedEventArgs
    {
        public int LeftPhysical { get; private set; }
        public int TopPhysical { get; private set; }
        public int WidthPhysical { get; private set; }
        public int HeightPhysical { get; private set; }
        public double ScaleX { get; private set; }
        public double ScaleY { get; private set; }

        public AreaSelectionRoutedEventArgs(RoutedEvent revent, int left, int top, int width, int height, double scaleX, double scaleY) : base (revent)
        {
            LeftPhysical = left;
            TopPhysical = top;
            WidthPhysical = width;
            HeightPhysical = height;
            ScaleX = scaleX;
            ScaleY = scaleY;
        }
    }
}
