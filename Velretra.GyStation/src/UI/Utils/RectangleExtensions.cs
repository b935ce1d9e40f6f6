using System.Drawing;

namespace Velretra.GyStation.UI.Utils
{
    public static class RectangleExtensions
    {
        /// <summary>
        /// Like Rectangle.Contains, but a point on the right or bottom edge counts as inside.
        /// </summary>
        public static bool ContainsInclusive(this Rectangle rectangle, Point point)
        {
            return point.X >= rectangle.Left && point.X <= rectangle.Right
                && point.Y >= rectangle.Top && point.Y <= rectangle.Bottom;
        }
    }
}
