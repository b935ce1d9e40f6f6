/*
 * Works out where recorder controls go on screen. CalculateForCapturingArea places a box near the
 * mouse pointer: it tries five fixed offsets and keeps the first that lies wholly inside the
 * monitor under the pointer. Calculate places a control around a dragged rectangle: it tries
 * twelve outside positions in a fixed order against every monitor's working area. Only if none of
 * those fit does it fall back to a spot inside the rectangle's bottom-right corner, flagged
 * through CalculateResult so the caller knows the control overlaps the selection. All coordinates
 * are virtual-screen pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Velretra.VelretraGIF.UI.Capture
{
    public class RecorderControlPositionCalculator
    {
        /// <summary>
        /// キャプチャ範囲の位置を計算する
        /// 原点はメインモニタ左上
        /// </summary>
        /// <param name="mousePosition">マウス位置</param>
        /// <param name="controlSize">キャプチャ範囲コントロールサイズ</param>
        /// <param name="horizontalMargin">マウス位置からの水平方向のマージン</param>
        /// <param name="verticalMargin">マウス位置からの垂直方向のマージン</param>
        public Point CalculateForCapturingArea(Point mousePosition, Size controlSize, int horizontalMargin, int verticalMargin)
        {
            // Example: mouse (500,400), control 200x100, horizontal margin 10, vertical margin 20
            // gives a first candidate of (400,420), a box centred under the pointer and 20 px
            // below it.
            var positionsToCheck = new List<Point> // マウスの下中央、右上、右下、左下、左上の順に調べる
            {
                new Point(mousePosition.X - controlSize.Width / 2, mousePosition.Y + verticalMargin),
                new Point(mousePosition.X + horizontalMargin, mousePosition.Y - controlSize.Height - verticalMargin),
                new Point(mousePosition.X + horizontalMargin, mousePosition.Y + verticalMargin),
                new Point(mousePosition.X - controlSize.Width - horizontalMargin, mousePosition.Y + verticalMargin),
                new Point(mousePosition.X - controlSize.Width - horizontalMargin, mousePosition.Y - controlSize.Height - verticalMargin),
            };
            // The monitor is picked by the single pixel under the pointer; if no monitor holds it,
            // the primary screen is used, so a candidate spanning two monitors always fails.
            var screen = Screen.AllScreens.Where(s => s.Bounds.Contains(new Rectangle(mousePosition, new Size(1, 1)))).FirstOrDefault() ?? Screen.PrimaryScreen;
            foreach (var point in positionsToCheck)
            {
                // Full monitor bounds are used here, not the working area, so a candidate may
                // overlap the taskbar.
                if (screen.Bounds.Contains(new Rectangle(point, controlSize)))
                {
                    return point;
                }
            }
            // When no candidate fits, the below-centre position is returned even though it runs
            // off the monitor.
            return positionsToCheck[0];
        }

        /// <summary>
        /// キャプチャ範囲の周囲にコントロールを表示する位置を計算する。
        /// どこにも収まらない場合はキャプチャ範囲の右下端上に重なるように表示する。
        /// また、チェックをパスしなかった場合でもInsideDragRegionを見て自由に位置調整できる。
        /// </summary>
        /// <param name="dragRect">ドラッグした矩形領域</param>
        /// <param name="controlSize">コントロールのサイズ</param>
        /// <param name="margin">キャプチャ範囲とコントロールとのマージン</param>
        /// <returns>計算結果</returns>
        public CalculateResult Calculate(Rectangle dragRect, Size controlSize, int margin = 0)
        {
            // Integer division rounds toward zero, so an odd width or height puts the centre half
            // a pixel left or up.
            var dragRectBottomCenterPoint = dragRect.Location + new Size(dragRect.Width / 2, dragRect.Height);
            // Example: dragRect (100,100,400,300), control 120x40, margin 8 gives bottom centre
            // (300,400) and a candidate at (240,408).
            var positionWhenUnderCenter = new Rectangle(dragRectBottomCenterPoint + new Size(-controlSize.Width / 2, margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenUnderCenter))
            {
                return new CalculateResult { Rect = positionWhenUnderCenter };
            }
            var dragRectTopCenterPoint = dragRect.Location + new Size(dragRect.Width / 2, 0);
            var positionWhenTopCenter = new Rectangle(dragRectTopCenterPoint + new Size(-controlSize.Width / 2, -controlSize.Height - margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenTopCenter))
            {
                return new CalculateResult { Rect = positionWhenTopCenter };
            }
            var dragRectRightCenterPoint = dragRect.Location + dragRect.Size + new Size(0, -dragRect.Height / 2);
            var positionWhenRightCenter = new Rectangle(dragRectRightCenterPoint + new Size(margin, -controlSize.Height / 2), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenRightCenter))
            {
                return new CalculateResult { Rect = positionWhenRightCenter };
            }
            var dragRectLeftCenterPoint = dragRect.Location + new Size(0, dragRect.Height / 2);
            var positionWhenLeftCenter = new Rectangle(dragRectLeftCenterPoint + new Size(-controlSize.Width - margin, -controlSize.Height / 2), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenLeftCenter))
            {
                return new CalculateResult { Rect = positionWhenLeftCenter };
            }
            // From here the control sits above or below the rectangle, aligned to one of its
            // corners instead of centred.
            var dragRectRightBottomPoint = dragRect.Location + dragRect.Size;
            var positionWhenRightBottom = new Rectangle(dragRectRightBottomPoint + new Size(-controlSize.Width, margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenRightBottom))
            {
                return new CalculateResult { Rect = positionWhenRightBottom };
            }
            var dragRectLeftBottomPoint = dragRect.Location + new Size(0, dragRect.Height);
            var positionWhenLeftBottom = new Rectangle(dragRectLeftBottomPoint + new Size(0, margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenLeftBottom))
            {
                return new CalculateResult { Rect = positionWhenLeftBottom };
            }
            var dragRectRightTopPoint = dragRect.Location + new Size(dragRect.Width, 0);
            var positionWhenRightTop = new Rectangle(dragRectRightTopPoint + new Size(-controlSize.Width, -controlSize.Height - margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenRightTop))
            {
                return new CalculateResult { Rect = positionWhenRightTop };
            }
            var dragRectLeftTopPoint = dragRect.Location;
            var positionWhenLeftTop = new Rectangle(dragRectLeftTopPoint + new Size(0, -controlSize.Height - margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenLeftTop))
            {
                return new CalculateResult { Rect = positionWhenLeftTop };
            }
            // These four place the control beside the rectangle, level with its bottom or top
            // edge.
            var positionWhenRightBottomOutside = new Rectangle(dragRectRightBottomPoint + new Size(margin, -controlSize.Height), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenRightBottomOutside))
            {
                return new CalculateResult { Rect = positionWhenRightBottomOutside };
            }
            var positionWhenRightTopOutside = new Rectangle(dragRectRightTopPoint + new Size(margin, 0), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenRightTopOutside))
            {
                return new CalculateResult { Rect = positionWhenRightTopOutside };
            }
            var positionWhenLeftBottomOutside = new Rectangle(dragRectLeftBottomPoint + new Size(-controlSize.Width - margin, -controlSize.Height), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenLeftBottomOutside))
            {
                return new CalculateResult { Rect = positionWhenLeftBottomOutside };
            }
            var positionWhenLeftTopOutside = new Rectangle(dragRectLeftTopPoint + new Size(-controlSize.Width - margin, 0), controlSize);
            if (SomeScreenWorkingAreaContainRect(positionWhenLeftTopOutside))
            {
                return new CalculateResult { Rect = positionWhenLeftTopOutside };
            }
            // Last resort: the control sits inside the rectangle's bottom-right corner, inset by
            // margin on both axes.
            var controlLocationWhenRightBottom = dragRectRightBottomPoint + new Size(-controlSize.Width, -controlSize.Height);
            var positionWhenRightBottomInside = new Rectangle(controlLocationWhenRightBottom + new Size(-margin, -margin), controlSize);
            // One-pixel rect at the rectangle's own bottom-right pixel, before the margin inset,
            // used only to find the monitor the corner lies on.
            var controlRightBottomMiniRect = new Rectangle(controlLocationWhenRightBottom + new Size(controlSize.Width - 1, controlSize.Height - 1), new Size(1, 1));
            // With no monitor under that pixel, the inside position is returned unadjusted.
            var screen = Screen.AllScreens.Where(s => s.Bounds.IntersectsWith(controlRightBottomMiniRect)).FirstOrDefault();
            if (screen != null)
            {
                if (positionWhenRightBottomInside.Bottom > screen.WorkingArea.Bottom)
                {
                    // Example: dragRect right-bottom (500,400), control 120x40, margin 8 gives top
                    // 352 and bottom 392. If the working area ends at 380, the overflow is 12, so
                    // the new top is 352-12-8=332.
                    positionWhenRightBottomInside.Location = new Point(positionWhenRightBottomInside.Left, positionWhenRightBottomInside.Top - (positionWhenRightBottomInside.Bottom - screen.WorkingArea.Bottom) - margin);
                }
            }
            // InsideDragRegion is set only on this path; every earlier return leaves it false.
            return new CalculateResult { Rect = positionWhenRightBottomInside, InsideDragRegion = true };
        }

        /// <summary>
        /// Result of Calculate: the screen rectangle for the control, and whether it had to be
        /// placed over the dragged region.
        /// </summary>
        public class CalculateResult
        {
            public Rectangle Rect { get; set; }
            public bool InsideDragRegion { get; set; }
        }

        private bool SomeScreenWorkingAreaContainRect(Rectangle rect)
        {
            // The whole rect must fit in a single monitor's working area; a rect straddling two
            // monitors fails even if both together cover it.
            return Screen.AllScreens.Any(s => s.WorkingArea.Contains(rect));
        }

        private bool SomeScreenContainRect(Rectangle rect)
        {
            // Same test against full monitor bounds, which include taskbars.
            return Screen.AllScreens.Any(s => s.Bounds.Contains(rect));
        }
    }
}
