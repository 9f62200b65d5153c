/*
 * The drop-down menu that ButtonBar opens from its More button and its dynamic items. Show builds
 * a ContextMenuStrip from the entries each time and opens it under the anchor; the strip disposes
 * itself once closed. A separator is an entry with no text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App;

namespace MapUi
{
    internal static class ContextMenus
    {
        public sealed class MenuEntry
        {
            public string Text;
            public Action Action;
            public bool Enabled = true;
            public bool Highlighted;
        }

        public static MenuEntry Separator() => new MenuEntry { Text = null, Enabled = false };

        /// <summary>
        /// Opens the menu at the anchor's bottom-left corner, or its top-left when belowAnchor is false. Clicking an
        /// entry runs its Action; disabled entries are shown greyed and do nothing.
        /// </summary>
        public static void Show(Control anchor, IEnumerable<MenuEntry> entries, bool belowAnchor)
        {
            var menu = new ContextMenuStrip { BackColor = UiTheme.SurfaceAlt, ForeColor = UiTheme.TextPrimary, Font = Fonts.Body, ShowImageMargin = false };
            foreach (MenuEntry entry in entries)
            {
                if (entry.Text == null)
                {
                    menu.Items.Add(new ToolStripSeparator());
                    continue;
                }
                Action action = entry.Action;
                var item = new ToolStripMenuItem(entry.Text) { Enabled = entry.Enabled };
                if (entry.Highlighted) item.ForeColor = UiTheme.AccentCyan;
                item.Click += delegate { action?.Invoke(); };
                menu.Items.Add(item);
            }
            menu.Closed += delegate { anchor.BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(anchor, new Point(0, belowAnchor ? anchor.Height : 0));
        }
    }
}
