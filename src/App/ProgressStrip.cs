/*
 * A slim rounded progress bar. Value is clamped to the range 0 to 1 and repaints on every set.
 * OnPaint draws the full-width track first, then a fill of the same radius whose width is
 * proportional to Value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    internal sealed class ProgressStrip : Control
    {
        private double progress;

        public double Value
        {
            get
            {
                return progress;
            }
            set
            {
                // For example, 1.3 is stored as 1 and -0.2 as 0.
                progress = Math.Max(0, Math.Min(1, value));
                Invalidate();
            }
        }

        public ProgressStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 8;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            UiTheme.ApplyHighQualityRendering(graphics);
            UiTheme.PaintParentBackground(this, graphics);
            var rectangle = new RectangleF(0f, 0f, Width - 1, Height - 1);
            using (var graphicsPath = UiTheme.CreateRoundedRectPath(rectangle, Height / 2f))
            {
                using (var solidBrush = new SolidBrush(UiTheme.SurfaceRaised))
                {
                    graphics.FillPath(solidBrush, graphicsPath);
                }
            }
            // Values of 0.5% or below draw the track only.
            if (progress > 0.005)
            {
                // The fill is never narrower than Height, so its rounded ends still form a full
                // circle. For example, Width 201, Height 8 and 2% gives 200 × 0.02 = 4, which is
                // widened to 8.
                using (var fillPath = UiTheme.CreateRoundedRectPath(new RectangleF(0f, 0f, Math.Max((float)Height, (float)(rectangle.Width * progress)), rectangle.Height), Height / 2f))
                {
                    using (var fillBrush = new SolidBrush(UiTheme.AccentCyan))
                    {
                        graphics.FillPath(fillBrush, fillPath);
                    }
                }
            }
        }
    }
}
