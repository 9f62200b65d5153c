/*
 * Lays out tabs left to right from Labels, each as wide as its measured text plus padding, and in
 * StepMode draws them as numbered progress steps. OnPaint rebuilds tabBounds on every pass, and
 * the mouse handlers hit-test against that list, so hover and clicks follow the last painted
 * layout. In StepMode the strip ignores hover and clicks, marks steps before SelectedIndex as
 * done, and puts a numbered circle before each label. Otherwise labels are upper-cased and
 * letter-spaced, and the selected tab gets an underline. A click passes the tab index to listeners
 * but leaves SelectedIndex unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace App
{
    internal sealed class TabStrip : Control
    {
        /// <summary>
        /// When true, the strip only displays progress: hover is cleared and clicks are not
        /// reported.
        /// </summary>
        public bool StepMode;

        private Action<int> selectedHandler;

        /// <summary>
        /// Uses a lock-free compare-exchange retry loop, like the matching remove method, so
        /// concurrent registrations are not lost.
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

        public void RemoveSelectedListener(Action<int> listener)
        {
            Action<int> current;
            do
            {
                current = selectedHandler;
            }
            while (!ReferenceEquals(Interlocked.CompareExchange(ref selectedHandler, (Action<int>)Delegate.Remove(current, listener), current), current));
        }

        public string[] Labels = new string[0];

        /// <summary>
        /// -1 selects nothing; in StepMode it also sets how many leading steps count as done.
        /// </summary>
        public int SelectedIndex = -1;

        public Color UnderlineColor = UiTheme.AccentCyan;

        /// <summary>
        /// Filled only by OnPaint, so IndexAt returns -1 until the strip has painted once.
        /// </summary>
        private readonly List<Rectangle> tabBounds = new List<Rectangle>();

        private int hoverIndex = -1;

        /// <summary>
        /// These fonts are created once and kept for the control's lifetime rather than per paint.
        /// </summary>
        private readonly Font labelFont = UiTheme.CreateFontFromFamily(12.5f, true, FontStyle.Regular);

        private readonly Font stepLabelFont = UiTheme.CreateFontFromFamily(14f, true, FontStyle.Regular);

        private readonly Font stepNumberFont = UiTheme.CreateFontFromFamily(11.5f, true, FontStyle.Regular);

        public TabStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
            BackColor = Palette.Surface;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                labelFont.Dispose();
                stepLabelFont.Dispose();
                stepNumberFont.Dispose();
            }
            base.Dispose(disposing);
        }

        private int IndexAt(Point point)
        {
            for (int i = 0; i < tabBounds.Count; i++)
            {
                if (tabBounds[i].Contains(point))
                {
                    return i;
                }
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // StepMode forces -1, so no tab is highlighted and the cursor stays default.
            int index = StepMode ? (-1) : IndexAt(e.Location);
            if (index != hoverIndex)
            {
                hoverIndex = index;
                Cursor = ((index >= 0) ? Cursors.Hand : Cursors.Default);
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
            int index = IndexAt(e.Location);
            if (index >= 0 && !StepMode)
            {
                selectedHandler?.Invoke(index);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UiTheme.ApplyHighQualityRendering(g);
            g.Clear(BackColor);
            using (Pen baseline = new Pen(UiTheme.SurfaceRaised))
            {
                g.DrawLine(baseline, 0, Height - 1, Width, Height - 1);
            }
            tabBounds.Clear();
            int x = StepMode ? 24 : 20;
            Font stepFont = stepLabelFont;
            Font numberFont = stepNumberFont;
            for (int i = 0; i < Labels.Length; i++)
            {
                bool selected = i == SelectedIndex;
                // Example: SelectedIndex 2 marks steps 0 and 1 as done, draws step 2 as selected,
                // and leaves later steps pending.
                bool done = StepMode && i < SelectedIndex;
                string text = (StepMode ? Labels[i] : Labels[i].ToUpperInvariant());
                // Tab text is measured with the same spacing argument (2) as the DrawSpacedText
                // call below. Steps get 54 px of padding instead of 32, which also leaves room for
                // the circle. For example, a step text 100 px wide yields a 154 px tab with the
                // label at x + 40.
                int textWidth = ((!StepMode) ? UiTheme.MeasureSpacedWidth(g, text, labelFont, 2f) : TextRenderer.MeasureText(g, text, stepFont).Width);
                int tabWidth = textWidth + (StepMode ? 54 : 32);
                Rectangle bounds = new Rectangle(x, 0, tabWidth, Height - 1);
                tabBounds.Add(bounds);
                // Selected or hovered tabs use primary text; otherwise done steps are green and
                // the rest secondary.
                Color textColor = ((!selected) ? ((i != hoverIndex) ? (done ? UiTheme.AccentGreen : UiTheme.TextSecondary) : UiTheme.TextPrimary) : UiTheme.TextPrimary);
                int textX = x + 16;
                if (StepMode)
                {
                    // A 22 px circle, vertically centred and 12 px in from the tab's left edge.
                    RectangleF circle = new RectangleF(x + 12, (Height - 22) / 2f, 22f, 22f);
                    using (SolidBrush circleFill = new SolidBrush(selected ? UiTheme.AccentCyan : (done ? UiTheme.AccentGreen : UiTheme.SurfaceAlt)))
                    {
                        g.FillEllipse(circleFill, circle);
                    }
                    using (Pen circlePen = new Pen(selected ? UiTheme.AccentCyan : (done ? UiTheme.AccentGreen : UiTheme.SurfaceRaised), 1.4f))
                    {
                        g.DrawEllipse(circlePen, circle);
                    }
                    // Step numbers are 1-based; done steps show the string from
                    // Localization.Strings.Jw() instead. Selected and done circles share the
                    // CyanShade text colour.
                    TextRenderer.DrawText(g, done ? Localization.Strings.Jw() : (i + 1).ToString(), numberFont, Rectangle.Round(circle), (selected || done) ? UiTheme.CyanShade : UiTheme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    textX = x + 40;
                }
                if (StepMode)
                {
                    TextRenderer.DrawText(g, text, stepFont, new Rectangle(textX, 0, textWidth + 4, Height - 3), textColor, TextFormatFlags.VerticalCenter);
                }
                else
                {
                    // (Height - 17) / 2 centres the spaced label vertically.
                    UiTheme.DrawSpacedText(g, text, labelFont, textColor, textX, (Height - 17) / 2, 2f);
                }
                // The underline is 3 px tall, inset 12 px on each side, and sits just above the 1
                // px baseline.
                if (selected && !StepMode)
                {
                    using SolidBrush underline = new SolidBrush(UnderlineColor);
                    using GraphicsPath underlinePath = UiTheme.CreateRoundedRectPath(new RectangleF(x + 12, Height - 4, tabWidth - 24, 3f), 1.5f);
                    g.FillPath(underline, underlinePath);
                }
                // A 2 px gap separates tabs; it is not part of the stored bounds, so a click in
                // the gap hits no tab.
                x += tabWidth + 2;
            }
        }
    }
}
