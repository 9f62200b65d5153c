/*
 * Lays out a row of buttons and folds the ones that do not fit into a drop-down opened from the
 * More button. AddItem and AddDynamicItem create a button for each item and then relayout;
 * overflow-only items get no button and live only in the menu. LayoutItems reruns on every resize,
 * text change or check change. It measures preferred widths, moves unchecked items from the end
 * into overflowItems until the row fits, then positions the buttons that remain.
 * BuildOverflowEntries reads overflowItems at click time, so the menu always matches the last
 * layout.
 */
using MapUi;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// 水平导航条：左侧若干文本菜单，右侧溢出折叠为「更多」下拉。
    /// </summary>
    internal sealed class ButtonBar : Control
    {
        /// <summary>
        /// Items are owned by the bar; Button stays null for overflow-only items, so code that
        /// touches Button checks for null or filters those items out first.
        /// </summary>
        public sealed class ButtonItem
        {
            public string Text;
            public bool Checked;
            public bool IsOverflowOnly;
            public bool IsCollapsible;
            public Action OnClick;
            /// <summary>
            /// When set, the item's drop-down entries come from this callback each time they are
            /// shown, and inside the More menu they replace the single OnClick entry.
            /// </summary>
            public Func<IEnumerable<ContextMenus.MenuEntry>> ItemsProvider;
            private bool enabled = true;

            /// <summary>
            /// Setting this keeps the button in step; clicks also recheck Enabled at click time,
            /// and menu entries copy it when they are built.
            /// </summary>
            public bool Enabled
            {
                get { return enabled; }
                set
                {
                    enabled = value;
                    if (Button != null) Button.Enabled = value;
                }
            }
            internal RoundButton Button;
        }

        private readonly List<ButtonItem> items = new List<ButtonItem>();
        /// <summary>
        /// Rebuilt from scratch by every LayoutItems call and kept in the original item order.
        /// </summary>
        private List<ButtonItem> overflowItems = new List<ButtonItem>();  // 因宽度收进「更多」的菜单
        private readonly RoundButton moreButton = new RoundButton { Text = Localization.Strings.hJ(), ShowChevron = true };

        public bool CenterItems = true;                 // 是否整体右对齐

        public ButtonBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 40;
            // Entries are built on each click, so the menu reflects the current layout and Enabled
            // states.
            moreButton.Click += delegate { ContextMenus.Show(moreButton, BuildOverflowEntries(), true); };
            Controls.Add(moreButton);
        }

        /// <summary>添加一个普通（可点击）菜单。</summary>
        public ButtonItem AddItem(string text, Action onClick, bool isChecked = false, bool overflowOnly = false, bool collapsible = false)
        {
            ButtonItem item = new ButtonItem { Text = text, OnClick = onClick, Checked = isChecked, IsOverflowOnly = overflowOnly, IsCollapsible = collapsible };
            // Overflow-only items get no button; they appear only after the separator in the More
            // menu.
            if (!overflowOnly)
            {
                item.Button = new RoundButton { Text = text, IsPrimary = isChecked };
                // The handler captures the item, so a later Enabled change blocks the click
                // without rewiring the handler.
                item.Button.Click += delegate { if (item.Enabled) onClick?.Invoke(); };
                Controls.Add(item.Button);
            }
            items.Add(item);
            LayoutItems();
            return item;
        }

        /// <summary>动态菜单：展开时由 items 现算下拉内容。</summary>
        public ButtonItem AddDynamicItem(string text, Func<IEnumerable<ContextMenus.MenuEntry>> itemsProvider, bool isChecked = false)
        {
            ButtonItem item = new ButtonItem { Text = text, ItemsProvider = itemsProvider, Checked = isChecked };
            item.Button = new RoundButton { Text = text, IsPrimary = isChecked, ShowChevron = true };
            item.Button.Click += delegate
            {
                // The provider runs on every open, so its entries can change between clicks.
                if (item.Enabled) ContextMenus.Show(item.Button, itemsProvider(), true);
            };
            Controls.Add(item.Button);
            items.Add(item);
            LayoutItems();
            return item;
        }

        public void SetItemText(ButtonItem item, string text)
        {
            item.Text = text;
            if (item.Button != null) item.Button.Text = text;
            LayoutItems();
        }

        public void SetItemChecked(ButtonItem item, bool isChecked)
        {
            // Returns early when nothing changes; otherwise a relayout is needed because checked
            // items are never collapsed.
            if (item.Checked == isChecked) return;
            item.Checked = isChecked;
            if (item.Button != null)
            {
                item.Button.IsPrimary = isChecked;
                item.Button.Invalidate();
            }
            LayoutItems();
        }

        private IEnumerable<ContextMenus.MenuEntry> BuildOverflowEntries()
        {
            List<ContextMenus.MenuEntry> list = new List<ContextMenus.MenuEntry>();
            // Collapsed items come first: a dynamic item adds its provider's entries inline, and
            // an ordinary item adds one entry. Overflow-only items follow, with a separator only
            // when both groups are non-empty.
            foreach (ButtonItem item in this.overflowItems)
            {
                Func<IEnumerable<ContextMenus.MenuEntry>> provider = item.ItemsProvider;
                if (provider != null)
                {
                    list.AddRange(provider());
                }
                else
                {
                    list.Add(new ContextMenus.MenuEntry
                    {
                        Text = item.Text,
                        Action = item.OnClick,
                        Enabled = item.Enabled,
                        Highlighted = item.IsCollapsible
                    });
                }
            }
            List<ButtonItem> overflowOnly = (from candidate in this.items
                                             where candidate.IsOverflowOnly
                                             select candidate).ToList();
            if (list.Count > 0 && overflowOnly.Count > 0)
            {
                list.Add(ContextMenus.Separator());
            }
            list.AddRange(from item in overflowOnly
                          select new ContextMenus.MenuEntry
                          {
                              Text = item.Text,
                              Action = item.OnClick,
                              Enabled = item.Enabled,
                              Highlighted = item.IsCollapsible
                          });
            return list;
        }

        /// <summary>菜单条总宽（含「更多」按钮）。</summary>
        public int GetContentWidth()
        {
            // Width needed with nothing collapsed: every button at preferred width with 8px gaps,
            // plus the More button and a gap only when overflow-only items exist. Example: buttons
            // of 90 and 110 with More at 60 gives 200 + 8 + 68 = 276.
            List<ButtonItem> list = (from candidate in this.items
                                     where !candidate.IsOverflowOnly
                                     select candidate).ToList();
            return list.Sum(item => item.Button.GetPreferredWidth()) + 8 * Math.Max(0, list.Count - 1)
                   + (this.items.Any(item => item.IsOverflowOnly) ? this.moreButton.GetPreferredWidth() + 8 : 0);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutItems();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Background painting is handed to UiTheme.PaintParentBackground and OnPaint draws
            // nothing; the child buttons paint themselves.
            UiTheme.PaintParentBackground(this, e.Graphics);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
        }

        /// <summary>按宽度重新布局：放不下的菜单收进「更多」。</summary>
        private void LayoutItems()
        {
            // Starts from every button-backed item and collapses from the right until MeasureWidth
            // fits the control width.
            List<ButtonItem> list = (from candidate in this.items
                                     where !candidate.IsOverflowOnly
                                     select candidate).ToList();
            bool hasOverflowOnly = this.items.Any(item => item.IsOverflowOnly);
            this.overflowItems = new List<ButtonItem>();
            // Example: width 300, three 100px buttons, More at 60. The first pass measures 316
            // with no overflow yet, so the last unchecked button moves out. The next measure now
            // counts More: 208 + 8 + 60 = 276, which fits.
            while (list.Count > 0 && this.MeasureWidth(list, hasOverflowOnly) > this.Width)
            {
                // Checked items are pinned; when only checked items remain, the loop stops and the
                // row may stay wider than the control.
                ButtonItem collapsed = list.LastOrDefault((ButtonItem candidate) => !candidate.Checked);
                if (collapsed == null)
                {
                    break;
                }
                list.Remove(collapsed);
                // Items are removed from the end, so inserting at the front keeps overflowItems in
                // the same left-to-right order as the bar.
                this.overflowItems.Insert(0, collapsed);
            }
            // With CenterItems the row starts at the leftover width, so its right edge meets the
            // control's right edge; in the example above x is 300 - 276 = 24.
            int x = CenterItems ? Math.Max(0, Width - MeasureWidth(list, hasOverflowOnly)) : 0;
            foreach (ButtonItem item in from candidate in this.items
                                        where !candidate.IsOverflowOnly
                                        select candidate)
                item.Button.Visible = list.Contains(item);
            foreach (ButtonItem item in list)
            {
                int width = item.Button.GetPreferredWidth();
                item.Button.SetBounds(x, 0, width, Height);
                x += width + 8;
            }
            // More shows when something collapsed or overflow-only items exist, and it sits right
            // after the last visible button.
            this.moreButton.Visible = (this.overflowItems.Count > 0 | hasOverflowOnly);
            if (this.moreButton.Visible)
            {
                this.moreButton.SetBounds(x, 0, this.moreButton.GetPreferredWidth(), this.Height);
            }
        }

        private int MeasureWidth(List<ButtonItem> visible, bool hasOverflowOnly)
        {
            // The More width depends on overflowItems as it stands during the loop, and its
            // leading gap counts only when at least one button precedes it.
            return visible.Sum(item => item.Button.GetPreferredWidth()) + 8 * Math.Max(0, visible.Count - 1)
                   + ((this.overflowItems.Count > 0 | hasOverflowOnly) ? this.moreButton.GetPreferredWidth() + (visible.Count > 0 ? 8 : 0) : 0);
        }
    }
}
