/*
 * The WinForms host of the map engine (App.Images.MapControl, as Engine). It is the engine's
 * IRenderSurface over GDI+: OnPaint hands the engine the paint Graphics, and the engine draws
 * through the surface members, with colours as 0xAARRGGBB. Tiles arrive as PNG bytes or ARGB
 * pixels and are decoded once per key into a bounded bitmap cache. Mouse input goes to the engine:
 * press starts a drag, moves pan or hover, release taps, a press held still zooms in, and the
 * wheel (directly or through WheelMessageFilter, as an IRowSink) zooms at the pointer. The engine's
 * MapChanged repaints, its tile completions are marshalled to the UI thread, and a timer keeps
 * repainting while the engine has animated markers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using App.Images;

namespace MapUi
{
    internal sealed class MapControl : Control, IRenderSurface, IRowSink
    {
        public readonly App.Images.MapControl Engine = new App.Images.MapControl();

        /// <summary>
        /// The Graphics of the paint in progress; the surface members draw on it and it is null
        /// outside OnPaint.
        /// </summary>
        private Graphics graphics;

        /// <summary>
        /// Decoded tiles by key, with the array they came from, so a key whose data the engine
        /// fetched anew is decoded again. The oldest are dropped past 200 entries.
        /// </summary>
        private readonly Dictionary<string, (object Source, Bitmap Image)> tiles = new Dictionary<string, (object, Bitmap)>();
        private readonly Queue<string> tileOrder = new Queue<string>();
        private readonly Dictionary<(float, bool), Font> fonts = new Dictionary<(float, bool), Font>();
        private readonly Timer animationTimer = new Timer { Interval = 40 };
        /// <summary>
        /// Fires once when the left button stays down without moving more than 4 pixels.
        /// </summary>
        private readonly Timer longPressTimer = new Timer { Interval = 600 };
        private Point pressPoint;
        private static readonly ImageAttributes EdgeMode = new ImageAttributes();
        private bool longPressed;

        static MapControl() => EdgeMode.SetWrapMode(WrapMode.TileFlipXY);

        public MapControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            Engine.MapChanged += Invalidate;
            // Fetches finish on worker threads; the redraw runs on the UI thread, and is dropped
            // while there is no window to redraw.
            Engine.TileRequestCompleted = redraw =>
            {
                try { BeginInvoke(redraw); } catch (InvalidOperationException) { }
            };
            animationTimer.Tick += delegate { Invalidate(); };
            longPressTimer.Tick += delegate
            {
                longPressTimer.Stop();
                longPressed = true;
                Engine.HandleLongPress(pressPoint.X, pressPoint.Y);
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                animationTimer.Dispose();
                longPressTimer.Dispose();
                foreach (var tile in tiles.Values) tile.Image.Dispose();
                foreach (Font font in fonts.Values) font.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            try { Engine.Draw(this); }
            finally { graphics = null; }
            animationTimer.Enabled = Engine.HasMarkers();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (e.Button != MouseButtons.Left) return;
            pressPoint = e.Location;
            longPressed = false;
            longPressTimer.Start();
            Engine.DragStart(e.X, e.Y);
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Math.Abs(e.X - pressPoint.X) + Math.Abs(e.Y - pressPoint.Y) > 4) longPressTimer.Stop();
            Engine.UpdateCursor(e.X, e.Y, e.Button == MouseButtons.Left);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            longPressTimer.Stop();
            // A long press has already acted, so its release is not also a tap.
            if (e.Button == MouseButtons.Left && !longPressed) Engine.HandleTap(e.X, e.Y);
            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            Engine.ClearCursor();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            Accept(e.Delta);
            if (e is HandledMouseEventArgs handled) handled.Handled = true;
        }

        /// <summary>
        /// A wheel delta, zoomed at the pointer's current position.
        /// </summary>
        public void Accept(int delta)
        {
            Point point = PointToClient(Cursor.Position);
            Engine.Wheel(point.X, point.Y, delta);
        }

        // ---------- IRenderSurface ----------
        float IRenderSurface.Width => ClientSize.Width;
        float IRenderSurface.Height => ClientSize.Height;

        private static Color ToColor(uint argb) => Color.FromArgb(unchecked((int)argb));

        private Font GetFont(float size, bool bold)
        {
            if (!fonts.TryGetValue((size, bold), out Font font))
                fonts[(size, bold)] = font = UiTheme.CreateFont(size, bold ? FontStyle.Bold : FontStyle.Regular);
            return font;
        }

        public void Clear(uint color) => graphics.Clear(ToColor(color));

        /// <summary>
        /// Square ARGB pixels, e.g. 65536 values for a 256 by 256 tile.
        /// </summary>
        public void DrawTile(string name, int[] pixels, float x, float y, float size)
        {
            DrawCached(name, pixels, x, y, size, () =>
            {
                int side = (int)Math.Sqrt(pixels.Length);
                var bitmap = new Bitmap(side, side, PixelFormat.Format32bppArgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, side, side), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int row = 0; row < side; row++) Marshal.Copy(pixels, row * side, data.Scan0 + row * data.Stride, side);
                bitmap.UnlockBits(data);
                return bitmap;
            });
        }

        /// <summary>
        /// An encoded image (PNG); the copy keeps the bitmap usable once the stream is gone.
        /// </summary>
        public void DrawTile(string name, byte[] data, float x, float y, float scale)
        {
            DrawCached(name, data, x, y, scale, () =>
            {
                using (var stream = new MemoryStream(data))
                using (var decoded = new Bitmap(stream))
                    return new Bitmap(decoded);
            });
        }

        private void DrawCached(string name, object source, float x, float y, float size, Func<Bitmap> decode)
        {
            if (!tiles.TryGetValue(name, out var tile) || tile.Source != source)
            {
                if (tile.Image != null) tile.Image.Dispose();
                else tileOrder.Enqueue(name);
                tiles[name] = tile = (source, decode());
                while (tileOrder.Count > 200) { string old = tileOrder.Dequeue(); tiles[old].Image.Dispose(); tiles.Remove(old); }
            }
            graphics.InterpolationMode = InterpolationMode.Bilinear;
            // Mirrored edge sampling keeps scaled tiles from fading into their neighbours' seams.
            graphics.DrawImage(tile.Image, new[] { new PointF(x, y), new PointF(x + size, y), new PointF(x, y + size) }, new RectangleF(0, 0, tile.Image.Width, tile.Image.Height), GraphicsUnit.Pixel, EdgeMode);
        }

        /// <summary>
        /// Dash lengths come in pixels; GDI+ counts them in pen widths.
        /// </summary>
        public void DrawLine(IList<FloatPoint> points, uint color, float width, float[] dashPattern)
        {
            if (points.Count < 2) return;
            using (var pen = new Pen(ToColor(color), width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                if (dashPattern != null) pen.DashPattern = Array.ConvertAll(dashPattern, d => d / width);
                graphics.DrawLines(pen, ToPoints(points));
            }
        }

        public void DrawPolygon(IList<FloatPoint> points, uint fillColor, uint strokeColor, float strokeWidth)
        {
            PointF[] pts = ToPoints(points);
            using (var brush = new SolidBrush(ToColor(fillColor))) graphics.FillPolygon(brush, pts);
            if (strokeWidth > 0) using (var pen = new Pen(ToColor(strokeColor), strokeWidth)) graphics.DrawPolygon(pen, pts);
        }

        public void DrawCircle(float x, float y, float radius, uint fillColor, uint strokeColor, float strokeWidth)
        {
            using (var brush = new SolidBrush(ToColor(fillColor))) graphics.FillEllipse(brush, x - radius, y - radius, radius * 2, radius * 2);
            if (strokeWidth > 0) using (var pen = new Pen(ToColor(strokeColor), strokeWidth)) graphics.DrawEllipse(pen, x - radius, y - radius, radius * 2, radius * 2);
        }

        public void DrawRect(float x, float y, float width, float height, uint fillColor, uint strokeColor, float strokeWidth, float cornerRadius)
        {
            using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(x, y, width, height), cornerRadius))
            {
                using (var brush = new SolidBrush(ToColor(fillColor))) graphics.FillPath(brush, path);
                if (strokeWidth > 0) using (var pen = new Pen(ToColor(strokeColor), strokeWidth)) graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Sizes are the theme's requested font sizes; centered makes x the middle of the text.
        /// </summary>
        public void DrawText(string text, float x, float y, float size, uint color, bool bold, bool centered)
        {
            if (centered) x -= MeasureText(text, size, bold, false).Horizontal / 2;
            using (var brush = new SolidBrush(ToColor(color)))
                graphics.DrawString(text, GetFont(size, bold), brush, x, y, StringFormat.GenericTypographic);
        }

        public FloatPoint MeasureText(string text, float size, bool bold, bool centered)
        {
            SizeF measured = graphics.MeasureString(text, GetFont(size, bold), PointF.Empty, StringFormat.GenericTypographic);
            return new FloatPoint(measured.Width, measured.Height);
        }

        private static PointF[] ToPoints(IList<FloatPoint> points)
        {
            var result = new PointF[points.Count];
            for (int n = 0; n < result.Length; n++) result[n] = new PointF(points[n].Horizontal, points[n].Vertical);
            return result;
        }
    }
}
