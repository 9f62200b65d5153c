/*
 * A panel whose background is filled by UiTheme.FillBackground over the clip rectangle. It is
 * double buffered and fully redrawn on resize.
 */
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    internal sealed class TransparentPanel : Panel
    {
        public TransparentPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            UiTheme.FillBackground(this, e.Graphics, e.ClipRectangle);
        }
    }
}
