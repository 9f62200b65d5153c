/*
 * A selectable card showing an icon tile, an uppercased title, a word-wrapped subtitle and, on
 * cards at least 300 pixels wide, a round arrow button on the right. Hover is tracked inside the
 * control. IsActive, Icon, Title and Subtitle are plain fields that do not repaint by themselves,
 * so a caller changing them has to Invalidate. Title must be non-null, because painting calls
 * ToUpperInvariant on it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    internal sealed class ActionCard : Control
    {
        public bool IsActive;
        public UiTheme.Ico Icon;
        public string Title;
        public string Subtitle;
        private bool isHovered;

        public ActionCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Height = 80;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            isHovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            isHovered = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            UiTheme.ApplyHighQualityRendering(graphics);
            UiTheme.PaintParentBackground(this, graphics);
            var rectangle = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var graphicsPath = UiTheme.CreateRoundedRectPath(rectangle, 16f))
            {
                if (IsActive)
                {
                    using (var linearGradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush(rectangle, Color.FromArgb(22, 52, 50), Color.FromArgb(14, 33, 26), 45f))
                    {
                        graphics.FillPath(linearGradientBrush, graphicsPath);
                    }
                }
                else
                {
                    using (var solidBrush = new SolidBrush(isHovered ? UiTheme.Surface : Color.FromArgb(12, 23, 17)))
                    {
                        graphics.FillPath(solidBrush, graphicsPath);
                    }
                }
                // The border uses the accent colour with alpha 140 when hovered, alpha 100 when
                // active but not hovered, and a faint grey-green otherwise.
                using (var pen = new Pen((IsActive || isHovered) ? Color.FromArgb(isHovered ? 140 : 100, UiTheme.AccentCyan) : Color.FromArgb(34, 162, 189, 168)))
                {
                    graphics.DrawPath(pen, graphicsPath);
                }
            }
            // The icon tile is 40 pixels square, 22 pixels from the left and centred vertically.
            // The icon inside it is 20 pixels, inset by 10.
            var rectangleF = new RectangleF(22f, (Height - 40) / 2f, 40f, 40f);
            using (var tileBrush = new SolidBrush(UiTheme.TealShade))
            {
                using (var tilePath = UiTheme.CreateRoundedRectPath(rectangleF, 12f))
                {
                    graphics.FillPath(tileBrush, tilePath);
                }
            }
            UiTheme.DrawIcon(graphics, Icon, new RectangleF(rectangleF.X + 10f, rectangleF.Y + 10f, 20f, 20f), UiTheme.AccentCyan, 1.8f);
            var showArrow = Width >= 300;
            // The text column starts at x 78. Its width reserves 64 pixels for the arrow on wide
            // cards and 18 otherwise. For example, Width 400 gives 258 and Width 250 gives 154.
            var textWidth = Width - 78 - (showArrow ? 64 : 18);
            using (var font = UiTheme.CreateSymbolFont(26f))
            {
                using (var subtitleFont = UiTheme.CreateFontFromFamily(13.5f, false, FontStyle.Regular))
                {
                    var titleHeight = TextRenderer.MeasureText(graphics, Title.ToUpperInvariant(), font, new Size(textWidth, 100), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
                    // Measures the height of one line of the subtitle font. This height is used as
                    // the unit for rounding the subtitle area.
                    var lineHeight = TextRenderer.MeasureText(graphics, Localization.Strings.JW(), subtitleFont, Size.Empty, TextFormatFlags.NoPadding).Height;
                    // The subtitle height is its wrapped height, capped by the room left under the
                    // title (Height - 16 - title height), and never less than one line.
                    var subtitleHeight = Math.Max(lineHeight, Math.Min(Height - 16 - titleHeight, TextRenderer.MeasureText(graphics, Subtitle, subtitleFont, new Size(textWidth, 200), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height));
                    // Rounds the height down to a whole number of lines, so no half-cut line
                    // shows. For example, with a line height of 18, a height of 50 becomes 50 -
                    // (32 % 18) = 36, which is two lines.
                    subtitleHeight -= (subtitleHeight - lineHeight) % lineHeight;
                    // Centres the title, the 4-pixel gap and the subtitle as one block, with the
                    // top kept at least 6 pixels down.
                    var textTop = Math.Max(6, (Height - (titleHeight + 4 + subtitleHeight)) / 2);
                    TextRenderer.DrawText(graphics, Title.ToUpperInvariant(), font, new Rectangle(78, textTop, textWidth, titleHeight), UiTheme.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(graphics, Subtitle, subtitleFont, new Rectangle(78, textTop + titleHeight + 4, textWidth, subtitleHeight), UiTheme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                }
            }
            if (!showArrow)
            {
                return;
            }
            // A 36-pixel circle, 22 pixels from the right edge and centred vertically. It is
            // filled when the card is active and outlined otherwise.
            var arrowBounds = new RectangleF(Width - 22 - 36, (Height - 36) / 2f, 36f, 36f);
            if (IsActive)
            {
                using (var arrowBrush = new SolidBrush(UiTheme.AccentCyan))
                {
                    graphics.FillEllipse(arrowBrush, arrowBounds);
                }
            }
            else
            {
                using (var arrowPen = new Pen(Color.FromArgb(60, 162, 189, 168)))
                {
                    graphics.DrawEllipse(arrowPen, arrowBounds);
                }
            }
            UiTheme.DrawIcon(graphics, UiTheme.Ico.Arrow, new RectangleF(arrowBounds.X + 9f, arrowBounds.Y + 9f, 18f, 18f), IsActive ? UiTheme.CyanShade : (isHovered ? UiTheme.AccentCyan : UiTheme.TextPrimary), 2f);
        }
    }
}
