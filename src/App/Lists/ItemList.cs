/*
 * A list box that mixes plain strings, used as section headers, with PackageManifest rows. Headers
 * are 38 pixels tall and cannot be selected. Every other item is drawn as a 68-pixel card with an
 * icon, a label, a one-line summary and a selection circle. currentKey chooses which entry of a
 * manifest's Exports supplies the size shown in the summary. checkedKeys, matched against manifest
 * Title, switches a row to a muted label and a red summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App.Lists
{
    internal sealed class ItemList : MapUi.ItemListBox
    {
        public string currentKey = Localization.Strings.Cy();
        public HashSet<string> checkedKeys = new HashSet<string>();

        public ItemList()
        {
            BackColor = global::App.UiTheme.SurfaceAlt;
        }

        /// <summary>
        /// Any item that is not a string is treated as a manifest here and is cast to
        /// PackageManifest in DrawItem.
        /// </summary>
        protected override int GetItemHeight(int index)
        {
            if (!(Items[index] is string))
            {
                return 68;
            }
            return 38;
        }

        protected override bool IsItemSelectable(int index)
        {
            return !(Items[index] is string);
        }

        protected override void DrawItem(Graphics graphics, int index, Rectangle bounds, bool isSelected, bool isHovered)
        {
            var header = Items[index] as string;
            if (header != null)
            {
                // The header text is uppercased and letter-spaced, sitting 22 pixels above the
                // bottom, so the extra height shows as space above it.
                global::App.UiTheme.DrawSpacedText(graphics, header.ToUpperInvariant(), global::App.Fonts.Tiny, global::App.UiTheme.AccentSand, bounds.X + 6, bounds.Bottom - 22, 1.6f);
                return;
            }
            var manifest = (global::App.PackageManifest)Items[index];
            // Insets the card by 4 pixels top and bottom so rows are separated by a visible gap.
            var card = new RectangleF(bounds.X + 1, bounds.Y + 4, bounds.Width - 3, bounds.Height - 8);
            using (var graphicsPath = global::App.UiTheme.CreateRoundedRectPath(card, 12f))
            {
                using (var solidBrush = new SolidBrush(isSelected ? global::App.UiTheme.TealShade : (isHovered ? global::App.UiTheme.Surface : global::App.UiTheme.SurfaceAlt)))
                {
                    using (var pen = new Pen(isSelected ? global::App.UiTheme.AccentCyan : (isHovered ? Color.FromArgb(90, 162, 189, 168) : global::App.UiTheme.SurfaceRaised), isSelected ? 1.5f : 1f))
                    {
                        graphics.FillPath(solidBrush, graphicsPath);
                        graphics.DrawPath(pen, graphicsPath);
                    }
                }
            }
            global::App.UiTheme.DrawIcon(graphics, global::App.UiTheme.Ico.Map, new RectangleF(card.X + 16f, card.Y + (card.Height - 22f) / 2f, 22f, 22f), isSelected ? global::App.UiTheme.AccentCyan : global::App.UiTheme.TextSecondary, 1.6f);
            global::App.ManifestEntry value;
            // If currentKey is not in Exports, the summary leaves out the size.
            var entry = manifest.Exports.TryGetValue(currentKey, out value) ? value : null;
            var isChecked = checkedKeys.Contains(manifest.Title);
            // With dependencies, the summary is a format string filled with the size and the
            // dependency count. Otherwise it joins an optional prefix for checked rows, the size,
            // the description, the owner, and a tag count shown only when there is more than one
            // tag. The size is Length / 1048576, so for example 5242880 gives 5.0.
            var summary = manifest.HasDependencies() ? string.Format(Localization.Strings.OP(), entry != null ? string.Format(Localization.Strings.Ct(), entry.Length / 1048576.0) : Localization.Strings.J(), manifest.Dependencies.Length) : (isChecked ? Localization.Strings.ON() : Localization.Strings.J()) + (entry != null ? string.Format(Localization.Strings.Ct(), entry.Length / 1048576.0) : Localization.Strings.J()) + Localization.Strings.On() + manifest.Description + Localization.Strings.OO() + manifest.Owner + ((manifest.Tags.Length > 1) ? string.Format(Localization.Strings.Oo(), manifest.Tags.Length) : Localization.Strings.J());
            // The text starts 54 pixels in, after the icon, and is 100 pixels narrower than the
            // card, so it stays clear of the selection circle.
            TextRenderer.DrawText(graphics, manifest.Label, global::App.Fonts.Subheading, new Rectangle((int)card.X + 54, (int)card.Y + 11, (int)card.Width - 100, 20), isChecked ? global::App.UiTheme.TextMuted : global::App.UiTheme.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            // Colour precedence is red for checked rows, then cyan for rows with dependencies,
            // then secondary text.
            TextRenderer.DrawText(graphics, summary, global::App.Fonts.Small, new Rectangle((int)card.X + 54, (int)card.Y + 33, (int)card.Width - 100, 18), isChecked ? global::App.UiTheme.AccentRed : (manifest.HasDependencies() ? global::App.UiTheme.AccentCyan : global::App.UiTheme.TextSecondary), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            // A 22-pixel circle, 36 pixels from the card's right edge and centred vertically. It
            // is drawn filled with a check mark when selected and as an outline otherwise.
            var circle = new RectangleF(card.Right - 36f, card.Y + (card.Height - 22f) / 2f, 22f, 22f);
            if (isSelected)
            {
                using (var brush = new SolidBrush(global::App.UiTheme.AccentCyan))
                {
                    graphics.FillEllipse(brush, circle);
                }
                global::App.UiTheme.DrawIcon(graphics, global::App.UiTheme.Ico.Check, new RectangleF(circle.X + 4f, circle.Y + 4f, 14f, 14f), global::App.UiTheme.CyanShade, 2.6f);
                return;
            }
            using (var pen = new Pen(Color.FromArgb(90, 162, 189, 168), 1.6f))
            {
                graphics.DrawEllipse(pen, circle);
            }
        }
    }
}
