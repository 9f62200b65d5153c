/*
 * A rounded banner. It draws a background image scaled to cover the area, a dark gradient fading
 * to the right, an eyebrow row, a two-line headline, a wrapped description and, when ClickAction
 * is set, a help pill in the top-right corner. OnPaint computes buttonBounds, and the mouse
 * handlers hit-test against it, so the pill reacts only once it has been painted. Banners shorter
 * than 170 pixels use a compact layout without the eyebrow row.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    internal sealed class HeroBanner : Control
    {
        public Action ClickAction;
        /// <summary>
        /// Empty until a paint with ClickAction set, and an empty rectangle contains no point, so
        /// clicks do nothing before that.
        /// </summary>
        private Rectangle buttonBounds;
        private bool isButtonHovered;
        public string Eyebrow = Localization.Strings.J();
        public string Description = Localization.Strings.J();
        public string Headline = Localization.Strings.J();
        public string Subheadline = Localization.Strings.J();

        public HeroBanner()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The banner repaints only when the hover state flips, not on every mouse move.
            var hovered = ClickAction != null && buttonBounds.Contains(e.Location);
            if (hovered != isButtonHovered)
            {
                isButtonHovered = hovered;
                Cursor = (hovered ? Cursors.Hand : Cursors.Default);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (isButtonHovered)
            {
                isButtonHovered = false;
                Cursor = Cursors.Default;
                Invalidate();
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (ClickAction != null && buttonBounds.Contains(e.Location))
            {
                ClickAction();
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            UiTheme.ApplyHighQualityRendering(graphics);
            UiTheme.PaintParentBackground(this, graphics);
            var rectangleF = new RectangleF(0f, 0f, Width - 1, Height - 1);
            using (var graphicsPath = UiTheme.CreateRoundedRectPath(rectangleF, 16f))
            {
                // The clip keeps the image, gradient and pill inside the rounded shape. The state
                // is restored before the border is drawn, so the border stroke is not clipped.
                var gstate = graphics.Save();
                graphics.SetClip(graphicsPath);
                if (heroImage != null)
                {
                    // The larger scale ratio covers the banner. For example, an 800×200 banner and
                    // a 1600×900 image give ratios 0.5 and 0.22, so the image is drawn at 800×450.
                    // It is right-aligned and shifted up by (450 - 200) × 0.28 = 70.
                    var scale = Math.Max(Width / (float)heroImage.Width, Height / (float)heroImage.Height);
                    var drawWidth = heroImage.Width * scale;
                    var drawHeight = heroImage.Height * scale;
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(heroImage, Width - drawWidth, -(drawHeight - Height) * 0.28f, drawWidth, drawHeight);
                }
                // A horizontal gradient in one dark colour. Its alpha goes from 242 at the left
                // edge to 0 at the right, with stops at 45% and 80%.
                using (var linearGradientBrush = new LinearGradientBrush(new RectangleF(0f, 0f, Width, Height), Color.Black, Color.Black, 0f)
                {
                    InterpolationColors = new ColorBlend
                    {
                        Colors = new Color[]
                        {
                            Color.FromArgb(242, 3, 7, 5),
                            Color.FromArgb(178, 3, 7, 5),
                            Color.FromArgb(26, 3, 7, 5),
                            Color.FromArgb(0, 3, 7, 5)
                        },
                        Positions = new float[]
                        {
                            0f,
                            0.45f,
                            0.8f,
                            1f
                        }
                    }
                })
                {
                    graphics.FillRectangle(linearGradientBrush, 0, 0, Width, Height);
                }
                var compact = Height < 170;
                // The text top starts at 18 pixels in the compact layout and 26 pixels otherwise.
                var top = compact ? 18 : 26;
                using (var font = UiTheme.CreateFontFromFamily(11.5f, true, FontStyle.Regular))
                {
                    using (var descriptionFont = UiTheme.CreateFontFromFamily(13.5f, false, FontStyle.Regular))
                    {
                        if (!compact)
                        {
                            using (var pen = new Pen(UiTheme.AccentOrange, 1.5f))
                            {
                                graphics.DrawEllipse(pen, 32.75f, top + 0.75f, 16.5f, 16.5f);
                            }
                            using (var solidBrush = new SolidBrush(UiTheme.AccentOrange))
                            {
                                graphics.FillEllipse(solidBrush, 38, top + 6, 6, 6);
                            }
                            // DrawSpacedText's return value is used as the width of the spaced
                            // eyebrow, to place the orange text 6 pixels after it.
                            var eyebrowWidth = UiTheme.DrawSpacedText(graphics, Eyebrow.ToUpperInvariant(), font, UiTheme.TextSecondary, 60, top + 2, 2.2f);
                            TextRenderer.DrawText(graphics, Localization.Strings.aL(), font, new Point(60 + eyebrowWidth + 6, top + 1), UiTheme.AccentOrange, TextFormatFlags.NoPadding);
                            top += 30;
                        }
                        // The headline size is the height left after 52 pixels are reserved,
                        // divided by 1.9, then clamped to the range 30 to 46. For example, Height
                        // 260 with the top at 56 gives 80, which becomes 46. Height 150 with the
                        // top at 18 gives about 42.
                        var headlineSize = Math.Max(30f, Math.Min(46f, (Height - top - 52) / 1.9f));
                        using (var headlineFont = UiTheme.CreateSymbolFont(headlineSize))
                        {
                            // Subtracting the left bearing lines the visible ink of each line up
                            // at x 33. The second line starts 0.95 of the font size lower, and the
                            // block takes 1.9 of the font size plus 12.
                            TextRenderer.DrawText(graphics, Headline, headlineFont, new Point(33 - UiTheme.MeasureLeftBearing(Headline, headlineFont, true), top), UiTheme.TextPrimary, TextFormatFlags.NoPadding);
                            TextRenderer.DrawText(graphics, Subheadline, headlineFont, new Point(33 - UiTheme.MeasureLeftBearing(Subheadline, headlineFont, true), top + (int)(headlineSize * 0.95f)), UiTheme.AccentCyan, TextFormatFlags.NoPadding);
                            top += (int)(headlineSize * 1.9f) + 12;
                        }
                        var x = 33 - UiTheme.MeasureLeftBearing(Description, descriptionFont, true);
                        // The description wraps within 55% of the banner width and runs down to 10
                        // pixels above the bottom.
                        TextRenderer.DrawText(graphics, Description, descriptionFont, new Rectangle(x, top, (int)(Width * 0.55f), Height - top - 10), UiTheme.TextSecondary, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    }
                }
                if (ClickAction != null)
                {
                    var labelWidth = TextRenderer.MeasureText(graphics, Localization.Strings.fM(), Fonts.Note, Size.Empty, TextFormatFlags.NoPadding).Width;
                    // The pill is the text width plus 56, 36 pixels tall, and 18 pixels from the
                    // top and right. The icon sits 14 pixels in and the text 40 pixels in.
                    buttonBounds = new Rectangle(Width - 18 - (labelWidth + 56), 18, labelWidth + 56, 36);
                    using (var pillPath = UiTheme.CreateRoundedRectPath(new RectangleF(buttonBounds.X + 0.5f, buttonBounds.Y + 0.5f, buttonBounds.Width - 1, buttonBounds.Height - 1), 18f))
                    {
                        using (var pillBrush = new SolidBrush(isButtonHovered ? Color.FromArgb(235, 20, 46, 31) : Color.FromArgb(200, 6, 16, 10)))
                        {
                            using (var pillPen = new Pen(isButtonHovered ? UiTheme.AccentCyan : Color.FromArgb(90, 162, 189, 168)))
                            {
                                graphics.FillPath(pillBrush, pillPath);
                                graphics.DrawPath(pillPen, pillPath);
                            }
                        }
                    }
                    UiTheme.DrawIcon(graphics, UiTheme.Ico.Book, new RectangleF(buttonBounds.X + 14, buttonBounds.Y + 9, 18f, 18f), UiTheme.AccentOrange, 1.7f);
                    TextRenderer.DrawText(graphics, Localization.Strings.fM(), Fonts.Note, new Point(buttonBounds.X + 40, buttonBounds.Y + 10), UiTheme.TextPrimary, TextFormatFlags.NoPadding);
                }
                graphics.Restore(gstate);
            }
            using (var borderPen = new Pen(Color.FromArgb(34, 162, 189, 168)))
            {
                using (var borderPath = UiTheme.CreateRoundedRectPath(rectangleF, 16f))
                {
                    graphics.DrawPath(borderPen, borderPath);
                }
            }
        }

        /// <summary>
        /// Loaded once and shared by every banner. If it is null, only the gradient and text are
        /// drawn.
        /// </summary>
        private static readonly Image heroImage = UiTheme.LoadImageResource(Localization.Strings.aJ());
    }
}
