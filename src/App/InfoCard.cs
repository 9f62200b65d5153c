/*
 * Draws a rounded card holding three stacked single-line texts: a small spaced kicker, a large
 * upper-cased title and a description. Each line's height is measured from fixed strings rather
 * than the current content, so the vertical layout stays the same whatever is shown. The
 * three-line block is then centred vertically. The title and description fonts are created and
 * disposed on every paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    internal sealed class InfoCard : Control
    {
        /// <summary>
        /// These are public fields, so assigning them does not repaint; SetContent replaces three
        /// of them and invalidates.
        /// </summary>
        public string Kicker = Localization.Strings.J();

        public string Title = Localization.Strings.J();

        public string Description = Localization.Strings.J();

        public Color TitleColor = UiTheme.TextPrimary;

        public InfoCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
            Height = 76;
        }

        /// <summary>
        /// Kicker is left untouched; only the title, description and title colour change before the
        /// repaint.
        /// </summary>
        public void SetContent(string title, string description, Color titleColor)
        {
            Title = title;
            Description = description;
            TitleColor = titleColor;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UiTheme.ApplyHighQualityRendering(g);
            UiTheme.PaintParentBackground(this, g);
            using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 16f))
            {
                using SolidBrush background = new SolidBrush(Color.FromArgb(235, 11, 29, 19));
                using Pen border = new Pen(Color.FromArgb(34, 162, 189, 168));
                g.FillPath(background, path);
                g.DrawPath(border, path);
            }
            using Font titleFont = UiTheme.CreateSymbolFont(24f);
            using Font descriptionFont = UiTheme.CreateFontFromFamily(12.5f, false, FontStyle.Regular);
            // Line heights come from measuring Localization.Strings.JX() and JW(), not Kicker,
            // Title or Description, so the layout does not shift when the content changes or is
            // empty.
            int kickerHeight = TextRenderer.MeasureText(g, Localization.Strings.JX(), Fonts.TinyBold, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding).Height;
            int titleHeight = TextRenderer.MeasureText(g, Localization.Strings.JX(), titleFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding).Height;
            int descriptionHeight = TextRenderer.MeasureText(g, Localization.Strings.JW(), descriptionFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding).Height;
            // The title advances only 82% of its measured height, tightening the gap below it; a
            // 40 px title moves y down by 32 plus 3.
            int titleStep = titleHeight * 82 / 100;
            // The block is centred but never starts above y = 6, so in a card shorter than the
            // block the text runs off the bottom rather than the top.
            int y = Math.Max(6, (Height - (kickerHeight + 5 + titleStep + 3 + descriptionHeight)) / 2);
            // Leaves 16 px margins on both sides; EndEllipsis truncates longer titles and
            // descriptions.
            int textWidth = Width - 32;
            UiTheme.DrawSpacedText(g, Kicker.ToUpperInvariant(), Fonts.TinyBold, UiTheme.AccentSand, 16, y, 1.4f);
            y += kickerHeight + 5;
            TextRenderer.DrawText(g, Title.ToUpperInvariant(), titleFont, new Rectangle(16, y, textWidth, titleHeight), TitleColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            y += titleStep + 3;
            TextRenderer.DrawText(g, Description, descriptionFont, new Rectangle(16, y, textWidth, descriptionHeight), UiTheme.TextSecondary, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }
}
