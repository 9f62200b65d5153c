/*
 * Hosts child controls in the content panel and scrolls them by setting that panel's Top to the
 * negative current offset, beside a ScrollThumb. Callers set ContentHeight themselves; the panel
 * does not measure its children. Scrolling works as in ItemListBox: wheel input moves
 * targetOffset, and a 15ms timer eases currentOffset toward it. UpdateContentBounds then applies
 * the result to both the content panel and the bar.
 */
using App;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MapUi
{
    /// <summary>可平滑滚动的内容容器。</summary>
    internal sealed class ScrollPanel : Panel, IRowSink
    {
        public const int ScrollBarWidth = 14;
        
        /// <summary>
        /// Callers add children here; the panel is kept at least as tall as the viewport.
        /// </summary>
        public readonly Panel content = new Panel();
        
        private readonly ScrollThumb scrollBar = new ScrollThumb();

        private int contentHeight;

        private readonly Timer scrollTimer = new Timer { Interval = 15 };

        private float currentOffset;

        private float targetOffset;

        public ScrollPanel()
        {
            DoubleBuffered = true;
            // Added first, the bar sits above content in z-order, so it stays visible over the
            // children.
            Controls.Add(this.scrollBar);
            Controls.Add(this.content);
            this.scrollBar.Scrolled += OnScrollBarScrolled;
            this.scrollTimer.Tick += OnAnimationTick;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) this.scrollTimer.Dispose();
            base.Dispose(disposing);
        }

        public void SetBackground(Color color)
        {
            BackColor = color;
            content.BackColor = color;
        }

        /// <summary>内容区域宽度（在滚动条左侧）。</summary>
        public int ViewportWidth
        {
            // Reserves 14px on the right for the bar whether or not the bar is visible.
            get { return Width - ScrollBarWidth; }
        }

        public int ContentHeight
        {
            get
            {
                return this.contentHeight;
            }
            set
            {
                this.contentHeight = value;
                UpdateScrollBar();
            }
        }

        private void UpdateScrollBar()
        {
            // Places the bar 1px from the right edge, inset 4px at top and bottom, then clamps
            // both offsets after the extents change.
            this.scrollBar.SetBounds(Width - this.scrollBar.Width - 1, 4, scrollBar.Width, Math.Max(10, Height - 8));
            this.scrollBar.SetExtents(this.contentHeight, Height);
            this.targetOffset = Math.Min(this.targetOffset, this.scrollBar.MaxOffset);
            this.currentOffset = Math.Min(this.currentOffset, this.scrollBar.MaxOffset);
            UpdateContentBounds();
        }

        /// <summary>内容区域与内容高度变化后重新定位内部容器。</summary>
        private void UpdateContentBounds()
        {
            int top = -(int)Math.Round(this.currentOffset);
            // SetBounds runs only when position or size differs, so animation ticks that move
            // nothing cause no relayout.
            if (this.content.Top != top || this.content.Width != ViewportWidth || this.content.Height != Math.Max(this.contentHeight, Height))
            {
                this.content.SetBounds(0, top, ViewportWidth, Math.Max(this.contentHeight, Height));
            }
            this.scrollBar.SetOffsetSilently((int)Math.Round(this.currentOffset));
        }

        public void Accept(int delta)
        {
            if (!this.scrollBar.Visible)
            {
                return;
            }
            // Same wheel mapping as ItemListBox: a 120 notch moves the target 96px, clamped to
            // 0..MaxOffset.
            this.targetOffset = Math.Max(0f, Math.Min(this.scrollBar.MaxOffset, this.targetOffset - delta * 0.8f));
            this.scrollTimer.Start();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateScrollBar();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            Accept(e.Delta);
            HandledMouseEventArgs handled = e as HandledMouseEventArgs;
            if (handled != null)
            {
                handled.Handled = true;
            }
        }

        private void OnScrollBarScrolled()
        {
            // Jumps without animation; any running timer stops on its next tick because the gap is
            // zero.
            this.targetOffset = (this.currentOffset = this.scrollBar.Offset);
            UpdateContentBounds();
        }

        private void OnAnimationTick(object sender, EventArgs e)
        {
            // Closes 32% of the gap per tick and snaps once it is under 0.7px, as in ItemListBox.
            float gap = this.targetOffset - this.currentOffset;
            if (!(Math.Abs(gap) < 0.7f))
            {
                this.currentOffset += gap * 0.32f;
            }
            else
            {
                this.currentOffset = this.targetOffset;
                this.scrollTimer.Stop();
            }
            UpdateContentBounds();
        }
    }
}
