using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// The area selection over the screen: a drag draws the area, and its release raises
    /// AreaSelected with the area in screen pixels and the display scale. Once an area is chosen
    /// (ShowArea) it only frames it and lets the mouse through to the windows below.
    /// </summary>
    public class AreaSelector : Canvas
    {
        public static readonly RoutedEvent AreaSelectedEvent =
            EventManager.RegisterRoutedEvent(nameof(AreaSelected), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AreaSelector));

        private readonly Rectangle _frame = new Rectangle { Stroke = Brushes.Red, StrokeThickness = 2, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        private Point? _dragStart;

        public AreaSelector()
        {
            // Nearly clear, yet it takes the mouse from the windows below.
            Background = new SolidColorBrush(Color.FromArgb(0x30, 0, 0, 0));
            Cursor = Cursors.Cross;
            Children.Add(_frame);
        }

        public event RoutedEventHandler AreaSelected
        {
            add => AddHandler(AreaSelectedEvent, value);
            remove => RemoveHandler(AreaSelectedEvent, value);
        }

        public event EventHandler DragStarted;

        /// <summary>
        /// Frames the area being recorded, given in screen pixels; the selection is over.
        /// </summary>
        public void ShowArea(int left, int top, int width, int height)
        {
            _dragStart = null;
            Background = null;
            Frame(PointFromScreen(new Point(left, top)), PointFromScreen(new Point(left + width, top + height)));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(this);
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragStart != null)
            {
                // The first move with the button held begins the drag; a click alone draws no frame.
                if (_frame.Visibility == Visibility.Collapsed)
                {
                    DragStarted?.Invoke(this, EventArgs.Empty);
                }
                Frame(_dragStart.Value, e.GetPosition(this));
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_dragStart == null)
            {
                return;
            }
            var start = PointToScreen(_dragStart.Value);
            var end = PointToScreen(e.GetPosition(this));
            _dragStart = null;
            ReleaseMouseCapture();
            var dpi = VisualTreeHelper.GetDpi(this);
            var left = (int)Math.Round(Math.Min(start.X, end.X));
            var top = (int)Math.Round(Math.Min(start.Y, end.Y));
            var width = (int)Math.Round(Math.Abs(end.X - start.X));
            var height = (int)Math.Round(Math.Abs(end.Y - start.Y));
            // A click without a drag selects nothing.
            if (width == 0 || height == 0)
            {
                _frame.Visibility = Visibility.Collapsed;
                return;
            }
            RaiseEvent(new AreaSelectionRoutedEventArgs(AreaSelectedEvent, left, top, width, height, dpi.DpiScaleX, dpi.DpiScaleY));
        }

        /// <summary>
        /// The frame is drawn just outside the area, so it is not recorded.
        /// </summary>
        private void Frame(Point corner, Point oppositeCorner)
        {
            var rect = new Rect(corner, oppositeCorner);
            rect.Inflate(_frame.StrokeThickness, _frame.StrokeThickness);
            SetLeft(_frame, rect.Left);
            SetTop(_frame, rect.Top);
            _frame.Width = rect.Width;
            _frame.Height = rect.Height;
            _frame.Visibility = Visibility.Visible;
        }
    }
}
