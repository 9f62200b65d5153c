/*
 * Provides two themed Windows Forms pieces. InputDialog builds a modal dark form whose height
 * grows with the measured message text, and it returns the trimmed entry or null. RouteListBox
 * owner-draws RouteItem rows as rounded cards with an optional coloured badge. When its items are
 * replaced, it restores the selection to the item whose Tag matches the previous one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using MapUi;

namespace App
{
    internal static class InputDialog
    {
        public static string ShowPrompt(IWin32Window owner, string title, string message, string currentValue, int maxLength)
        {
            using (var form = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(460, 176),
                BackColor = UiTheme.DarkBack,
                Font = Fonts.Body
            })
            {
                // Reading form.Handle forces the window handle to be created before the dialog is
                // shown, so the title bar can be themed.
                UiTheme.EnableDarkTitleBar(form.Handle);

                // The message is measured word-wrapped at the 420 px label width, plus 2 px, with
                // a 20 px minimum.
                var requestedMessageHeight = Math.Max(20, TextRenderer.MeasureText(message, Fonts.Body, new Size(420, 0), TextFormatFlags.WordBreak).Height + 2);
                var messageLabel             = new Label { Text = message, AutoSize = false, ForeColor = UiTheme.TextSecondary, Font = Fonts.Body };
                messageLabel.SetBounds(20, 18, 420, requestedMessageHeight);

                var inputTop = 18 + requestedMessageHeight + 10;
                // Layout is label, 10 px gap, 40 px input, 20 px gap, 40 px buttons, then a 20 px
                // margin. Example: a 20 px message puts the input at 48 and makes the client area
                // 168 px tall.
                form.ClientSize = new Size(460, inputTop + 40 + 20 + 40 + 20);
                var textFrame       = new CueTextBox(null);
                textFrame.SetBounds(20, inputTop, 420, 40);
                var input = textFrame.inputBox;
                input.Text = currentValue;
                input.MaxLength = maxLength;

                var acceptButton = new RoundButton
                {
                    Text = "Update",
                    IsPrimary = true
                };
                acceptButton.SetBounds(330, inputTop + 40 + 20, 110, 40);

                var cancelButton = new RoundButton
                {
                    Text = "Cancel"
                };
                cancelButton.SetBounds(212, inputTop + 40 + 20, 110, 40);

                // result stays null unless the user accepts, so closing with Cancel, Escape or the
                // title bar returns null.
                string result = null;
                acceptButton.Click += (sender, e) =>
                {
                    result = input.Text.Trim();
                    form.Close();
                };

                cancelButton.Click += (sender, e) => form.Close();

                input.KeyDown += (_, eventArgs) =>
                {
                    if (eventArgs.KeyCode == Keys.Return)
                    {
                        // SuppressKeyPress keeps the Enter key from reaching the text box as a
                        // keystroke after the dialog accepts.
                        eventArgs.SuppressKeyPress = true;
                        result = input.Text.Trim();
                        form.Close();
                    }

                    if (eventArgs.KeyCode == Keys.Escape)
                        form.Close();
                };

                form.Controls.AddRange(new Control[] { messageLabel, textFrame, acceptButton, cancelButton });
                form.Shown += (sender, e) =>
                {
                    // Focusing and selecting everything once shown lets typing replace the current
                    // value immediately.
                    input.Focus();
                    input.SelectAll();
                };

                // A dialog shown with ShowDialog is not disposed when it closes; the using block
                // releases it after the result is read.
                form.ShowDialog(owner);
                // Accepting empty or whitespace-only text also returns null, exactly like
                // cancelling.
                return string.IsNullOrEmpty(result) ? null : result;
            }
        }
    }
}

namespace TrackControls
{
    internal sealed class RouteListBox : ItemListBox
    {
        public RouteListBox()
        {
            // Each row is 64 px tall, which leaves a 56 px card after DrawItem's 4 px top and
            // bottom insets.
            ItemHeight = 64;
            BackColor = UiTheme.SurfaceAlt;
        }

        public void SetItems(List<RouteItem> pages)
        {
            // The selection is remembered by Tag rather than by index or item object, because the
            // list is refilled with new RouteItem instances.
            var previousValue = (SelectedItem as RouteItem)?.Tag;
            Items.Clear();
            Items.AddRange(pages);

            // Keep the selection on the same item across refreshes.
            var selectedIndex = -1;
            if (previousValue != null)
            {
                for (var index = 0; index < Items.Count; index++)
                {
                    // Static Equals handles value-type tags and compares them by value; with no
                    // match, or no previous selection, the index stays -1.
                    if (Equals(((RouteItem)Items[index]).Tag, previousValue))
                    {
                        selectedIndex = index;
                        break;
                    }
                }
            }

            SetSelectedIndexRaw(selectedIndex);
            ValidateSelection();
        }

        protected override void DrawItem(Graphics graphics, int index, Rectangle bounds, bool isSelected, bool isHovered)
        {
            var item = (RouteItem)Items[index];
            // The card is inset from the row bounds, leaving gaps between cards and room for the
            // outline pen.
            var frame = new RectangleF(bounds.X + 1, bounds.Y + 4, bounds.Width - 3, bounds.Height - 8);

            using (var path = UiTheme.CreateRoundedRectPath(frame, 12f))
            using (var brush = new SolidBrush(isSelected ? UiTheme.TealShade : isHovered ? UiTheme.Surface : Color.FromArgb(14, 33, 22)))
            using (var pen = new Pen(isSelected ? UiTheme.AccentCyan : isHovered ? Color.FromArgb(90, 162, 189, 168) : Color.FromArgb(40, 162, 189, 168), isSelected ? 1.5f : 1f))
            {
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
            }

            var badgeWidth = 0;
            if (!string.IsNullOrEmpty(item.Badge))
            {
                // The badge is the spaced text width plus 10 px padding on each side; text is
                // drawn 10 px in from the badge's left edge.
                badgeWidth = UiTheme.MeasureSpacedWidth(graphics, item.Badge, Fonts.TinyBold, 1f) + 20;
                // The 24 px badge is centred vertically, with its right edge 12 px inside the
                // card.
                var badgeBounds = new RectangleF(frame.Right - badgeWidth - 12, frame.Y + (frame.Height - 24) / 2, badgeWidth, 24);
                using (var badgePath = UiTheme.CreateRoundedRectPath(badgeBounds, 12f))
                using (var badgeBrush = new SolidBrush(Color.FromArgb(34, item.BadgeColor)))
                {
                    graphics.FillPath(badgeBrush, badgePath);
                }

                UiTheme.DrawSpacedText(graphics, item.Badge, Fonts.TinyBold, item.BadgeColor, (int)badgeBounds.X + 10, (int)badgeBounds.Y + 5, 1f);
            }

            // The title area shrinks by the badge width, so long titles end in an ellipsis instead
            // of running under the badge.
            var titleWidth = (int)frame.Width - badgeWidth - 44;
            // Title and subtitle form a 40 px block (20 + 2 gap + 18) centred in the card.
            // Example: a 56 px card puts the title 8 px below its top.
            var titleTop   = (int)frame.Y + ((int)frame.Height - 40) / 2;
            TextRenderer.DrawText(graphics, item.Title, Fonts.Subheading, new Rectangle(
                (int)frame.X + 16,
                titleTop,
                titleWidth,
                20), UiTheme.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // A null subtitle draws as empty text; NoPrefix keeps ampersands literal rather than
            // turning them into mnemonics.
            TextRenderer.DrawText(graphics, item.Subtitle ?? "", Fonts.Small, new Rectangle(
                (int)frame.X + 16,
                titleTop + 22,
                titleWidth,
                18), UiTheme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        public sealed class RouteItem
        {
            public string Title       { get; set; }
            public string Subtitle    { get; set; }
            public string Badge       { get; set; }
            public Color  BadgeColor  { get; set; }
            public object Tag         { get; set; }

            /// <summary>
            /// The item's text form is its title.
            /// </summary>
            public override string ToString() => Title;
        }
    }
}
