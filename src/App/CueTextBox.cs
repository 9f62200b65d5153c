/*
 * A framed single-line text box: a borderless TextBox, inputBox, inside a rounded border that
 * turns cyan while it has focus. When the box is empty the cue text shows in muted colour over it;
 * a null cue shows nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    internal sealed class CueTextBox : Control
    {
        public readonly TextBox inputBox = new TextBox { BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(13, 26, 19), ForeColor = UiTheme.TextPrimary, Font = Fonts.Body };
        private readonly Label cueLabel = new Label { BackColor = Color.FromArgb(13, 26, 19), ForeColor = UiTheme.TextMuted, Font = Fonts.Body, AutoSize = false };

        public CueTextBox(string cue)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 40;
            cueLabel.Text = cue;
            cueLabel.Visible = cue != null;
            cueLabel.Click += delegate { inputBox.Focus(); };
            inputBox.TextChanged += delegate { cueLabel.Visible = cue != null && inputBox.TextLength == 0; };
            inputBox.GotFocus += delegate { Invalidate(); };
            inputBox.LostFocus += delegate { Invalidate(); };
            Controls.Add(cueLabel);
            Controls.Add(inputBox);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            // The text sits 14 px in from the sides and is centred vertically; the cue covers it.
            inputBox.SetBounds(14, (Height - inputBox.Height) / 2, Width - 28, inputBox.Height);
            cueLabel.Bounds = inputBox.Bounds;
            base.OnLayout(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UiTheme.ApplyHighQualityRendering(g);
            UiTheme.PaintParentBackground(this, g);
            bool focused = inputBox.Focused;
            using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10f))
            using (SolidBrush fill = new SolidBrush(inputBox.BackColor))
            using (Pen border = new Pen(focused ? UiTheme.AccentCyan : Color.FromArgb(60, 162, 189, 168), focused ? 2 : 1))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }
        }
    }
}
