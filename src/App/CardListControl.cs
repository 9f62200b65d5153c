/*
 * Paints a vertical stack of rounded cards and reports clicks on each card's buttons. OnPaint
 * walks Cards from top to bottom and sizes each card with EntryHeight. It draws the background,
 * the badge, the buttons from right to left, the caption and the description lines. While it
 * draws, it rebuilds _hits, the list of button rectangles. The mouse handlers read _hits: moving
 * the mouse sets the cursor and asks for a repaint for hover, and clicking sends the card and
 * label index under the pointer to the listeners. Since _hits is only filled by a paint, a click
 * before the first paint matches nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    internal sealed class CardListControl : Control
    {
        /// <summary>
        /// Listeners receive the card and an index into its Labels array, not the label text.
        /// </summary>
        private Action<CardListControl.Card, int> _clicked;
        /// <summary>
        /// EntryHeight and OnPaint use the literals 19 and 40 rather than these constants, so a
        /// change here alone does not change the layout.
        /// </summary>
        private const int DescLineHeight = 19;
        private const int CardHeight = 40;

        public void AddClickListener(Action<CardListControl.Card, int> handler) => this._clicked += handler;

        public void RemoveClickListener(Action<CardListControl.Card, int> handler) => this._clicked -= handler;

        /// <summary>
        /// Changing this list does not repaint the control by itself.
        /// </summary>
        public List<CardListControl.Card> Cards = new List<CardListControl.Card>();
        /// <summary>
        /// Refilled on every paint: cards top to bottom, and within a card, buttons from right to
        /// left.
        /// </summary>
        private readonly List<(Rectangle Rect, CardListControl.Card Entry, int Index)> _hits = new List<(Rectangle, CardListControl.Card, int)>();
        /// <summary>
        /// (-1, -1) stands for no pointer over the control, so no button rectangle contains it and
        /// none is highlighted.
        /// </summary>
        private Point _cursor = new Point(-1, -1);

        /// <summary>
        /// Sums the card heights and adds 2 pixels when there is at least one card; for example,
        /// two cards without descriptions give 40 + 40 + 2 = 82, and an empty list gives 0.
        /// </summary>
        public int GetContentHeight() => this.Cards.Sum<CardListControl.Card>(new Func<CardListControl.Card, int>(CardListControl.EntryHeight)) + (this.Cards.Count > 0 ? 2 : 0);

        private static int EntryHeight(CardListControl.Card e)
        {
            // Null gives 40; "a\nb" gives 34 + 2 * 19 + 8 = 80; an empty string still splits into
            // one line, giving 61.
            return e.Description == null ? 40 : 34 + e.Description.Split('\n').Length * 19 + 8;
        }

        /// <summary>
        /// Double buffering avoids flicker, because every mouse move invalidates and repaints the
        /// whole surface.
        /// </summary>
        public CardListControl() => this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        protected override void OnMouseMove(MouseEventArgs e)
        {
            this._cursor = e.Location;
            // Tests against the rectangles from the last paint, so the cursor matches what is on
            // screen.
            this.Cursor = this._hits.Any(h => h.Item1.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
            // Repaints so the hover highlight follows the pointer.
            this.Invalidate();
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            this._cursor = new Point(-1, -1);
            this.Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // The first matching rectangle wins, and a hit consumes the click: the base handler is
            // skipped even when no listener is registered.
            foreach ((Rectangle Rect, CardListControl.Card Entry, int Index) hit in this._hits)
            {
                if (hit.Rect.Contains(e.Location))
                {
                    Action<CardListControl.Card, int> onButtonClicked = this._clicked;
                    if (onButtonClicked == null)
                        return;
                    onButtonClicked(hit.Entry, hit.Index);
                    return;
                }
            }
            base.OnMouseClick(e);
        }

        private static void DrawInstallIcon(Graphics g, string label, Rectangle r, Color color)
        {
            // Every icon is drawn about this centre point, within roughly 5 pixels of it.
            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            using (Pen pen = new Pen(color, 1.8f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                // The icon is chosen by comparing the label with the localized strings; any other
                // label draws nothing.
                if (label == Localization.Strings.MoveUp())
                {
                    g.DrawLines(pen, new PointF[3]
                    {
                        new PointF(cx - 5f, cy + 2.5f),
                        new PointF(cx, cy - 2.5f),
                        new PointF(cx + 5f, cy + 2.5f)
                    });
                }
                else if (label == Localization.Strings.MoveDown())
                {
                    g.DrawLines(pen, new PointF[3]
                    {
                        new PointF(cx - 5f, cy - 2.5f),
                        new PointF(cx, cy + 2.5f),
                        new PointF(cx + 5f, cy - 2.5f)
                    });
                }
                else if (label == Localization.Strings.Remove())
                {
                    // Two diagonals make the cross of the remove icon.
                    g.DrawLine(pen, cx - 4.5f, cy - 4.5f, cx + 4.5f, cy + 4.5f);
                    g.DrawLine(pen, cx + 4.5f, cy - 4.5f, cx - 4.5f, cy + 4.5f);
                }
                else
                {
                    if (!(label == Localization.Strings.Edit()))
                        return;
                    // A closed outline of a pencil that ends back at its lower-left tip.
                    g.DrawLines(pen, new PointF[6]
                    {
                        new PointF(cx - 5f, cy + 5f),
                        new PointF(cx - 4.2f, cy + 1.8f),
                        new PointF(cx + 2.8f, cy - 5.2f),
                        new PointF(cx + 5.2f, cy - 2.8f),
                        new PointF(cx - 1.8f, cy + 4.2f),
                        new PointF(cx - 5f, cy + 5f)
                    });
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            UiTheme.ApplyHighQualityRendering(graphics);
            graphics.Clear(this.BackColor);
            // Cleared before drawing, so only rectangles from this paint remain.
            this._hits.Clear();
            int y = 0;
            foreach (CardListControl.Card entry in this.Cards)
            {
                int entryHeight = CardListControl.EntryHeight(entry);
                // Insets of 0.5 and 2.5 keep the pen inside the bounds and leave a 5-pixel gap
                // between neighbouring cards.
                using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(0.5f, y + 2.5f, Width - 1.5f, entryHeight - 5), 10f))
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(14, 33, 22)))
                    {
                        using (Pen pen = new Pen(Color.FromArgb(45, 162, 189, 168)))
                        {
                            graphics.FillPath(brush, path);
                            graphics.DrawPath(pen, path);
                        }
                    }
                }
                // Text starts at 12, or at 42 when a badge takes up x 10 to 32.
                int textLeft = 12;
                if (entry.Badge != null)
                {
                    RectangleF rect = new RectangleF(10f, y + 9f, 22f, 22f);
                    using (SolidBrush brush = new SolidBrush(entry.BadgeColor))
                        graphics.FillEllipse(brush, rect);
                    TextRenderer.DrawText(graphics, entry.Badge, Fonts.TinyBold, Rectangle.Round(rect), Palette.AmberDeep, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    textLeft = 42;
                }
                // Buttons are placed leftward from Width - 8 with 4-pixel gaps; afterwards right is
                // 4 pixels left of the leftmost button, which limits the caption width.
                int right = Width - 8;
                for (int index = entry.Labels.Length - 1; index >= 0; --index)
                {
                    string button = entry.Labels[index];
                    bool isIcon = button == Localization.Strings.MoveUp() || button == Localization.Strings.MoveDown() || button == Localization.Strings.Edit() || button == Localization.Strings.Remove();
                    // Icon buttons are 28 pixels square; text buttons are the measured text width
                    // plus 20 pixels of padding.
                    int buttonWidth = isIcon ? 28 : TextRenderer.MeasureText(button, Fonts.Note).Width + 20;
                    Rectangle rect = new Rectangle(right - buttonWidth, y + 6, buttonWidth, 28);
                    right -= buttonWidth + 4;
                    // Hover is judged from the last known pointer position, not from live mouse
                    // state.
                    bool hovered = rect.Contains(this._cursor);
                    using (GraphicsPath path = UiTheme.CreateRoundedRectPath(rect, 8f))
                    {
                        using (SolidBrush brush = new SolidBrush(hovered ? UiTheme.Surface : Color.FromArgb(10, 24, 16)))
                        {
                            using (Pen pen = new Pen(Color.FromArgb(hovered ? 120 : 60, 162, 189, 168)))
                            {
                                graphics.FillPath(brush, path);
                                graphics.DrawPath(pen, path);
                            }
                        }
                    }
                    // Only the remove icon turns red on hover; the other icons keep the primary
                    // text colour.
                    if (isIcon)
                        CardListControl.DrawInstallIcon(graphics, button, rect, button == Localization.Strings.Remove() & hovered ? UiTheme.AccentRed : UiTheme.TextPrimary);
                    else
                        TextRenderer.DrawText(graphics, button, Fonts.Note, rect, UiTheme.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    // The stored index is the position in Labels, so the reverse loop does not
                    // change what listeners receive.
                    this._hits.Add((rect, entry, index));
                }
                // The caption fills the space between the badge and the buttons and is cut off
                // with an ellipsis; NoPrefix shows '&' as written.
                TextRenderer.DrawText(graphics, entry.Caption, Fonts.BodyBold, new Rectangle(textLeft, y + 11, right - textLeft - 4, 20), UiTheme.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                if (entry.Description != null)
                {
                    // Description lines start 34 pixels below the card top, the same offset
                    // EntryHeight uses, so both stay in step.
                    int lineY = y + 40 - 6;
                    foreach (string str in entry.Description.Split('\n'))
                    {
                        // Lines that begin with the bullet prefix are drawn in amber, while all
                        // other lines use the card's DescriptionColor.
                        bool isBullet = str.StartsWith(Localization.Strings.BulletPrefix());
                        TextRenderer.DrawText(graphics, str, Fonts.Small, new Rectangle(textLeft, lineY, Width - textLeft - 10, 19), isBullet ? Palette.Amber : entry.DescriptionColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                        lineY += 19;
                    }
                }
                y += entryHeight;
            }
        }

        /// <summary>
        /// Plain data read on each paint; Tag is never read by the control.
        /// </summary>
        public sealed class Card
        {
            public string Badge;
            public string Caption;
            public string Description;
            public object Tag;
            public Color BadgeColor = Palette.Amber;
            public Color DescriptionColor = UiTheme.TextSecondary;
            /// <summary>
            /// Empty by default, so a card without labels draws no buttons and adds no hit
            /// rectangles.
            /// </summary>
            public string[] Labels = new string[0];
        }
    }
}
