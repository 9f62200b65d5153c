/*
 * Implements a custom-painted code input that keeps typed characters in a fixed array, drawn as
 * rounded cells with one wider gap after the first group. Keyboard, mouse and paste handlers
 * change the array and a single cursor index, then call Invalidate so OnPaint redraws every cell
 * from that state. Filled cells always form a prefix: typing writes at the cursor, the cursor is
 * never placed past the first empty cell, and removals shift later characters left. A timer
 * toggles caret visibility only while the control has focus.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    internal sealed class CodeEntryBox : Control
    {
        public readonly int CodeLength;
        private readonly int groupSize;
        /// <summary>
        /// Characters outside this set are dropped both when typing and when text is assigned or
        /// pasted.
        /// </summary>
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private readonly char[] characters;
        /// <summary>
        /// Interval is in milliseconds; each tick flips the caret and repaints.
        /// </summary>
        private readonly Timer cursorTimer = new Timer { Interval = 530 };
        /// <summary>
        /// Stays within 0..CodeLength-1, and no further right than the first empty cell, so typing
        /// never leaves a hole.
        /// </summary>
        private int cursorIndex;
        private bool cursorVisible = true;
        private int characterSize = 36;
        /// <summary>
        /// Kept private behind the explicit event accessors so that only the Enter handler raises
        /// it, whether or not every cell is filled.
        /// </summary>
        private Action submitted;

        public event Action Submitted
        {
            add { submitted += value; }
            remove { submitted -= value; }
        }

        public CodeEntryBox(int codeLength = 8, int groupSize = 4)
        {
            CodeLength = codeLength;
            this.groupSize = groupSize;
            characters = new char[codeLength];
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            Cursor = Cursors.IBeam;
            BackColor = UiTheme.SurfaceAlt;
            cursorTimer.Tick += (s, e) => { cursorVisible = !cursorVisible; Invalidate(); };
        }

        protected override void Dispose(bool disposing)
        {
            // The control owns the timer, so it is disposed here.
            if (disposing) cursorTimer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only one gap is ever inserted, after the first group, however long the code is.
        /// </summary>
        private int GroupGap { get { return groupSize > 0 ? 12 : 0; } }
        public int FitWidth(int width)
        {
            // Solves the total-width formula for cell size and clamps it to 28..38. For example,
            // width 320 with 8 cells and groups of 4 gives (320 - 42 - 12) / 8 = 33, and the
            // method returns 8*33 + 42 + 12 = 318.
            characterSize = Math.Max(28, Math.Min(38, (width - (CodeLength - 1) * 6 - GroupGap) / CodeLength));
            return CodeLength * characterSize + (CodeLength - 1) * 6 + GroupGap;
        }

        /// <summary>
        /// Empty cells hold '\0'. Because filled cells are a prefix, dropping them gives the typed
        /// characters in order.
        /// </summary>
        public string GetCode() { return new string(characters.Where(c => c != '\0').ToArray()); }
        public override string Text
        {
            get { return GetCode(); }
            set
            {
                // Assigning replaces the whole code; nothing already typed is kept.
                Array.Clear(characters, 0, CodeLength);
                cursorIndex = 0;
                string normalized = (value ?? string.Empty).ToUpperInvariant();
                for (int i = 0; i < normalized.Length; i++)
                {
                    char c = normalized[i];
                    if (Alphabet.IndexOf(c) >= 0 && cursorIndex < CodeLength) characters[cursorIndex++] = c;
                }
                // A full code leaves the cursor on the last cell rather than past the array.
                if (cursorIndex >= CodeLength) cursorIndex = CodeLength - 1;
                Invalidate();
                OnTextChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Cells are spaced 6 pixels apart, plus GroupGap from index groupSize onward. With size 36
        /// and groupSize 4, cell 5 starts at 5*42 + 12 = 222.
        /// </summary>
        private Rectangle GetCellBounds(int index) { return new Rectangle(index * (characterSize + 6) + (groupSize > 0 && index >= groupSize ? GroupGap : 0), 0, characterSize, Height - 1); }

        protected override void OnGotFocus(EventArgs e) { cursorVisible = true; cursorTimer.Start(); Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { cursorTimer.Stop(); Invalidate(); base.OnLostFocus(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            // A click past the typed characters lands on the first empty cell. A click in a gap
            // matches no cell and leaves the cursor unchanged.
            for (int i = 0; i < CodeLength; i++) if (GetCellBounds(i).Contains(e.Location)) { cursorIndex = Math.Min(i, FirstEmptyIndex()); break; }
            Invalidate();
            base.OnMouseDown(e);
        }

        private int FirstEmptyIndex()
        {
            for (int i = 0; i < CodeLength; i++) if (characters[i] == '\0') return i;
            // When every cell is filled, the last index is returned so callers keep the cursor in
            // range.
            return CodeLength - 1;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            // Reporting these as input keys lets them reach OnKeyDown instead of being used by the
            // form for focus navigation or its accept button.
            if (key == Keys.Left || key == Keys.Right || key == Keys.Back || key == Keys.Delete || key == Keys.Return || key == Keys.Home || key == Keys.End) return true;
            return base.IsInputKey(keyData);
        }

        private void RemoveAt(int index)
        {
            // Shifting left keeps the filled cells contiguous.
            for (int i = index; i < CodeLength - 1; i++) characters[i] = characters[i + 1];
            characters[CodeLength - 1] = '\0';
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.V)
            {
                string clipboard = null;
                // Clipboard read failures are swallowed, so the paste is simply ignored.
                try { clipboard = Clipboard.GetText(); } catch { }
                if (!string.IsNullOrEmpty(clipboard)) Text = clipboard;
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Back)
            {
                // On an empty cell Backspace deletes the character before it. On a filled cell it
                // deletes that cell, like Delete.
                if (characters[cursorIndex] == '\0' && cursorIndex > 0) cursorIndex--;
                RemoveAt(cursorIndex);
                NotifyChanged();
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Delete)
            {
                RemoveAt(cursorIndex);
                NotifyChanged();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Left) { if (cursorIndex > 0) cursorIndex--; Invalidate(); e.Handled = true; }
            else if (e.KeyCode == Keys.Right) { if (cursorIndex < FirstEmptyIndex() && cursorIndex < CodeLength - 1) cursorIndex++; Invalidate(); e.Handled = true; }
            else if (e.KeyCode == Keys.Home) { cursorIndex = 0; Invalidate(); e.Handled = true; }
            else if (e.KeyCode == Keys.End) { cursorIndex = FirstEmptyIndex(); Invalidate(); e.Handled = true; }
            else if (e.KeyCode == Keys.Return) { submitted?.Invoke(); e.Handled = e.SuppressKeyPress = true; }
            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            char c = char.ToUpperInvariant(e.KeyChar);
            // Input is uppercased first, so lowercase letters are accepted. Every other key press
            // is marked handled and ignored.
            if (Alphabet.IndexOf(c) >= 0)
            {
                characters[cursorIndex] = c;
                // At the last cell the cursor stays put, so further typing overwrites that cell.
                if (cursorIndex < CodeLength - 1) cursorIndex++;
                NotifyChanged();
            }
            e.Handled = true;
            base.OnKeyPress(e);
        }

        private void NotifyChanged()
        {
            // Forces the caret visible right after an edit, so it does not vanish mid-blink.
            cursorVisible = true;
            Invalidate();
            OnTextChanged(EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            UiTheme.ApplyHighQualityRendering(g);
            g.Clear(BackColor);
            // Cells of 34 pixels or more use the larger font size.
            using (Font font = UiTheme.CreateFontFromFamily(characterSize >= 34 ? 20 : 18, true, FontStyle.Regular))
            {
                for (int i = 0; i < CodeLength; i++)
                {
                    Rectangle rect = GetCellBounds(i);
                    bool active = Focused && i == cursorIndex;
                    bool filled = characters[i] != '\0';
                    // The half-pixel inset keeps the one-pixel border on whole pixels.
                    using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(rect.X + 0.5f, rect.Y + 0.5f, rect.Width - 1, rect.Height - 1), 10))
                    using (SolidBrush fill = new SolidBrush(active ? Color.FromArgb(14, 44, 46) : Color.FromArgb(13, 26, 19)))
                    using (Pen border = new Pen(active ? UiTheme.AccentCyan : filled ? UiTheme.TextMuted : Color.FromArgb(60, 162, 189, 168), active ? 2 : 1))
                    {
                        g.FillPath(fill, path);
                        g.DrawPath(border, path);
                    }
                    if (filled) TextRenderer.DrawText(g, characters[i].ToString(), font, rect, UiTheme.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    else if (active && cursorVisible) using (SolidBrush brush = new SolidBrush(UiTheme.AccentCyan)) g.FillRectangle(brush, rect.X + rect.Width / 2 - 1, rect.Y + 10, 2, rect.Height - 20);
                }
            }
            // Draws a short dash in the gap just after the first group's last cell.
            if (groupSize > 0)
            {
                Rectangle rect = GetCellBounds(groupSize - 1);
                using (SolidBrush brush = new SolidBrush(UiTheme.TextMuted))
                    g.FillRectangle(brush, rect.Right + 3, Height / 2 - 1, 6, 2);
            }
        }
    }
}
