/*
 * Draws the sidebar by hand and turns mouse actions into events. OnPaint lays the entries out
 * top-down and the bottom block bottom-up, and stores each row's rectangle in its Entry and the
 * link and license rectangles in fields. The mouse handlers hit-test against those stored
 * rectangles, so they always reflect the last paint. The selected key and the hovered key (hot)
 * decide each row's highlight, and every property setter invalidates the control so that a change
 * shows at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App.Controls;

namespace WinFwView
{
    /// <summary>
    /// The simple view's sidebar: one entry per section, the switch to the full view, and at the
    /// bottom the license line (with its link), a note and the computer line. A click on an entry
    /// raises Picked with the section key; the host marks the shown section through Selected.
    /// </summary>
    internal sealed class SidebarControl : Control
    {
        /// <summary>
        /// Area is rewritten by every OnPaint and read by EntryAt; until the first paint it is
        /// empty, so no entry can be hit.
        /// </summary>
        sealed class Entry
        {
            public string Key, Text;
            public bool Pro;
            public Rectangle Area;
        }

        /// <summary>
        /// The list order is the drawing order from top to bottom; the constructor adds nine
        /// entries.
        /// </summary>
        readonly List<Entry> entries = new List<Entry>();
        Rectangle licenseArea, linkArea;
        /// <summary>
        /// selected starts as "overview", so the first entry is marked before the host sets
        /// anything.
        /// </summary>
        string selected = "overview", footer = "", licenseText = "", licenseLink = "", note = "";
        bool proLocked;
        /// <summary>
        /// Key of the entry under the mouse, or null; a hovered row that is not selected gets the
        /// lighter fill.
        /// </summary>
        string hot;

        public event Action<string> Picked;
        public event Action LicenseClicked;
        public event Action LicenseLinkClicked;

        public SidebarControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Left;
            Width = Theme.ScaleToPixels(200);
            BackColor = Theme.ColorFromRgb(0x1E2A3A);
            Add("overview", "Overview", false);
            Add("attacks", "What was blocked?", false);
            Add("logins", "Logins", false);
            Add("programs", "Programs", false);
            Add("check", "Security check", false);
            Add("incidents", "Incidents", true);
            Add("reports", "Reports", true);
            Add("log", "Log", false);
            Add("full", "Full view", false);
        }

        /// <summary>
        /// pro marks a section that shows the PRO badge, but only while ProLocked is true.
        /// </summary>
        void Add(string key, string text, bool pro) { entries.Add(new Entry { Key = key, Text = text, Pro = pro }); }

        /// <summary>The section shown now ("overview", "attacks", ...).</summary>
        public string Selected { get { return selected; } set { selected = value ?? ""; Invalidate(); } }
        /// <summary>Marks the Pro sections with the PRO badge when the plan lacks them.</summary>
        public bool ProLocked { get { return proLocked; } set { proLocked = value; Invalidate(); } }
        /// <summary>
        /// Each setter turns null into "", so OnPaint can read Length and measure the text without
        /// null checks.
        /// </summary>
        public string Footer { get { return footer; } set { footer = value ?? ""; Invalidate(); } }
        public string LicenseText { get { return licenseText; } set { licenseText = value ?? ""; Invalidate(); } }
        public string LicenseLink { get { return licenseLink; } set { licenseLink = value ?? ""; Invalidate(); } }
        public string Note { get { return note; } set { note = value ?? ""; Invalidate(); } }

        /// <summary>
        /// The fonts come from Theme's cache on each access and are not disposed here.
        /// </summary>
        static Font ItemFont => Theme.GetCachedFont(10.5f, FontStyle.Regular);
        static Font SelectedFont => Theme.GetCachedFont(10.5f, FontStyle.Bold);
        static Font SmallFont => Theme.GetCachedFont(8.5f, FontStyle.Regular);
        static Font BadgeFont => Theme.GetCachedFont(7f, FontStyle.Bold);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.ApplySmoothing(g);
            g.Clear(BackColor);
            // In unscaled units, the first row starts at y = 16 and each row is 36 high. "Log",
            // the eighth entry, starts at 16 + 7 × 36 = 268, and "full" starts at 16 + 8 × 36 + 14
            // = 318.
            int pad = Theme.ScaleToPixels(12), rowH = Theme.ScaleToPixels(36), y = Theme.ScaleToPixels(16);
            foreach (Entry entry in entries)
            {
                // The switch to the full view sits apart from the sections.
                if (entry.Key == "full") y += Theme.ScaleToPixels(14);
                entry.Area = new Rectangle(0, y, Width, rowH);
                bool isSelected = entry.Key == selected;
                // When a row is both selected and hovered, the selected colour wins.
                if (isSelected || entry.Key == hot)
                    using (SolidBrush b = new SolidBrush(isSelected ? Theme.ColorFromRgb(0x2F4A6B) : Theme.ColorFromRgb(0x26364A))) g.FillRectangle(b, entry.Area);
                if (isSelected)
                    using (SolidBrush b = new SolidBrush(Theme.DangerColor)) g.FillRectangle(b, 0, y, Theme.ScaleToPixels(4), rowH);
                Font font = isSelected ? SelectedFont : ItemFont;
                // The text starts 4 pixels past pad so it clears the red selection bar, and
                // EndEllipsis cuts a label that is too long.
                TextRenderer.DrawText(g, entry.Text + (entry.Key == "full" ? " »" : ""), font, new Rectangle(pad + Theme.ScaleToPixels(4), y, Width - 2 * pad, rowH), entry.Key == "full" ? Theme.ColorFromRgb(0x9FB3C8) : Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                if (entry.Pro && proLocked)
                {
                    Size s = TextRenderer.MeasureText("PRO", BadgeFont);
                    // The badge ends pad pixels from the right edge and is centred vertically: y +
                    // (rowH − badge height) / 2.
                    Rectangle badge = new Rectangle(Width - pad - s.Width - Theme.ScaleToPixels(6), y + (rowH - s.Height - Theme.ScaleToPixels(2)) / 2, s.Width + Theme.ScaleToPixels(6), s.Height + Theme.ScaleToPixels(2));
                    using (var path = Theme.CreateRoundedPath(badge, Theme.ScaleToPixels(4))) using (SolidBrush b = new SolidBrush(Theme.LinkColor)) g.FillPath(b, path);
                    TextRenderer.DrawText(g, "PRO", BadgeFont, badge, Theme.BadgeTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
                y += rowH;
            }

            // Bottom block, drawn upwards: computer line, note, license link, license text.
            int width = Width - 2 * pad, bottom = Height - pad;
            // Measuring with the width fixed and an unbounded height gives the height of the
            // wrapped text. Each block is drawn at bottom − h, and then bottom moves up by h plus
            // a gap.
            int h = TextRenderer.MeasureText(g, footer, SmallFont, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
            TextRenderer.DrawText(g, footer, SmallFont, new Rectangle(pad, bottom - h, width, h), Theme.ColorFromRgb(0x9FB3C8), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            bottom -= h + Theme.ScaleToPixels(4);
            if (note.Length > 0)
            {
                h = TextRenderer.MeasureText(g, note, SmallFont, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
                TextRenderer.DrawText(g, note, SmallFont, new Rectangle(pad, bottom - h, width, h), Theme.SelectedColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                bottom -= h + Theme.ScaleToPixels(4);
            }
            // Reset on every paint so that, with no link, an old rectangle cannot catch clicks or
            // show the hand cursor.
            linkArea = Rectangle.Empty;
            if (licenseLink.Length > 0)
            {
                Size s = TextRenderer.MeasureText(g, licenseLink, SmallFont);
                // The width is capped at the text's width, so only the text itself is clickable,
                // not the whole line.
                linkArea = new Rectangle(pad, bottom - s.Height, Math.Min(width, s.Width), s.Height);
                TextRenderer.DrawText(g, licenseLink, Theme.GetCachedFont(8.5f, FontStyle.Underline), linkArea, Theme.ColorFromRgb(0x7DB8F0), TextFormatFlags.NoPrefix);
                bottom -= s.Height + Theme.ScaleToPixels(2);
            }
            h = TextRenderer.MeasureText(g, licenseText, SmallFont, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
            licenseArea = new Rectangle(pad, bottom - h, width, h);
            TextRenderer.DrawText(g, licenseText, SmallFont, licenseArea, Color.White, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Returns the first entry whose last painted area holds the point, or null when the point
        /// is between or below the rows.
        /// </summary>
        Entry EntryAt(Point p)
        {
            foreach (Entry entry in entries) if (entry.Area.Contains(p)) return entry;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Entry entry = EntryAt(e.Location);
            string key = entry != null ? entry.Key : null;
            // The hand cursor shows over any entry, the link or the license text.
            Cursor = entry != null || linkArea.Contains(e.Location) || licenseArea.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered entry changes, not on every mouse move.
            if (key != hot) { hot = key; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hot != null) { hot = null; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only left clicks act; other buttons are ignored.
            if (e.Button != MouseButtons.Left) return;
            // The link and the license text are tested before the entries, and a hit on either
            // ends the click.
            if (linkArea.Contains(e.Location)) { if (LicenseLinkClicked != null) LicenseLinkClicked(); return; }
            if (licenseArea.Contains(e.Location)) { if (LicenseClicked != null) LicenseClicked(); return; }
            Entry entry = EntryAt(e.Location);
            if (entry == null) return;
            // "full" is no section; the host switches the view and the mark stays.
            if (entry.Key != "full") Selected = entry.Key;
            // Picked is raised for every entry, including "full" and the entry that is already
            // selected.
            if (Picked != null) Picked(entry.Key);
        }
    }
}
