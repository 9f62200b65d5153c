/*
 * Draws a card with a cropped picture across the top that fades into the card colour, a large
 * numeral over the faded part and a title below it. A checklist follows, where ItemStates picks
 * each row's mark, and a filled action button runs along the bottom. The picture band's height
 * depends on Height, while the button stays 58 px from the bottom; checklist rows that would reach
 * the button's space are not drawn. Hover only thickens the border and colours it with
 * AccentColor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    internal sealed class HeroPanel : Control
    {
        /// <summary>
        /// Per-row flag, indexed like Items; a null array or a missing entry counts as false.
        /// </summary>
        public bool[] ItemStates;

        /// <summary>
        /// When set, a dark rounded badge with the text from Localization.Strings.Jx() is drawn in
        /// the top-right corner.
        /// </summary>
        public bool ShowBadge;

        private bool hovered;

        /// <summary>
        /// Example: Height 300 gives a 135 px band (45%); the band is clamped to 96 at Height 150
        /// and to 180 at Height 500.
        /// </summary>
        private float ImageHeight => Math.Max(96f, Math.Min(180f, Height * 0.45f));

        public string Numeral = Localization.Strings.J();

        public string Title = Localization.Strings.J();

        public string ButtonText = Localization.Strings.J();

        public string[] Items = new string[0];

        public Color AccentColor = UiTheme.AccentGreen;

        public Color ButtonTextColor = Palette.Night;

        /// <summary>
        /// The offsets set where the crop window sits within the picture, from 0 (left or top)
        /// through 0.5 (centred) to 1 (right or bottom).
        /// </summary>
        public float ImageOffsetX = 0.5f;

        public float ImageOffsetY = 0.35f;

        /// <summary>
        /// With a null Background, the picture and fade are not drawn, but the numeral still is.
        /// </summary>
        public Image Background = DefaultBackground;

        public HeroPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
            Cursor = Cursors.Hand;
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

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UiTheme.ApplyHighQualityRendering(g);
            UiTheme.PaintParentBackground(this, g);
            using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 16f))
            {
                using (SolidBrush background = new SolidBrush(UiTheme.SurfaceAlt))
                {
                    g.FillPath(background, path);
                }
                GraphicsState state = g.Save();
                g.SetClip(path);
                float imageHeight = ImageHeight;
                if (Background != null)
                {
                    // Taking the larger ratio makes the picture cover both the width and the band,
                    // with the excess cropped. Example: a 1000x500 picture, Width 300 and a 135 px
                    // band give scale max(0.3, 0.27) = 0.3. The source is then 1000x450, cropped
                    // from y = (500 - 450) * 0.35 = 17.5.
                    float scale = Math.Max((float)Width / Background.Width, imageHeight / Background.Height);
                    float sourceWidth = Width / scale;
                    float sourceHeight = imageHeight / scale;
                    RectangleF source = new RectangleF((Background.Width - sourceWidth) * ImageOffsetX, (Background.Height - sourceHeight) * ImageOffsetY, sourceWidth, sourceHeight);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(Background, new RectangleF(0f, 0f, Width, imageHeight), source, GraphicsUnit.Pixel);
                    using LinearGradientBrush fade = new LinearGradientBrush(new RectangleF(0f, 0f, Width, imageHeight + 1f), Color.Black, Color.Black, 90f)
                    {
                        InterpolationColors = new ColorBlend
                        {
                            Colors = new Color[3]
                            {
                                Color.FromArgb(0, UiTheme.SurfaceAlt),
                                Color.FromArgb(60, UiTheme.SurfaceAlt),
                                UiTheme.SurfaceAlt
                            },
                            Positions = new float[3] { 0f, 0.45f, 1f }
                        }
                    };
                    // The vertical gradient runs from transparent at the top, through alpha 60 at
                    // 45%, to the solid card colour. This blends the picture into the body, and
                    // the fill extends one pixel past the band.
                    g.FillRectangle(fade, 0f, 0f, Width, imageHeight + 1f);
                }
                using (Font numeralFont = UiTheme.CreateSymbolFont(44f))
                {
                    // Subtracting the left side bearing lines the glyph's visible edge up at x =
                    // 18. The numeral's top sits 48 px above the band's bottom, still inside the
                    // clip.
                    TextRenderer.DrawText(g, Numeral, numeralFont, new Point(18 - UiTheme.MeasureLeftBearing(Numeral, numeralFont, true), (int)imageHeight - 48), AccentColor, TextFormatFlags.NoPadding);
                }
                // Restoring drops the clip, so the border stroke and the badge below are drawn
                // without trimming.
                g.Restore(state);
                using Pen border = new Pen(hovered ? AccentColor : UiTheme.SurfaceRaised, hovered ? 1.8f : 1f);
                g.DrawPath(border, path);
            }
            if (ShowBadge)
            {
                // The badge is as wide as the spaced text plus 11 px padding on each side and sits
                // 14 px from the top and right edges.
                int badgeWidth = UiTheme.MeasureSpacedWidth(g, Localization.Strings.Jx(), Fonts.TinyBold, 1.4f) + 22;
                RectangleF badge = new RectangleF(Width - badgeWidth - 14, 14f, badgeWidth, 24f);
                using (GraphicsPath badgePath = UiTheme.CreateRoundedRectPath(badge, 12f))
                {
                    using SolidBrush badgeFill = new SolidBrush(Color.FromArgb(170, 0, 0, 0));
                    g.FillPath(badgeFill, badgePath);
                }
                UiTheme.DrawSpacedText(g, Localization.Strings.Jx(), Fonts.TinyBold, UiTheme.TextPrimary, (int)badge.X + 11, (int)badge.Y + 5, 1.4f);
            }
            int y = (int)ImageHeight + 6;
            Font bodyFont = Fonts.Body;
            // The same bearing correction aligns the title with the numeral and the row marks at x
            // = 18.
            TextRenderer.DrawText(g, Title, bodyFont, new Rectangle(18 - UiTheme.MeasureLeftBearing(Title, bodyFont, true), y, Width - 36, 22), UiTheme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            y += 30;
            // The space left for rows reserves 66 px at the bottom for the button. For example,
            // Height 400 gives a 180 px band, the title at 186 and rows from 216, so available =
            // 400 - 66 - 216 = 118.
            int available = Height - 66 - y;
            // The row height is available space divided by the item count, clamped to 20..25; 118
            // / 4 = 29 becomes 25.
            int rowHeight = ((Items.Length == 0) ? 24 : Math.Max(20, Math.Min(25, available / Items.Length)));
            // Rows stop once an 18 px row would pass Height - 62, so surplus items are not drawn
            // rather than overlapping the button.
            for (int i = 0; i < Items.Length && y + 18 <= Height - 62; i++)
            {
                bool state = ItemStates != null && i < ItemStates.Length && ItemStates[i];
                // True rows take the mark from Localization.Strings.Iy() in amber; false rows take
                // Jw() in green.
                string mark = (state ? Localization.Strings.Iy() : Localization.Strings.Jw());
                TextRenderer.DrawText(g, mark, bodyFont, new Point(18 - UiTheme.MeasureLeftBearing(mark, bodyFont, true), y), state ? Palette.Amber : UiTheme.AccentGreen, TextFormatFlags.NoPadding);
                // Item text starts at x = 38, leaving a column for the mark, and is cut with an
                // ellipsis at the right margin.
                TextRenderer.DrawText(g, Items[i], bodyFont, new Rectangle(38, y, Width - 56, 20), UiTheme.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                y += rowHeight;
            }
            // The button is 40 px tall, inset 18 px on each side, with its bottom edge 18 px above
            // the control's bottom.
            RectangleF button = new RectangleF(18f, Height - 58, Width - 36, 40f);
            using (GraphicsPath buttonPath = UiTheme.CreateRoundedRectPath(button, 12f))
            {
                using SolidBrush buttonFill = new SolidBrush(AccentColor);
                g.FillPath(buttonFill, buttonPath);
            }
            TextRenderer.DrawText(g, ButtonText, Fonts.Emphasis, Rectangle.Round(button), ButtonTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Loaded once when the type initialises; every instance shares it as its initial
        /// Background.
        /// </summary>
        public static readonly Image DefaultBackground = UiTheme.LoadImageResource(Localization.Strings.JY());

        public static readonly Image BadgeImage = UiTheme.LoadImageResource(Localization.Strings.Jy());
    }
}
