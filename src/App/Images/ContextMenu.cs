/*
 * Plain state for a context menu. The colours default to fixed uint values, and Items starts as an
 * empty list of label and callback pairs, ready for Add.
 */
using System;
using System.Collections.Generic;

namespace App.Images
{
    /// <summary>
    /// 上下文菜单：标题、配色、展开状态与菜单项。
    /// </summary>
    public sealed class ContextMenu
    {
        public string Title;
        public uint BackgroundColor = 4027260179u;
        public uint HoverColor = 4292381951u;
        public uint BorderColor = 4293445887u;
        public bool IsExpanded;
        public List<(string label, Action action)> Items = new List<(string, Action)>();
    }
}
