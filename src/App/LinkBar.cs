/*
 * Draws a pill-shaped footer bar with clickable link texts laid out from the left. A note from
 * Localization.Strings.al() is pinned to the right edge behind a divider, and Footer is drawn just
 * left of that divider when it fits. OnPaint records each link's measured rectangle in linkBounds;
 * hover and click hit-test against it, so they follow the last paint. A hovered link is underlined
 * and drawn in the primary text colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    internal sealed class LinkBar : Control
    {
        /// <summary>
        /// Each entry holds the link text, its resting colour and the action run on click; a null
        /// action makes the link inert.
        /// </summary>
        public (string Text, Color Color, Action Action)[] Links = new (string, Color, Action)[0];

        /// <summary>
        /// Drawn right-aligned before the divider, and left out entirely whenever it would overlap
        /// the links.
        /// </summary>
        public string Footer = Localization.Strings.J();

        private readonly List<Rectangle> linkBounds = new List<Rectangle>();

        private int hoverIndex = -1;

        public LinkBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
            Height = 44;
        }

        private int IndexAt(Point point)
        {
            for (int i = 0; i < linkBounds.Count; i++)
            {
                if (linkBounds[i].Contains(point))
                {
                    return i;
                }
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int index = IndexAt(e.Location);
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
            if (index >= 0)
            {
                try
                {
                    // Any exception thrown by the action is caught and discarded, so a failing
                    // link shows no message and leaves the bar working.
                    Links[index].Action?.Invoke();
                }
                catch
                {
                }
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UiTheme.ApplyHighQualityRendering(g);
            UiTheme.PaintParentBackground(this, g);
            using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 21.5f))
            {
                using SolidBrush background = new SolidBrush(Color.FromArgb(190, 11, 29, 18));
                using Pen border = new Pen(Color.FromArgb(34, 162, 189, 168));
                g.FillPath(background, path);
                g.DrawPath(border, path);
            }
            linkBounds.Clear();
            int x = 22;
            using (Font linkFont = UiTheme.CreateFontFromFamily(12f, true, FontStyle.Regular))
            {
                for (int i = 0; i < Links.Length; i++)
                {
                    // Measuring and drawing both use NoPadding, so the hit rectangle matches the
                    // drawn text.
                    Size size = TextRenderer.MeasureText(g, Links[i].Text, linkFont, Size.Empty, TextFormatFlags.NoPadding);
                    Rectangle bounds = new Rectangle(x, (Height - size.Height) / 2, size.Width, size.Height);
                    linkBounds.Add(bounds);
                    // Non-hovered links draw with a clone, so the using block disposes only the
                    // copy and not linkFont, which later iterations still need.
                    using (Font font = ((i != hoverIndex) ? ((Font)linkFont.Clone()) : new Font(linkFont, FontStyle.Underline)))
                    {
                        TextRenderer.DrawText(g, Links[i].Text, font, bounds.Location, (i == hoverIndex) ? UiTheme.TextPrimary : Links[i].Color, TextFormatFlags.NoPadding);
                    }
                    // Links are separated by 22 px; after the loop, x is 22 px past the last link,
                    // and the footer check below uses it.
                    x += size.Width + 22;
                }
            }
            using Font footerFont = UiTheme.CreateFontFromFamily(10.5f, true, FontStyle.Regular);
            int noteX;
            int footerY = (Height - 14) / 2;
            string note = Localization.Strings.al();
            Font noteFont = Fonts.Footnote;
            Size noteSize = TextRenderer.MeasureText(g, note, noteFont, Size.Empty, TextFormatFlags.NoPadding);
            // The note's right edge sits 22 px from the control's right edge.
            noteX = Width - 22 - noteSize.Width;
            TextRenderer.DrawText(g, note, noteFont, new Point(noteX, (Height - noteSize.Height) / 2), UiTheme.AccentGreen, TextFormatFlags.NoPadding);
            using (Pen divider = new Pen(Color.FromArgb(60, 162, 189, 168)))
            {
                // The divider sits 16 px left of the note, inset 10 px from top and bottom.
                g.DrawLine(divider, noteX - 16, 10, noteX - 16, Height - 10);
            }
            int footerWidth = UiTheme.MeasureSpacedWidth(g, Footer, footerFont, 1f);
            // The footer ends 32 px left of the note and is drawn only if its left edge clears the
            // links. For example, Width 800 with a 100 px note gives noteX 678; a 200 px footer
            // then starts at 446 and is drawn only if x < 446.
            if (noteX - 32 - footerWidth > x)
            {
                UiTheme.DrawSpacedText(g, Footer, footerFont, UiTheme.TextMuted, noteX - 32 - footerWidth, footerY, 1f);
            }
        }
    }
}
