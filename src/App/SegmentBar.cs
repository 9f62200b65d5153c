/*
 * Draws a rounded bar split into equal-width segments, one per entry in Items, and reports clicks
 * to registered listeners by segment index. Mouse moves map the pointer's x position to a segment
 * through IndexAt and repaint only when the hovered segment changes. OnPaint fills the selected
 * segment, or else the hovered one, while clipped to the rounded outline. A click never changes
 * SelectedIndex, so a listener must set it and call Invalidate for the highlight to move. Inactive
 * suppresses the selected fill and mutes every label.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace App
{
    internal sealed class SegmentBar : Control
    {
        /// <summary>
        /// Fill for the selected segment, indexed like Items; when the array is null or too short
        /// for that index, Palette.Amber is used.
        /// </summary>
        public Color[] SelectedBackColors;

        /// <summary>
        /// Label colour for the selected segment, indexed like Items; when the array is null or too
        /// short, Palette.AmberDeep is used.
        /// </summary>
        public Color[] SelectedTextColors;

        /// <summary>
        /// Index into Items of the highlighted segment; a value outside the range highlights
        /// nothing, and assigning this field does not repaint by itself.
        /// </summary>
        public int SelectedIndex;

        public bool Inactive;

        /// <summary>
        /// Multicast delegate, replaced only through the compare-exchange loops below.
        /// </summary>
        private Action<int> selectedHandler;

        /// <summary>
        /// If another thread swaps selectedHandler between the read and CompareExchange, the
        /// returned reference differs from current and the combine is retried against the new
        /// value, so no concurrent registration is lost.
        /// </summary>
        public void AddSelectedListener(Action<int> listener)
        {
            Action<int> current;
            do
            {
                current = selectedHandler;
            }
            while (!ReferenceEquals(Interlocked.CompareExchange(ref selectedHandler, (Action<int>)Delegate.Combine(current, listener), current), current));
        }

        /// <summary>
        /// Same retry loop as registration, using Delegate.Remove; removing a listener that was
        /// never added leaves the delegate as it was.
        /// </summary>
        public void RemoveSelectedListener(Action<int> listener)
        {
            Action<int> current;
            do
            {
                current = selectedHandler;
            }
            while (!ReferenceEquals(Interlocked.CompareExchange(ref selectedHandler, (Action<int>)Delegate.Remove(current, listener), current), current));
        }

        public string[] Items = new string[0];

        /// <summary>
        /// -1 means the pointer is over no segment.
        /// </summary>
        private int hoverIndex = -1;

        public SegmentBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
            Cursor = Cursors.Hand;
            Height = 38;
            Font = Fonts.Note;
        }

        /// <summary>
        /// Maps x proportionally: with 3 items and Width 300, x = 150 gives 150 * 3 / 300 = 1. The
        /// clamps keep x values beyond either edge on the first or last segment, and Math.Max(1,
        /// Width) avoids division by zero. Returns -1 only when Items is empty.
        /// </summary>
        private int IndexAt(int x)
        {
            if (Items.Length != 0)
            {
                return Math.Min(Items.Length - 1, Math.Max(0, x * Items.Length / Math.Max(1, Width)));
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int index = IndexAt(e.X);
            if (index != hoverIndex)
            {
                hoverIndex = index;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hoverIndex = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int index = IndexAt(e.X);
            if (index >= 0)
            {
                // Listeners run synchronously; with none registered, the click does nothing.
                selectedHandler?.Invoke(index);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UiTheme.ApplyHighQualityRendering(g);
            UiTheme.PaintParentBackground(this, g);
            // The half-pixel inset and the 1.5 reduction keep the outline stroke inside the client
            // area.
            RectangleF bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using GraphicsPath path = UiTheme.CreateRoundedRectPath(bounds, 10f);
            using (SolidBrush background = new SolidBrush(Color.FromArgb(12, 27, 18)))
            {
                g.FillPath(background, path);
            }
            // The saved state lets Restore drop the clip, so the border drawn after the loop is
            // not cut in half by its own path.
            GraphicsState state = g.Save();
            g.SetClip(path);
            // With Items empty, Math.Max avoids dividing by zero and the loop draws nothing.
            float segmentWidth = bounds.Width / Math.Max(1, Items.Length);
            Font font = Font;
            for (int i = 0; i < Items.Length; i++)
            {
                RectangleF segment = new RectangleF(bounds.X + i * segmentWidth, bounds.Y, segmentWidth, bounds.Height);
                bool selected = i == SelectedIndex && !Inactive;
                if (selected)
                {
                    using (SolidBrush fill = new SolidBrush((SelectedBackColors != null && i < SelectedBackColors.Length) ? SelectedBackColors[i] : Palette.Amber))
                    {
                        g.FillRectangle(fill, segment);
                    }
                }
                else if (i == hoverIndex)
                {
                    using SolidBrush hover = new SolidBrush(UiTheme.Surface);
                    g.FillRectangle(hover, segment);
                }
                // Selected labels use the per-segment colour; other labels are muted while
                // Inactive and secondary otherwise.
                Color textColor = selected ? ((SelectedTextColors != null && i < SelectedTextColors.Length) ? SelectedTextColors[i] : Palette.AmberDeep) : (Inactive ? UiTheme.TextMuted : UiTheme.TextSecondary);
                TextRenderer.DrawText(g, Items[i], font, Rectangle.Round(segment), textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // Each segment except the first gets a divider at its left edge, inset 8 px from
                // top and bottom.
                if (i > 0)
                {
                    using Pen divider = new Pen(Color.FromArgb(50, 162, 189, 168));
                    g.DrawLine(divider, segment.X, segment.Y + 8f, segment.X, segment.Bottom - 8f);
                }
            }
            g.Restore(state);
            using Pen border = new Pen(Color.FromArgb(70, 162, 189, 168));
            g.DrawPath(border, path);
        }
    }
}
