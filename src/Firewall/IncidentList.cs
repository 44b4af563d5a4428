/*
 * Shows log entries as an owner-drawn list. In the list, each run of consecutive unsaved entries
 * with the same source and the same text (ignoring a "Repeated: " prefix) folds into one header
 * row, which can expand to show every entry. The entries list is the full data. Rebuild filters
 * it, groups it into TimelineRow items and reloads the list box, and it runs whenever the entries,
 * the filter, the expanded groups or the width change. LayoutRow wraps each row lazily into
 * positioned segments, which give both the height reported in OnMeasureItem and what OnDrawItem
 * paints. Clicks, Enter, Space, Left and Right open or close headers, and hovering sets a tooltip
 * with the row's full timestamps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App.Controls;
using WebFilter;

namespace Firewall
{
    // Incident timeline: consecutive identical messages are folded into one row that expands
    // to the individual entries.
    internal sealed class IncidentList : ListBox
    {
        private static int Px(float value) => Theme.ScaleToPixels(value);

        /// <summary>
        /// Saved entries are never folded into a group and get their own background, dot colour and
        /// suffix.
        /// </summary>
        internal sealed class LogEntry { public DateTime Timestamp; public bool Saved; public string Source = "", Text = ""; }
        /// <summary>
        /// One list item: a plain entry, a group header holding its run in GroupEntries, or a
        /// continuation row for one member of an expanded group. LayoutWidth -1 marks a row not yet
        /// laid out.
        /// </summary>
        private sealed class TimelineRow
        {
            public LogEntry Entry;
            public List<LogEntry> GroupEntries;
            public bool IsGroupHeader, IsContinuation;
            public int LayoutWidth = -1, RowHeight;
            public List<TextSegment> Segments;
            /// <summary>
            /// Text form of a row; a header of three entries ends with " (3 times)".
            /// </summary>
            public override string ToString() => DateTimeConvert.ToLocal(Entry.Timestamp).ToString("yyyy-MM-dd HH:mm") + " " + Entry.Source + ": " + Entry.Text + (IsGroupHeader ? " (" + GroupEntries.Count + " times)" : "");
        }
        /// <summary>
        /// X and Y are offsets from the row's text origin; pieces of a hard-broken word leave Width
        /// at 0.
        /// </summary>
        private sealed class TextSegment
        {
            public string Text;
            public Font Font;
            public Color Color;
            public int X, Y, Width;
            public bool IsBadge;
        }

        private bool peopleOnly;
        /// <summary>
        /// A new filter value rebuilds without keeping position and then shows the newest rows;
        /// assigning the current value does nothing.
        /// </summary>
        public bool PeopleOnly { get { return peopleOnly; } set { if (peopleOnly == value) return; peopleOnly = value; Rebuild(false); ScrollToBottom(); } }

        private readonly List<LogEntry> entries = new List<LogEntry>();
        /// <summary>
        /// Groups are remembered by the first entry of their run, compared by reference, so a group
        /// stays open across rebuilds while that same entry still starts it.
        /// </summary>
        private readonly HashSet<LogEntry> expanded = new HashSet<LogEntry>();
        private readonly List<TimelineRow> rows = new List<TimelineRow>();
        /// <summary>
        /// Keys are a weight letter plus the text; the whole cache is dropped once it holds more
        /// than 20000 widths.
        /// </summary>
        private readonly Dictionary<string, int> widthCache = new Dictionary<string, int>();
        private readonly Font bodyFont = DialogFrame.Body, boldFont = DialogFrame.BodyBold;
        /// <summary>
        /// lastWidth is the width of the last rebuild. hoverIndex -2 can never equal an
        /// IndexFromPoint result (-1 means no row), so the first mouse move always sets a tooltip.
        /// </summary>
        private int lastWidth = -1, hoverIndex = -2;

        public IncidentList()
        {
            // Variable owner draw makes the list box ask OnMeasureItem for each item's height,
            // which is how wrapped layouts become row heights.
            DrawMode = DrawMode.OwnerDrawVariable;
            IntegralHeight = false;
            BorderStyle = BorderStyle.None;
            HorizontalScrollbar = false;
            Font = bodyFont;
            BackColor = Color.White;
            ForeColor = DialogFrame.TextColor;
        }

        /// <summary>
        /// Replacing the entries also closes every group and resets the scroll position and
        /// selection.
        /// </summary>
        public void SetEntries(IEnumerable<LogEntry> items) { entries.Clear(); entries.AddRange(items); expanded.Clear(); Rebuild(false); }
        /// <summary>
        /// The new entry can join the group at the end, so the rows are rebuilt rather than
        /// appended; the list then scrolls to the newest rows.
        /// </summary>
        public void AddEntry(LogEntry entry) { entries.Add(entry); Rebuild(true); ScrollToBottom(); }
        public int RowCount { get { return rows.Count; } }

        // Repeated messages carry a "Repeated: " prefix; they are compared and shown without it.
        private static string StripRepeat(string text) { text = text ?? ""; return text.StartsWith("Repeated: ", StringComparison.Ordinal) ? text.Substring(10) : text; }

        /// <summary>
        /// Lays out any row not yet laid out; each height is capped at 255 like the list box's.
        /// </summary>
        public int ContentHeight { get { int total = 0; foreach (TimelineRow row in rows) total += GetRowHeight(row); return total; } }
        private int LineH { get { return Math.Max(bodyFont.Height, boldFont.Height) + Px(2f); } }
        /// <summary>
        /// The text column follows a margin, a 72-unit timestamp column, a gap, a 14-unit column
        /// for the 9-unit dot and another gap; continuation rows indent 18 units more.
        /// </summary>
        private int TextLeft(bool indented) => Px(10f) + Px(72f) + Px(8f) + Px(14f) + Px(8f) + (indented ? Px(18f) : 0);
        /// <summary>
        /// Room for a vertical scrollbar is always reserved, and the width never drops below 80
        /// units, so layout never gets a tiny or negative width.
        /// </summary>
        private int TextWidth(bool indented) => Math.Max(Px(80f), Width - SystemInformation.VerticalScrollBarWidth - TextLeft(indented) - Px(10f));

        private void Rebuild(bool keepPosition)
        {
            // Grouping runs on the filtered list, so identical messages separated only by hidden
            // entries still fold together.
            List<LogEntry> visible = entries.Where(IsVisible).ToList();
            rows.Clear();
            for (int start = 0; start < visible.Count;)
            {
                int end = start + 1;
                // Only unsaved entries start or extend a run. Example: from one source, A,
                // "Repeated: A", A, B give a header over the three A entries, then a plain row for
                // B.
                if (!visible[start].Saved) while (end < visible.Count && !visible[end].Saved && visible[end].Source == visible[start].Source && StripRepeat(visible[end].Text) == StripRepeat(visible[start].Text)) end++;
                if (end - start >= 2)
                {
                    TimelineRow header = new TimelineRow { IsGroupHeader = true, Entry = visible[start], GroupEntries = visible.GetRange(start, end - start) };
                    rows.Add(header);
                    // An expanded header is followed by a continuation row for every member,
                    // including the first.
                    if (expanded.Contains(visible[start])) foreach (LogEntry entry in header.GroupEntries) rows.Add(new TimelineRow { Entry = entry, IsContinuation = true });
                }
                else rows.Add(new TimelineRow { Entry = visible[start] });
                start = end;
            }
            lastWidth = Width;
            // TopIndex is read only once a handle exists; otherwise the list restarts at the top
            // with nothing selected.
            int top = keepPosition && IsHandleCreated ? TopIndex : 0;
            int selected = keepPosition ? SelectedIndex : -1;
            // Repainting is suspended while the items are replaced, and the finally block resumes
            // it even if adding throws.
            BeginUpdate();
            try
            {
                Items.Clear();
                Items.AddRange(rows.Cast<object>().ToArray());
                // Selection is restored by position, so it marks whichever row now sits at that
                // index.
                if (selected >= 0 && selected < Items.Count) SelectedIndex = selected;
                // Clamped because the rebuilt list may hold fewer rows than the old top index.
                if (keepPosition && Items.Count > 0 && IsHandleCreated) TopIndex = Math.Min(top, Items.Count - 1);
            }
            finally { EndUpdate(); }
        }

        /// <summary>
        /// Walks back from the last row, adding heights until the next row would overflow the
        /// client height. Example: with a client height of 100 and last rows of 40, 40 and 40, two
        /// fit (80), the third would reach 120, so the second-to-last row becomes the top.
        /// </summary>
        public void ScrollToBottom()
        {
            if (rows.Count == 0 || !IsHandleCreated) return;
            int available = ClientSize.Height;
            int used = 0;
            int index = rows.Count - 1;
            while (index >= 0)
            {
                int height = GetRowHeight(rows[index]);
                if (used + height > available) { break; }
                used += height;
                index--;
            }
            // If even the last row is taller than the client area, the last row itself becomes the
            // top.
            TopIndex = Math.Min(rows.Count - 1, Math.Max(0, index + 1));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Only a width change alters wrapping. Rebuilding re-adds the items, and that is when
            // the list box measures their heights again.
            if (Width != lastWidth && entries.Count > 0) Rebuild(true);
        }

        // End of the ON/OFF wording in "lockdown" and "under attack" messages, ready for use as an
        // exclusive end; -1 when it is not present. isOn tells which of the two was found first.
        private static int FindStateWording(string text, out bool isOn)
        {
            // Example: "Lockdown ON, 3 hosts" finds " ON" at 8 and returns 11, so the bold part is
            // "Lockdown ON".
            isOn = false;
            if (text.IndexOf("lockdown", StringComparison.OrdinalIgnoreCase) < 0 && text.IndexOf("under attack", StringComparison.OrdinalIgnoreCase) < 0) return -1;
            // The keywords match in any case, but ON and OFF must be uppercase.
            int onIndex = FindWord(text, " ON"), offIndex = FindWord(text, " OFF");
            // A match at index 0 counts as absent; when both words occur, the earlier one wins.
            if (onIndex > 0 && (offIndex < 0 || onIndex < offIndex)) { isOn = true; return onIndex + 3; }
            return offIndex > 0 ? offIndex + 4 : -1;
        }
        // Accepts only a match within the first 60 characters that is followed by a word end.
        private static int FindWord(string text, string word)
        {
            // Each search resumes one past the last hit, so " ONE" is passed over but a later "
            // ON" within 60 characters is still found.
            for (int index = text.IndexOf(word, StringComparison.Ordinal); index >= 0 && index < 60; index = text.IndexOf(word, index + 1, StringComparison.Ordinal))
            {
                int after = index + word.Length;
                if (after == text.Length || !char.IsLetterOrDigit(text[after])) return index;
            }
            return -1;
        }

        private static Color DotColor(LogEntry entry)
        {
            // Only unsaved "Quametix" entries are coloured by state. Saved entries and entries from
            // any other source all share one colour.
            if (entry.Saved || entry.Source != "Quametix") return DialogFrame.SelectionFill;
            // Prefixes are checked before the ON/OFF wording, so "Incident opened: under attack
            // ON" gets the link colour, not the accent colour.
            string text = StripRepeat(entry.Text);
            if (text.StartsWith("Incident opened", StringComparison.Ordinal)) return DialogFrame.LinkColor;
            if (text.StartsWith("Closed automatically: ", StringComparison.Ordinal)) return DialogFrame.SuccessFill;
            bool isOn;
            // ON gives the accent colour, OFF the success colour, and text with neither the
            // theme's selected colour.
            return FindStateWording(text, out isOn) > 0 ? (isOn ? DialogFrame.AccentColor : DialogFrame.SuccessFill) : Theme.SelectedColor;
        }

        /// <summary>
        /// One styled piece of a row before wrapping; IsBadge marks the count and time box.
        /// </summary>
        private sealed class TextRun
        {
            public string Text;
            public Font Font;
            public Color Color;
            public bool IsBadge;
            public TextRun(string text, Font font, Color color) { Text = text; Font = font; Color = color; }
        }

        // The fixed parts (source, opened/closed, state wording, count) are bold; the message text is not.
        private List<TextRun> BuildRuns(TimelineRow row)
        {
            List<TextRun> runs = new List<TextRun>();
            LogEntry entry = row.Entry;
            string text = StripRepeat(entry.Text);
            Color color = DialogFrame.TextColor;
            // Headers begin with a triangle that shows whether the group is open.
            if (row.IsGroupHeader) runs.Add(new TextRun(expanded.Contains(entry) ? "▾ " : "▸ ", bodyFont, DialogFrame.MutedTextColor));
            if (entry.Saved || entry.Source != "Quametix") { runs.Add(new TextRun(entry.Source + ": ", boldFont, color)); runs.Add(new TextRun(text, bodyFont, color)); }
            else if (text.StartsWith("Incident opened", StringComparison.Ordinal))
            {
                // 15 is the length of "Incident opened". "Incident opened: host" shows bold
                // "Opened: " and then "host", while a bare "Incident opened" shows only "Opened".
                string detail = text.Substring(15).TrimStart(':', ' ');
                runs.Add(new TextRun(detail.Length > 0 ? "Opened: " : "Opened", boldFont, color));
                if (detail.Length > 0) runs.Add(new TextRun(detail, bodyFont, color));
            }
            else if (text.StartsWith("Closed automatically: ", StringComparison.Ordinal)) { runs.Add(new TextRun("Closed automatically: ", boldFont, color)); runs.Add(new TextRun(text.Substring("Closed automatically: ".Length), bodyFont, color)); }
            else
            {
                bool isOn;
                int end = FindStateWording(text, out isOn);
                // Bold runs from the start through the ON or OFF word, and the rest is regular.
                if (end > 0) { runs.Add(new TextRun(text.Substring(0, end), boldFont, color)); runs.Add(new TextRun(text.Substring(end), bodyFont, color)); }
                else runs.Add(new TextRun(text, bodyFont, color));
            }
            if (entry.Saved) runs.Add(new TextRun(" (saved with Save)", bodyFont, DialogFrame.MutedTextColor));
            // Spans the first to last entry in local time; on one date this reads like "3 times,
            // 09:15 - 09:40", otherwise month and day are added.
            if (row.IsGroupHeader) { DateTime first = DateTimeConvert.ToLocal(row.GroupEntries[0].Timestamp), last = DateTimeConvert.ToLocal(row.GroupEntries[row.GroupEntries.Count - 1].Timestamp); string range = first.Date == last.Date ? first.ToString("HH:mm") + " - " + last.ToString("HH:mm") : first.ToString("MM-dd HH:mm") + " - " + last.ToString("MM-dd HH:mm"); runs.Add(new TextRun(row.GroupEntries.Count + " times, " + range, boldFont, DialogFrame.MutedTextColor) { IsBadge = true }); }
            return runs;
        }

        // Single-line text width, cached per font weight and text.
        private int MeasureWidth(string text, Font font)
        {
            int width;
            // Every run uses bodyFont or boldFont, so the weight letter is enough to tell their
            // widths apart.
            string key = (font.Bold ? "b" : "r") + text;
            if (widthCache.TryGetValue(key, out width)) return width;
            width = TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            if (widthCache.Count > 20000) widthCache.Clear();
            widthCache[key] = width;
            return width;
        }

        /// <summary>
        /// Wraps the row's runs into segments at the current text width and sets RowHeight. x is
        /// the offset on the current line, and each segment's Y is its line number times the line
        /// height.
        /// </summary>
        private void LayoutRow(TimelineRow row)
        {
            int width = TextWidth(row.IsContinuation);
            // Rows are recreated on every Rebuild, so this saved layout only lasts until the next
            // one.
            if (row.LayoutWidth == width && row.Segments != null) return;
            row.LayoutWidth = width; row.Segments = new List<TextSegment>();
            int x = 0, line = 0;
            int lineHeight = LineH;
            foreach (TextRun run in BuildRuns(row))
            {
                if (run.IsBadge) // The count box.
                {
                    // The badge is never wider than the text column, and it moves to a new line if
                    // it and its 6-unit gap do not fit after earlier text.
                    int badgeWidth = Math.Min(width, DialogFrame.MeasureChip(run.Text).Width);
                    if (x > 0 && x + Px(6f) + badgeWidth > width) { line++; x = 0; } else if (x > 0) x += Px(6f);
                    row.Segments.Add(new TextSegment { Text = run.Text, IsBadge = true, X = x, Y = line * lineHeight, Width = badgeWidth });
                    x += badgeWidth;
                    continue;
                }
                // Word wrap: explicit line breaks first, then break opportunities at the spaces.
                string[] lines = (run.Text ?? "").Replace("\r\n", "\n").Split('\n');
                // Space width is "x x" minus "xx", at least 1. Overhang is how much two separately
                // measured x's exceed "xx"; subtracting it from each word's advance keeps words
                // drawn one by one from spreading wider than the same text drawn at once.
                int spaceWidth = Math.Max(1, MeasureWidth("x x", run.Font) - MeasureWidth("xx", run.Font)), overhang = Math.Max(0, 2 * MeasureWidth("x", run.Font) - MeasureWidth("xx", run.Font));
                for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
                {
                    // Each explicit line break restarts at the left edge of a new line.
                    if (lineIndex > 0) { line++; x = 0; }
                    string[] words = lines[lineIndex].Split(' ');
                    for (int wordIndex = 0; wordIndex < words.Length; wordIndex++)
                    {
                        string word = words[wordIndex];
                        // Empty pieces come from leading, trailing or doubled spaces; each adds a
                        // space width, except at a line start or as the last piece.
                        if (word.Length == 0) { if (x > 0 && wordIndex < words.Length - 1) x += spaceWidth; continue; }
                        int wordWidth = MeasureWidth(word, run.Font);
                        // A word that would cross the right edge moves down unless it already
                        // starts its line.
                        if (x > 0 && x + wordWidth > width) { line++; x = 0; }
                        // Each pass emits the longest prefix that fits, at least one character, on
                        // its own line, and the rest continues.
                        while (wordWidth > width && word.Length > 1) // An over-long word is hard-broken rather than cut off.
                        {
                            int cut = word.Length - 1;
                            while (cut > 1 && MeasureWidth(word.Substring(0, cut), run.Font) > width) cut--;
                            row.Segments.Add(new TextSegment { Text = word.Substring(0, cut), Font = run.Font, Color = run.Color, X = 0, Y = line * lineHeight });
                            line++;
                            word = word.Substring(cut);
                            wordWidth = MeasureWidth(word, run.Font);
                        }
                        row.Segments.Add(new TextSegment { Text = word, Font = run.Font, Color = run.Color, X = x, Y = line * lineHeight, Width = wordWidth });
                        x += Math.Max(1, wordWidth - overhang);
                        if (wordIndex < words.Length - 1) x += spaceWidth;
                    }
                }
            }
            // The 12 units are vertical padding; OnDrawItem starts text 6 units below the row top.
            row.RowHeight = (line + 1) * lineHeight + Px(12f);
        }

        // Capped at 255, the largest item height a list box accepts.
        private int GetRowHeight(TimelineRow row) { LayoutRow(row); return Math.Min(255, row.RowHeight); }

        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            base.OnMeasureItem(e);
            if (e.Index >= 0 && e.Index < rows.Count) e.ItemHeight = GetRowHeight(rows[e.Index]);
        }

        // One accent dot per row, coloured by the kind of message.
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= rows.Count) return;
            TimelineRow row = rows[e.Index];
            LayoutRow(row);
            Graphics g = e.Graphics;
            Rectangle bounds = e.Bounds;
            // Selection wins over the saved colour, which wins over the header colour; other rows
            // are white.
            Color back = (e.State & DrawItemState.Selected) != 0 ? DialogFrame.DangerFill : row.Entry.Saved ? DialogFrame.NotesFill : row.IsGroupHeader ? DialogFrame.PaleFill : Color.White;
            using (SolidBrush brush = new SolidBrush(back)) g.FillRectangle(brush, bounds);
            using (Pen pen = new Pen(DialogFrame.NeutralFill)) g.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
            // A line drawn over the measured height's bottom edge must not bleed into the following rows.
            Region clip = g.Clip;
            g.SetClip(bounds);
            int top = bounds.Top + Px(6f), lineHeight = LineH, left = bounds.Left + TextLeft(row.IsContinuation);
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            // The local timestamp is centred on the first text line in the left column.
            TextRenderer.DrawText(g, DateTimeConvert.ToLocal(row.Entry.Timestamp).ToString("MM-dd HH:mm"), bodyFont, new Point(bounds.Left + Px(10f), top + (lineHeight - bodyFont.Height) / 2), DialogFrame.MutedTextColor, back, flags);
            // Smoothing is switched on only for the dot, and the earlier mode is restored
            // afterwards.
            SmoothingMode smoothing = g.SmoothingMode;
            Theme.ApplySmoothing(g);
            using (SolidBrush brush = new SolidBrush(DotColor(row.Entry))) g.FillEllipse(brush, bounds.Left + Px(10f) + Px(72f) + Px(8f), top + (lineHeight - Px(9f)) / 2, Px(9f), Px(9f));
            g.SmoothingMode = smoothing;
            foreach (TextSegment segment in row.Segments)
            {
                // Badges become chips as tall as one line; other segments are drawn as text
                // centred in their line.
                if (segment.IsBadge) DialogFrame.DrawChip(g, new Rectangle(left + segment.X, top + segment.Y, segment.Width, lineHeight), segment.Text, Level.None);
                else TextRenderer.DrawText(g, segment.Text, segment.Font, new Point(left + segment.X, top + segment.Y + (lineHeight - segment.Font.Height) / 2), segment.Color, back, flags);
            }
            g.Clip = clip;
        }

        /// <summary>
        /// With null the group flips; true or false acts only on a change, so Right on an open
        /// group does nothing. Rows above the header are unchanged, so it keeps its index and is
        /// reselected.
        /// </summary>
        private void ToggleGroup(int index, bool? expand)
        {
            if (index < 0 || index >= rows.Count || !rows[index].IsGroupHeader) return;
            LogEntry entry = rows[index].Entry;
            bool isExpanded = expanded.Contains(entry);
            if (expand.HasValue && expand.Value == isExpanded) return;
            if (isExpanded) expanded.Remove(entry); else expanded.Add(entry);
            Rebuild(true);
            if (index < Items.Count) SelectedIndex = index;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int index = IndexFromPoint(e.Location);
            // Any click on a header toggles it; clicks on other rows only select them.
            if (index >= 0) ToggleGroup(index, null);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            int index = SelectedIndex;
            // Keys act only while the selected row is a header.
            if (index < 0 || index >= rows.Count || !rows[index].IsGroupHeader) return;
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { ToggleGroup(index, null); e.Handled = true; }
            else if (e.KeyCode == Keys.Right) { ToggleGroup(index, true); e.Handled = true; }
            else if (e.KeyCode == Keys.Left) { ToggleGroup(index, false); e.Handled = true; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index = IndexFromPoint(e.Location);
            // The tooltip is reset only when the pointer reaches a different row.
            if (index == hoverIndex) return;
            hoverIndex = index;
            string tip = "";
            if (index >= 0 && index < rows.Count)
            {
                TimelineRow row = rows[index];
                Func<DateTime, string> format = FormatStamp;
                // Example for a header: "3 times by X, <first> - <last> - click to show each".
                tip = row.IsGroupHeader ? row.GroupEntries.Count + " times by " + row.Entry.Source + ", " + format(row.GroupEntries[0].Timestamp) + " - " + format(row.GroupEntries[row.GroupEntries.Count - 1].Timestamp) + " - click to " + (expanded.Contains(row.Entry) ? "hide" : "show") + " each" : format(row.Entry.Timestamp) + " - " + row.Entry.Source + (row.Entry.Saved ? " - saved with Save" : "");
            }
            WinFwView.MainForm.ToolTips.SetToolTip(this, tip);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Resetting lets the same row set its tooltip again when the pointer comes back.
            hoverIndex = -2;
        }

        /// <summary>
        /// The filter hides only unsaved "Quametix" entries; saved ones always stay visible.
        /// </summary>
        private bool IsVisible(LogEntry entry) => !peopleOnly || entry.Saved || entry.Source != "Quametix";

        /// <summary>
        /// Full local date and time with seconds, for tooltips.
        /// </summary>
        private static string FormatStamp(DateTime value) => DateTimeConvert.ToLocal(value).ToString("yyyy-MM-dd HH:mm:ss");
    }
}
