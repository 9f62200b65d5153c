/*
 * Draws a thin rounded track and thumb, and turns mouse input into a scroll offset clamped between
 * 0 and MaxOffset. The owner supplies sizes through SetExtents and mirrors its own animated
 * position through SetOffsetSilently. Only changes made through the Offset setter raise Scrolled,
 * so the owner's own updates are not echoed back. Dragging records its start point and captures
 * the mouse until release.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    /// <summary>内容滚动条。按下滑块可拖动，点轨道空白处向该方向翻页；改写 Offset 会触发 Scrolled。</summary>
    internal sealed class ScrollThumb : Control
    {
        public event Action Scrolled;

        // 内容总高/可视高等
        private int contentHeight, viewportHeight, offset;
        private bool hovered, dragging;
        private int dragStartY, dragStartOffset;

        public ScrollThumb()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Width = 12;
            Visible = false;
        }

        /// <summary>最大可滚动量。</summary>
        public int MaxOffset
        {
            get { return Math.Max(0, contentHeight - viewportHeight); }
        }

        /// <summary>当前滚动量。</summary>
        public int Offset
        {
            get
            {
                return offset;
            }
            set
            {
                // Clamps first and returns without an event when the clamped value equals the
                // current one, so repeated drags at an end raise nothing.
                int clamped = Math.Max(0, Math.Min(this.MaxOffset, value));
                if (clamped == this.offset)
                {
                    return;
                }
                this.offset = clamped;
                Invalidate();
                Scrolled?.Invoke();
            }
        }

        /// <summary>仅更新显示位置，不触发 Scrolled（供平滑动画逐帧刷新使用）。</summary>
        public void SetOffsetSilently(int value)
        {
            int clamped = Math.Max(0, Math.Min(this.MaxOffset, value));
            if (clamped != this.offset)
            {
                this.offset = clamped;
                Invalidate();
            }
        }

        /// <summary>更新内容总高与可视高度，自动显隐。</summary>
        public void SetExtents(int contentHeight, int viewportHeight)
        {
            this.contentHeight = contentHeight;
            this.viewportHeight = viewportHeight;
            // Re-clamps the offset directly, without raising Scrolled, when the content shrinks.
            this.offset = Math.Max(0, Math.Min(this.MaxOffset, this.offset));
            // The one-pixel margin keeps the bar hidden when content is only a pixel taller than
            // the view.
            this.Visible = (contentHeight > viewportHeight + 1);
            Invalidate();
        }

        private RectangleF GetThumbRect()
        {
            // Thumb length follows the visible fraction but never drops below 32px, and its top
            // moves over the remaining track. Example: height 400, view 400, content 1600 gives
            // 100px; offset 600 of MaxOffset 1200 puts its top at 150.
            float thumbHeight = Math.Max(32f, (float)Height * viewportHeight / Math.Max(1, contentHeight));
            float thumbTop = MaxOffset == 0 ? 0 : (Height - thumbHeight) * offset / MaxOffset;
            return new RectangleF(0, thumbTop, Width, thumbHeight);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hovered = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            RectangleF thumbRect = GetThumbRect();
            // A press on the thumb starts a drag. A press on the track above or below pages by
            // nine tenths of the view, using integer division, so a 300px view moves 270px.
            if (e.Y >= thumbRect.Y && e.Y <= thumbRect.Bottom)
            {
                dragging = true;
                this.dragStartY = e.Y;
                this.dragStartOffset = offset;
                // Capture keeps move and up events arriving while the pointer is outside the
                // control.
                Capture = true;
            }
            else
            {
                Offset = offset + ((e.Y < thumbRect.Y) ? -viewportHeight : viewportHeight) * 9 / 10;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging)
            {
                float freeTrack = Height - GetThumbRect().Height;
                if (freeTrack > 0)
                {
                    // Maps pointer travel on the free track to content offset, measured from the
                    // drag start. Example: free track 300, MaxOffset 1200, 30px down adds 120.
                    this.Offset = this.dragStartOffset + (int)((e.Y - this.dragStartY) * this.MaxOffset / freeTrack);
                }
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            dragging = false;
            Capture = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UiTheme.ApplyHighQualityRendering(g);
            UiTheme.PaintParentBackground(this, g);
            // The track widens from 5 to 8px on hover or drag and stays 2px from the right edge;
            // thumb opacity rises from idle to hover to drag.
            float trackWidth = hovered || dragging ? 8 : 5;
            float x = Width - trackWidth - 2;
            using (SolidBrush solidBrush = new SolidBrush(Color.FromArgb(hovered ? 22 : 10, 162, 189, 168)))
            {
                using (GraphicsPath graphicsPath = UiTheme.CreateRoundedRectPath(new RectangleF(x, 0, trackWidth, Height), trackWidth / 2))
                {
                    g.FillPath(solidBrush, graphicsPath);
                }
            }
            RectangleF thumbRect = GetThumbRect();
            using (SolidBrush thumbBrush = new SolidBrush(Color.FromArgb(dragging ? 200 : hovered ? 150 : 95, 162, 189, 168)))
            {
                using (GraphicsPath thumbPath = UiTheme.CreateRoundedRectPath(new RectangleF(x, thumbRect.Y, trackWidth, thumbRect.Height), trackWidth / 2))
                {
                    g.FillPath(thumbBrush, thumbPath);
                }
            }
        }
    }
}
