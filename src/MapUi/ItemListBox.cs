/*
 * A row list in which subclasses supply row heights, selectability and drawing through the virtual
 * methods. This base handles scrolling, hit-testing, hover, selection and keyboard navigation over
 * Items. Row positions are recomputed by summing heights on demand; cachedContentHeight only
 * detects when the total changed, so the embedded ScrollThumb can be resized. Scrolling keeps a
 * targetOffset and a currentOffset. Wheel, keys and EnsureVisible move the target, and a 15ms
 * timer eases the current value toward it; drags on the bar move both at once.
 */
using App;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MapUi
{
    /// <summary>可平滑滚动的项目列表。</summary>
    internal class ItemListBox : Control, IRowSink
    {
        public string EmptyText;

        /// <summary>
        /// Callers may change this list directly; painting and the SelectedIndex getter tolerate
        /// that, and ValidateSelection resyncs the selection and the bar.
        /// </summary>
        public readonly List<object> Items = new List<object>();

        public int ItemHeight = 64;                   // 无自身高度时的回退值

        private readonly ScrollThumb scrollBar = new ScrollThumb();             // 滚动条

        private readonly Timer scrollTimer = new Timer { Interval = 15 };

        private int selectedIndex = -1;                  // 选中项

        private int hoverIndex = -1;                  // 悬停项

        /// <summary>
        /// The -1 start value forces the first paint or EnsureVisible to size the scroll bar.
        /// </summary>
        private int cachedContentHeight = -1;
        /// <summary>
        /// currentOffset is what gets drawn and targetOffset is where the animation is heading;
        /// both are kept within 0 and the bar's MaxOffset.
        /// </summary>
        private float currentOffset;
        private float targetOffset;

        public event EventHandler SelectionChanged;

        public ItemListBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.StandardDoubleClick | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = UiTheme.SurfaceAlt;
            scrollBar.Scrolled += OnScrollBarScrolled;
            Controls.Add(scrollBar);
            scrollTimer.Tick += OnAnimationTick;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                scrollTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>每行高度；默认返回 ItemHeight。</summary>
        protected virtual int GetItemHeight(int index)
        {
            return ItemHeight;
        }

        /// <summary>项目是否可选中。</summary>
        protected virtual bool IsItemSelectable(int index)
        {
            return true;
        }

        /// <summary>在 bounds 中绘制一行。</summary>
        protected virtual void DrawItem(Graphics g, int index, Rectangle bounds, bool selected, bool hover)
        {
        }

        protected int ContentWidth
        {
            // Reserves the bar width plus 4px only while the bar is visible, so rows use the full
            // width when everything fits.
            get { return Width - ((this.scrollBar.Visible) ? (this.scrollBar.Width + 4) : 0); }
        }

        /// <summary>第 0..count-1 行的总高度。</summary>
        private int HeightBefore(int count)
        {
            // Linear in count; indexes past Items.Count are ignored, so HeightBefore(Items.Count)
            // is the full content height.
            int total = 0;
            for (int i = 0; i < count && i < this.Items.Count; i++)
            {
                total += this.GetItemHeight(i);
            }
            return total;
        }

        private int TotalHeight
        {
            get { return this.HeightBefore(this.Items.Count); }
        }

        /// <summary>y 坐标所属的行；不在任何行上时为 -1。</summary>
        private int RowAt(int y)
        {
            // Converts the client y to content y using the rounded drawn offset, then walks the
            // rows adding up heights; a y past the last row gives -1.
            y += (int)Math.Round(this.currentOffset);
            int rowTop = 0;
            for (int i = 0; i < this.Items.Count; i++)
            {
                int rowHeight = this.GetItemHeight(i);
                if (y >= rowTop && y < rowTop + rowHeight)
                {
                    return i;
                }
                rowTop += rowHeight;
            }
            return -1;
        }

        private void UpdateScrollBar()
        {
            this.cachedContentHeight = this.TotalHeight;
            // The bar is inset 4px at top and bottom and is never shorter than 10px, but its
            // extents use the full control height as the view.
            this.scrollBar.SetBounds(Width - this.scrollBar.Width, 4, this.scrollBar.Width, Math.Max(10, Height - 8));
            this.scrollBar.SetExtents(this.cachedContentHeight, Height);
            float maxOffset = this.scrollBar.MaxOffset;
            // Clamps both offsets when content shrinks, so the list does not stay scrolled past
            // its end.
            if (this.targetOffset > maxOffset)
            {
                this.targetOffset = maxOffset;
            }
            if (this.currentOffset > maxOffset)
            {
                this.currentOffset = maxOffset;
            }
        }

        public void ClearLayout()
        {
        }

        /// <summary>数据项发生变化后调用：重算高度同时若选中项已不存在则取消。</summary>
        public void ValidateSelection()
        {
            // Clears a selection left pointing past the end, without raising SelectionChanged.
            if (selectedIndex >= Items.Count)
            {
                selectedIndex = -1;
            }
            this.UpdateScrollBar();
            Invalidate();
        }

        /// <summary>选中一行；负数或不可选中的行取消。</summary>
        public int SelectedIndex
        {
            get
            {
                // Guards against Items shrinking before ValidateSelection runs.
                if (selectedIndex >= Items.Count)
                {
                    return -1;
                }
                return selectedIndex;
            }
            set
            {
                // An out-of-range value becomes -1. An unselectable row falls through to the next
                // row only if that one is selectable; otherwise nothing is selected. Example: with
                // row 2 unselectable and row 3 selectable, setting 2 selects 3.
                int index = (value >= 0 && value < Items.Count) ? value : -1;
                if (index >= 0 && !IsItemSelectable(index))
                {
                    index = ((index + 1 < Items.Count && IsItemSelectable(index + 1)) ? (index + 1) : -1);
                }
                if (index == selectedIndex)
                {
                    return;
                }
                selectedIndex = index;
                if (index >= 0)
                {
                    // Only a real change scrolls the row into view and raises SelectionChanged.
                    EnsureVisible(index);
                }
                Invalidate();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>当前选中数据项；无选中时为 null。</summary>
        public object SelectedItem
        {
            get
            {
                if (this.SelectedIndex < 0)
                {
                    return null;
                }
                return this.Items[this.SelectedIndex];
            }
        }

        /// <summary>
        /// Bypasses the range and selectability checks, scrolling and SelectionChanged; the index
        /// is stored as given.
        /// </summary>
        protected void SetSelectedIndexRaw(int index)
        {
            this.selectedIndex = index;
            Invalidate();
        }

        /// <summary>顶部可见的行；设置时立即滚动到该行。</summary>
        public int TopIndex
        {
            get
            {
                // RowAt(0) is -1 for an empty list, so that case reports 0.
                return Math.Max(0, this.RowAt(0));
            }
            set
            {
                if (value >= 0 && value < this.Items.Count)
                {
                    // Jumps without animation to the row's top, which ScrollTo clamps to
                    // MaxOffset.
                    this.ScrollTo(this.HeightBefore(value), false);
                }
            }
        }

        private void EnsureVisible(int index)
        {
            if (this.cachedContentHeight != this.TotalHeight)
            {
                this.UpdateScrollBar();
            }
            // Compares against targetOffset, not currentOffset, so repeated key presses during an
            // animation build on the destination. Example: row top 640, height 64, target 0, view
            // 300: the bottom at 704 exceeds 300, so the target becomes 404.
            int rowTop = this.HeightBefore(index);
            int rowHeight = this.GetItemHeight(index);
            if (rowTop < this.targetOffset)
            {
                this.ScrollTo(rowTop, true);
            }
            else if (rowTop + rowHeight > this.targetOffset + Height)
            {
                this.ScrollTo(rowTop + rowHeight - Height, true);
            }
        }

        private void ScrollTo(float offset, bool animate)
        {
            // Clamped to the bar's range, which UpdateScrollBar must already have set for the
            // current content.
            this.targetOffset = Math.Max(0f, Math.Min(this.scrollBar.MaxOffset, offset));
            if (animate)
            {
                this.scrollTimer.Start();
            }
            else
            {
                this.currentOffset = this.targetOffset;
                // The silent update keeps Scrolled from firing back into OnScrollBarScrolled.
                this.scrollBar.SetOffsetSilently((int)this.currentOffset);
                Invalidate();
            }
        }

        /// <summary>
        /// A positive wheel delta scrolls up, and one 120 notch moves the target 96px; the call
        /// does nothing while everything fits.
        /// </summary>
        public void Accept(int delta)
        {
            if (this.scrollBar.Visible)
            {
                this.ScrollTo(this.targetOffset - delta * 0.8f, true);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.UpdateScrollBar();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus here lets the keyboard handlers run after a click.
            Focus();
            if (e.Button == MouseButtons.Left)
            {
                int row = this.RowAt(e.Y);
                if (row >= 0 && IsItemSelectable(row))
                {
                    SelectedIndex = row;
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int row = this.RowAt(e.Y);
            if (row >= 0 && !IsItemSelectable(row))
            {
                row = -1;
            }
            if (row != this.hoverIndex)
            {
                this.hoverIndex = row;
                // Hover and the hand cursor apply only to selectable rows, and a repaint happens
                // only when the hovered row changes.
                Cursor = ((row >= 0) ? Cursors.Hand : Cursors.Default);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (this.hoverIndex != -1)
            {
                this.hoverIndex = -1;
                Invalidate();
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            this.Accept(e.Delta);
            HandledMouseEventArgs handledMouseEventArgs = e as HandledMouseEventArgs;
            if (handledMouseEventArgs != null)
            {
                // Marking the event handled keeps the wheel message from being passed on to the
                // parent.
                handledMouseEventArgs.Handled = true;
            }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Arrows, Home, End and Page Up/Down are claimed as input keys, so they reach
            // OnKeyDown instead of moving focus.
            switch (keyData)
            {
                case Keys.Up:
                    break;
                case Keys.Down:
                    break;
                default:
                    if (keyData != Keys.Home && keyData != Keys.End && keyData != Keys.Prior && keyData != Keys.Next)
                    {
                        return base.IsInputKey(keyData);
                    }
                    break;
            }
            return true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            int count = this.Items.Count;
            int current = this.SelectedIndex;
            switch (e.KeyCode)
            {
                case Keys.Up:
                    // With nothing selected, Up starts past the end and Down starts at -1, so they
                    // pick the last and first selectable rows. When no selectable row is found,
                    // FindSelectable returns the start, which SelectedIndex turns into -1 or
                    // leaves as the current row.
                    SelectedIndex = this.FindSelectable((current < 0) ? count : current, -1, count);
                    break;
                case Keys.Down:
                    SelectedIndex = this.FindSelectable(current, 1, count);
                    break;
                case Keys.Home:
                    SelectedIndex = this.FindSelectable(-1, 1, count);
                    break;
                case Keys.End:
                    SelectedIndex = this.FindSelectable(count, -1, count);
                    break;
                case Keys.Prior:
                    // Page keys move the view by 90% of the height and leave the selection alone.
                    this.ScrollTo(this.targetOffset - Height * 0.9f, true);
                    break;
                case Keys.Next:
                    this.ScrollTo(this.targetOffset + Height * 0.9f, true);
                    break;
                default:
                    base.OnKeyDown(e);
                    return;
            }
            e.Handled = true;
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            UiTheme.ApplyHighQualityRendering(graphics);
            graphics.Clear(BackColor);
            // Resizes the bar when the total height changed since the last update, which catches
            // direct edits to Items.
            if (this.cachedContentHeight != this.TotalHeight)
            {
                this.UpdateScrollBar();
            }
            int y = -(int)Math.Round(this.currentOffset);
            int width = ContentWidth;
            // Rows entirely above the top are skipped, and the loop stops at the first row that
            // starts below the bottom edge.
            for (int i = 0; i < this.Items.Count && y < Height; i++)
            {
                int rowHeight = this.GetItemHeight(i);
                if (y + rowHeight > 0)
                {
                    this.DrawItem(graphics, i, new Rectangle(0, y, width, rowHeight), i == this.selectedIndex, i == this.hoverIndex);
                }
                y += rowHeight;
            }
            if (this.Items.Count == 0 && !string.IsNullOrEmpty(this.EmptyText))
            {
                TextRenderer.DrawText(graphics, this.EmptyText, Fonts.Body, new Rectangle(20, 20, Width - 40, Height - 40), UiTheme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
        }

        private void OnScrollBarScrolled()
        {
            int offset = this.scrollBar.Offset;
            // A bar drag moves both offsets together; a running timer then stops on its next tick
            // because the gap is zero.
            this.targetOffset = offset;
            this.currentOffset = offset;
            Invalidate();
        }

        private void OnAnimationTick(object sender, EventArgs e)
        {
            // Each 15ms tick closes 32% of the remaining gap and snaps once the gap is under
            // 0.7px. Example: a 100px gap shrinks to 68, then 46.2, then 31.4, and so on.
            float gap = this.targetOffset - this.currentOffset;
            if (Math.Abs(gap) < 0.7f)
            {
                this.currentOffset = this.targetOffset;
                this.scrollTimer.Stop();
            }
            else
            {
                this.currentOffset += gap * 0.32f;
            }
            this.scrollBar.SetOffsetSilently((int)Math.Round(this.currentOffset));
            Invalidate();
        }

        private int FindSelectable(int start, int step, int count)
        {
            // Steps away from start, skipping start itself, until it finds a selectable row or
            // reaches the end of the list; returns start when none is found.
            for (int i = start + step; i >= 0 && i < count; i += step)
            {
                if (IsItemSelectable(i))
                {
                    return i;
                }
            }
            return start;
        }
    }
}
