/*
 * Paints an upper-cased, letter-spaced caption at the left edge over the parent's background. A
 * horizontal rule runs from 14 px past the end of the text to the right edge, at half the
 * control's height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    internal sealed class SectionHeader : Control
    {
        public SectionHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
            BackColor = Color.Transparent;
            Height = 20;
        }

        /// <summary>
        /// Text is drawn only in OnPaint, so the control repaints here to show new text
        /// immediately.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UiTheme.ApplyHighQualityRendering(g);
            UiTheme.PaintParentBackground(this, g);
            string text = (Text ?? Localization.Strings.J()).ToUpperInvariant();
            // DrawSpacedText returns the x where the text ended; the rule starts from that
            // position.
            int textRight = UiTheme.DrawSpacedText(g, text, Fonts.Tiny, UiTheme.AccentSand, 0, (Height - 15) / 2, 1.6f);
            using Pen line = new Pen(UiTheme.SurfaceRaised);
            g.DrawLine(line, textRight + 14, Height / 2, Width - 2, Height / 2);
        }
    }
}
