using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App.Controls
{
    /// <summary>
    /// The table of a page: a details list whose columns share the width by weight, drawn per
    /// column style ("text", "bold", "dim", "path", "pill"), sorted by a click on a header.
    /// </summary>
    public class EntryListView : ListView
    {
        /// <summary>The ground colour of a "pill" cell per cell text; other texts get the accent blue.</summary>
        public readonly Dictionary<string, Color> PillColors = new Dictionary<string, Color>(StringComparer.Ordinal);
        /// <summary>Shown, dimmed, in cells that have no text.</summary>
        public string EmptyCellText = "";
        /// <summary>The smallest width of each column in 96-dpi pixels; null = no minimum.</summary>
        public int[] ColumnWidths;
        /// <summary>
        /// When the ColumnWidths do not fit, keep them and let the list scroll sideways instead
        /// of narrowing every column.
        /// </summary>
        public bool jdc;

        private float[] weights = new float[0];
        private string[] styles = new string[0];
        private Func<ListViewItem, int, object> sortValue;
        private int sortColumn = -1;
        private bool sortDescending;
        private bool fitting;

        public EntryListView()
        {
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;
            MultiSelect = false;
            OwnerDraw = true;
            ShowItemToolTips = true;
            BorderStyle = BorderStyle.None;
            HeaderStyle = ColumnHeaderStyle.Clickable;
            DoubleBuffered = true;
            Font = Theme.GetCachedFont(9.5f, FontStyle.Regular);
        }

        /// <summary>The columns: header texts, relative widths and styles, one entry per column each.</summary>
        public void SetColumns(string[] headers, float[] columnWeights, string[] columnStyles)
        {
            BeginUpdate();
            try
            {
                Columns.Clear();
                foreach (string header in headers) Columns.Add(header);
                weights = columnWeights ?? new float[0];
                styles = columnStyles ?? new string[0];
                sortColumn = -1;
                ListViewItemSorter = null;
            }
            finally { EndUpdate(); }
            FitColumns();
        }

        /// <summary>
        /// The value a cell sorts by (a number or a time); null lets the cell sort by its text.
        /// </summary>
        public void SetCellText(Func<ListViewItem, int, object> values)
        {
            sortValue = values;
        }

        /// <summary>
        /// Replaces the rows. Rows whose Name was selected stay selected, and the list stays
        /// scrolled where it was.
        /// </summary>
        public void SetItems(IEnumerable<ListViewItem> items)
        {
            var selected = new HashSet<string>(SelectedItems.Cast<ListViewItem>().Where(i => !string.IsNullOrEmpty(i.Name)).Select(i => i.Name));
            string focused = FocusedItem != null ? FocusedItem.Name : null;
            int top = 0;
            try { if (TopItem != null) top = TopItem.Index; } catch { }
            BeginUpdate();
            try
            {
                Items.Clear();
                Items.AddRange(items.ToArray());
                foreach (ListViewItem item in Items)
                {
                    if (string.IsNullOrEmpty(item.Name)) continue;
                    if (selected.Contains(item.Name)) item.Selected = true;
                    if (item.Name == focused) item.Focused = true;
                }
                if (Items.Count > 0)
                {
                    try { TopItem = Items[Math.Min(top, Items.Count - 1)]; } catch { }
                }
            }
            finally { EndUpdate(); }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            FitColumns();
        }

        // Shares the client width by the weights, giving every column at least its minimum.
        private void FitColumns()
        {
            if (fitting || Columns.Count == 0 || ClientSize.Width <= 0) return;
            fitting = true;
            try
            {
                int count = Columns.Count;
                // Room is kept for the vertical scroll bar, so a long list does not also scroll sideways.
                int available = Math.Max(count, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 1);
                var minimum = new int[count];
                float total = 0f;
                for (int i = 0; i < count; i++)
                {
                    minimum[i] = ColumnWidths != null && i < ColumnWidths.Length ? Theme.ScaleToPixels(ColumnWidths[i]) : 0;
                    total += Weight(i);
                }
                int free = available - minimum.Sum();
                // Minimums that do not fit: kept (the list scrolls) or dropped (the weights alone decide).
                if (free < 0 && !jdc) { minimum = new int[count]; free = available; }
                if (free < 0) free = 0;
                BeginUpdate();
                try
                {
                    for (int i = 0; i < count; i++)
                        Columns[i].Width = minimum[i] + (total > 0f ? (int)(free * Weight(i) / total) : free / count);
                }
                finally { EndUpdate(); }
            }
            finally { fitting = false; }
        }

        private float Weight(int column)
        {
            return column < weights.Length && weights[column] > 0f ? weights[column] : 1f;
        }

        private string Style(int column)
        {
            return column < styles.Length && styles[column] != null ? styles[column] : "text";
        }

        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            base.OnColumnClick(e);
            // A second click on the same header turns the order round.
            sortDescending = e.Column == sortColumn && !sortDescending;
            sortColumn = e.Column;
            ListViewItemSorter = new RowOrder(this, sortColumn, sortDescending);
        }

        private sealed class RowOrder : IComparer
        {
            private readonly EntryListView list;
            private readonly int column;
            private readonly bool descending;

            public RowOrder(EntryListView list, int column, bool descending)
            {
                this.list = list; this.column = column; this.descending = descending;
            }

            public int Compare(object x, object y)
            {
                var a = (ListViewItem)x; var b = (ListViewItem)y;
                int result;
                object va = list.sortValue != null ? list.sortValue(a, column) : null;
                object vb = list.sortValue != null ? list.sortValue(b, column) : null;
                if (va is IComparable && vb != null && va.GetType() == vb.GetType()) result = ((IComparable)va).CompareTo(vb);
                // A row with a value sorts before one without.
                else if (va != null || vb != null) result = va != null ? -1 : 1;
                else result = string.Compare(CellText(a, column), CellText(b, column), StringComparison.CurrentCultureIgnoreCase);
                return descending ? -result : result;
            }

            private static string CellText(ListViewItem item, int column)
            {
                return column < item.SubItems.Count ? item.SubItems[column].Text : "";
            }
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            using (var back = new SolidBrush(Theme.SuccessColor)) e.Graphics.FillRectangle(back, e.Bounds);
            string text = e.Header.Text + (e.ColumnIndex == sortColumn ? (sortDescending ? " ▼" : " ▲") : "");
            var area = new Rectangle(e.Bounds.X + Theme.ScaleToPixels(6f), e.Bounds.Y, Math.Max(1, e.Bounds.Width - Theme.ScaleToPixels(8f)), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, text, Theme.GetCachedFont(9f, FontStyle.Bold), area, Theme.ColorFromRgb(0x5B6B7C),
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        // The cells draw the whole row.
        protected override void OnDrawItem(DrawListViewItemEventArgs e) { }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle cell = e.Bounds;
            // The first cell's bounds cover the whole row; it gets its own column's width.
            if (e.ColumnIndex == 0) cell.Width = e.Header.Width;
            bool selected = e.Item.Selected;
            Color ground = selected ? Theme.LightenColor(Theme.DangerColor, 0.82f) : e.ItemIndex % 2 == 1 ? Theme.ColorFromRgb(0xF8FAFC) : Color.White;
            using (var brush = new SolidBrush(ground)) g.FillRectangle(brush, cell);

            string style = Style(e.ColumnIndex);
            string text = e.SubItem.Text ?? "";
            bool empty = text.Length == 0;
            if (empty) text = EmptyCellText ?? "";
            if (text.Length == 0) return;
            var area = new Rectangle(cell.X + Theme.ScaleToPixels(6f), cell.Y, Math.Max(1, cell.Width - Theme.ScaleToPixels(10f)), cell.Height);

            if (style == "pill" && !empty)
            {
                Color color;
                if (!PillColors.TryGetValue(text, out color)) color = Theme.DangerColor;
                Font pillFont = Theme.GetCachedFont(8.25f, FontStyle.Bold);
                float width = Math.Min(area.Width, Theme.MeasureText(text, pillFont, 2000).Width + Theme.ScaleToPixels(14f));
                float height = Math.Min(cell.Height - 2, Theme.ScaleToPixels(18f));
                var pill = new RectangleF(area.X, cell.Y + (cell.Height - height) / 2f, width, height);
                Theme.ApplySmoothing(g);
                using (var path = Theme.CreateRoundedPath(pill, height / 2f))
                using (var brush = new SolidBrush(Theme.LightenColor(color, 0.85f)))
                    g.FillPath(brush, path);
                using (var brush = new SolidBrush(color))
                using (var sf = Theme.CreateStringFormat(StringAlignment.Center))
                    g.DrawString(text, pillFont, brush, pill, sf);
                return;
            }

            // A colour the caller gave the row wins over the column's colour.
            Color ink = e.Item.ForeColor != ForeColor ? e.Item.ForeColor
                : empty || style == "dim" ? Theme.ColorFromRgb(0x5B6B7C) : Theme.ColorFromRgb(0x1F2937);
            Font font = style == "bold" && !empty ? Theme.GetCachedFont(9.5f, FontStyle.Bold) : Font;
            TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
                | (style == "path" ? TextFormatFlags.PathEllipsis : TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, text, font, area, ink, flags);
        }
    }
}
