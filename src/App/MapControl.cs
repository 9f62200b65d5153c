/*
 * The storage view beside the library list: one row per StorageLines entry, each a package key and
 * the text shown for it. The row whose key is SelectedKey is drawn in cyan and rows whose key is in
 * HighlightedKeys in amber, so the selected package and the packages it depends on stand out.
 * Setting the fields does not repaint; the owner calls Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    internal sealed class MapControl : Control
    {
        public IEnumerable<(string Key, string Text)> StorageLines = new (string, string)[0];
        public string SelectedKey;
        public string[] HighlightedKeys;

        public MapControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = UiTheme.SurfaceAlt;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UiTheme.ApplyHighQualityRendering(g);
            g.Clear(BackColor);
            int y = 8;
            foreach ((string key, string text) in StorageLines)
            {
                bool selected = key != null && key == SelectedKey;
                bool highlighted = key != null && HighlightedKeys != null && HighlightedKeys.Contains(key);
                Color color = selected ? UiTheme.AccentCyan : highlighted ? Palette.Amber : UiTheme.TextSecondary;
                // A 6 px square marks each row; the text follows 12 px after it.
                using (SolidBrush mark = new SolidBrush(selected || highlighted ? color : UiTheme.SurfaceRaised))
                {
                    g.FillRectangle(mark, 12, y + 8, 6, 6);
                }
                TextRenderer.DrawText(g, text, selected ? Fonts.Note : Fonts.Small, new Rectangle(30, y, Width - 42, 22), color, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                y += 24;
            }
        }
    }
}
