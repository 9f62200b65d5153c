/*
 * Shows one step of a task: a 28-pixel state glyph, the control's Text as a title, and a detail
 * line below it. Setting State to Running starts a 60 ms timer that turns the spinner arc by 30
 * degrees per tick, and any other state stops the timer. Both State and Detail repaint when set,
 * and the timer is disposed together with the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Localization;

namespace App
{
    internal sealed class StatusIndicator : Control
    {
        public StatusIndicator()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 52;
            // The field initialisers below run before this constructor body, so spinnerTimer
            // already exists when the handler is attached.
            spinnerTimer.Tick += OnSpinnerTick;
        }

        public enum TaskState
        {
            Pending,
            Running,
            Done,
            Failed
        }

        public TaskState State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
                // The timer runs only while Running, so the other states cost no repaint ticks.
                if (value == TaskState.Running)
                {
                    spinnerTimer.Start();
                }
                else
                {
                    spinnerTimer.Stop();
                }
                Invalidate();
            }
        }

        public string Detail
        {
            get
            {
                return detail;
            }
            set
            {
                // A null is replaced with Strings.J(), so painting never receives a null detail.
                detail = value ?? Strings.J();
                Invalidate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                spinnerTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            UiTheme.ApplyHighQualityRendering(graphics);
            UiTheme.PaintParentBackground(this, graphics);
            // The glyph circle sits at (2, 8). Both text lines start at x 44, leaving a gap after
            // the glyph.
            var rectangleF = new RectangleF(2f, 8f, 28f, 28f);
            switch (state)
            {
                case TaskState.Pending:
                    using (var pen = new Pen(UiTheme.SurfaceRaised, 2f))
                    {
                        graphics.DrawEllipse(pen, rectangleF);
                        break;
                    }
                case TaskState.Running:
                    using (var trackPen = new Pen(UiTheme.SurfaceRaised, 2.5f))
                    {
                        graphics.DrawEllipse(trackPen, rectangleF);
                    }
                    using (var arcPen = new Pen(UiTheme.AccentCyan, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        // Draws a 100-degree arc starting at spinnerAngle. Twelve 30-degree ticks
                        // make one turn, which takes about 720 ms.
                        graphics.DrawArc(arcPen, rectangleF, spinnerAngle, 100f);
                        break;
                    }
                case TaskState.Done:
                    using (var solidBrush = new SolidBrush(UiTheme.AccentGreen))
                    {
                        graphics.FillEllipse(solidBrush, rectangleF);
                    }
                    UiTheme.DrawIcon(graphics, UiTheme.Ico.Check, new RectangleF(rectangleF.X + 5f, rectangleF.Y + 5f, 18f, 18f), Color.White, 2.6f);
                    break;
                case TaskState.Failed:
                    using (var failedBrush = new SolidBrush(UiTheme.AccentRed))
                    {
                        graphics.FillEllipse(failedBrush, rectangleF);
                    }
                    UiTheme.DrawIcon(graphics, UiTheme.Ico.Cross, new RectangleF(rectangleF.X + 6f, rectangleF.Y + 6f, 16f, 16f), Color.White, 2.6f);
                    break;
            }
            // The title uses Fonts.Subheading while Running and a 15-point regular font in every
            // other state, made for this paint and released after it.
            var font = (state == TaskState.Running) ? Fonts.Subheading : UiTheme.CreateFontFromFamily(15f, false, FontStyle.Regular);
            TextRenderer.DrawText(graphics, Text, font, new Rectangle(44, 6, Width - 50, 24), (state == TaskState.Pending) ? UiTheme.TextSecondary : UiTheme.TextPrimary, TextFormatFlags.Default);
            if (font != Fonts.Subheading) font.Dispose();
            // The detail is red only for Failed, and EndEllipsis keeps it on its 20-pixel line.
            TextRenderer.DrawText(graphics, detail, Fonts.Small, new Rectangle(44, 30, Width - 50, 20), (state == TaskState.Failed) ? UiTheme.AccentRed : UiTheme.TextSecondary, TextFormatFlags.EndEllipsis);
        }

        private void OnSpinnerTick(object sender, EventArgs e)
        {
            // Wrapping at 360 keeps the angle at 0, 30 up to 330.
            spinnerAngle = (spinnerAngle + 30) % 360;
            Invalidate();
        }

        private TaskState state;
        private int spinnerAngle;
        private string detail = Strings.J();
        private readonly System.Windows.Forms.Timer spinnerTimer = new System.Windows.Forms.Timer
        {
            Interval = 60
        };
    }
}
