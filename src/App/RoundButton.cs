/*
 * A hand-drawn button. The mouse handlers set hover and pressed flags and repaint. OnPaint picks
 * the fill, border and text colours from four looks, checked in this order: disabled,
 * BackColorOverride, IsPrimary, then the default look. The text is centred, with an optional
 * chevron to its right. GetPreferredWidth uses the same 40-pixel padding and 18-pixel chevron
 * allowance as OnPaint, so callers can size the button before it is laid out.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    internal sealed class RoundButton : Control
    {
        /// <summary>
        /// OnPaint clamps this radius to half the height, so any value at or above Height / 2 gives
        /// full pill-shaped ends.
        /// </summary>
        public float CornerRadius = 12f;
        public bool IsPrimary;
        /// <summary>
        /// Used only while enabled, and it takes precedence over IsPrimary. Hover lightens it by
        /// 25%, press darkens it by 5%, and the border uses the same colour as the fill.
        /// </summary>
        public Color? BackColorOverride;
        /// <summary>
        /// Read only together with BackColorOverride, and black is used when it is unset.
        /// </summary>
        public Color? ForeColorOverride;
        public bool ShowChevron;
        private bool isHovered;
        private bool isPressed;

        public RoundButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Font = Fonts.Emphasis;
            Height = 40;
        }

        public int GetPreferredWidth()
        {
            // Width is the text width plus 40, plus 18 with a chevron, and never less than 80. For
            // example, text 60 wide with a chevron gives 118, and text 20 wide without one gives
            // 80.
            return Math.Max(80, TextRenderer.MeasureText(Text ?? Localization.Strings.J(), Font, Size.Empty, TextFormatFlags.NoPadding).Width + 40 + (ShowChevron ? 18 : 0));
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            isHovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving also clears the pressed flag, so dragging off while holding the button does
            // not leave it drawn pressed.
            isHovered = isPressed = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            isPressed = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            isPressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            UiTheme.ApplyHighQualityRendering(graphics);
            UiTheme.PaintParentBackground(this, graphics);

            // The half-pixel inset places the one-pixel border on pixel centres, so the right and
            // bottom edges are not cut off.
            var rectangle = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Color fillColor, borderColor, textColor;
            // The disabled case is checked first, so overrides and IsPrimary have no effect while
            // the button is disabled.
            if (!Enabled)
            {
                fillColor = Color.FromArgb(14, 30, 20);
                borderColor = Color.FromArgb(40, 162, 189, 168);
                textColor = UiTheme.TextMuted;
            }
            else if (BackColorOverride.HasValue)
            {
                var overrideColor = BackColorOverride.Value;
                fillColor = isPressed ? ControlPaint.Dark(overrideColor, 0.05f) : (isHovered ? ControlPaint.Light(overrideColor, 0.25f) : overrideColor);
                borderColor = fillColor;
                textColor = ForeColorOverride ?? Color.Black;
            }
            else if (IsPrimary)
            {
                fillColor = (isPressed ? Color.FromArgb(20, 184, 208) : (isHovered ? Color.FromArgb(79, 224, 245) : UiTheme.AccentCyan));
                borderColor = fillColor;
                textColor = UiTheme.CyanShade;
            }
            else
            {
                fillColor = (isHovered ? UiTheme.Surface : Color.FromArgb(12, 27, 18));
                borderColor = (isHovered ? Color.FromArgb(130, 162, 189, 168) : Color.FromArgb(70, 162, 189, 168));
                textColor = UiTheme.TextPrimary;
            }
            using (var graphicsPath = UiTheme.CreateRoundedRectPath(rectangle, Math.Min(CornerRadius, Height / 2f)))
            {
                using (var solidBrush = new SolidBrush(fillColor))
                {
                    using (var pen = new Pen(borderColor))
                    {
                        graphics.FillPath(solidBrush, graphicsPath);
                        graphics.DrawPath(pen, graphicsPath);
                    }
                }
            }
            var size = TextRenderer.MeasureText(graphics, Text ?? Localization.Strings.J(), Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            var chevronWidth = ShowChevron ? 18 : 0;
            // The text width is capped at Width - 20 - chevron, and EndEllipsis truncates anything
            // longer. For example, with Width 120, text 70 and a chevron: min(70, 82) = 70, and
            // the left edge is (120 - 70 - 18) / 2 = 16.
            var textWidth = Math.Min(size.Width, Width - 20 - chevronWidth);
            var textLeft = (Width - textWidth - chevronWidth) / 2;
            var textTop = (Height - size.Height) / 2;
            TextRenderer.DrawText(graphics, Text ?? Localization.Strings.J(), Font, new Rectangle(textLeft, textTop, textWidth + 2, size.Height), textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            if (ShowChevron)
            {
                // The chevron starts 9 pixels after the end of the text. It is a V shape 9 pixels
                // wide and 4.5 pixels tall, centred on the vertical midline.
                var fX = textLeft + textWidth + 9;
                var midY = Height / 2f;
                using (var chevronPen = new Pen(textColor, 1.8f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                {
                    graphics.DrawLines(chevronPen, new PointF[]
                    {
                        new PointF(fX, midY - 2f),
                        new PointF(fX + 4.5f, midY + 2.5f),
                        new PointF(fX + 9f, midY - 2f),
                    });
                }
            }
        }
    }
}
