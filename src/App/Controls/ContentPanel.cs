/*
 * Arranges a page top to bottom: a header card, an optional card gallery, a wrapping row of filter
 * chips with an optional search box and wide chips, an optional footer, and a body area that fills
 * the rest, optionally split with a side panel below it. The Add methods and SetSideContent only
 * create and add controls. LayoutChildren then places all of them by moving a running y downward.
 * Layout runs on every resize and whenever the gallery toggles, because toggling changes the
 * gallery's height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace App.Controls
{
    internal sealed class ContentPanel : Panel
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        public readonly InfoCard Header = new InfoCard();
        public readonly Q Body = new Q();
        public readonly EntryListView Notice = new EntryListView();
        public TextBox SearchBox;
        public Q SidePanel;
        public CardGallery Gallery;
        public LoginGroup Footer;
        /// <summary>
        /// Share of the space below the chips given to the side panel, subject to the minimum
        /// heights in LayoutChildren.
        /// </summary>
        public float SplitRatio = .40f;
        public bool DetailVisible = true;

        /// <summary>
        /// Regular chips wrap left to right, while wide chips sit with the search box,
        /// right-aligned when they fit.
        /// </summary>
        private readonly List<PillButton> chips = new List<PillButton>();
        private readonly List<PillButton> wideChips = new List<PillButton>();

        public ContentPanel()
        {
            // The panel starts hidden. Whoever hosts it has to set Visible.
            Dock = DockStyle.Fill; BackColor = Theme.SuccessColor; Visible = false;
            DoubleBuffered = true;
            Controls.Add(Header);
            Notice.Dock = DockStyle.Fill;
            Body.Controls.Add(Notice); Controls.Add(Body);
        }

        public PillButton AddChip(string text, bool flag, bool wide)
        {
            // The wide flag only picks which list, and so which layout row, the chip joins.
            var f = new PillButton(text, flag); (wide ? wideChips : chips).Add(f); Controls.Add(f); return f;
        }

        public TextBox AddSearchBox(string cueText)
        {
            SearchBox = new TextBox { Font = Theme.GetCachedFont(9.5f, FontStyle.Regular), BorderStyle = BorderStyle.FixedSingle };
            // The cue text is sent once the native handle exists, and any failure of that call is
            // swallowed.
            SearchBox.HandleCreated += (sender, e) => { try { SendMessage(SearchBox.Handle, 0x1501, (IntPtr)1, cueText); } catch { } };
            Controls.Add(SearchBox); return SearchBox;
        }

        public CardGallery AddGallery()
        {
            // Re-lays out the whole panel when the gallery toggles, so controls below it move to
            // fit its new height.
            Gallery = new CardGallery(); Gallery.Toggled += this.LayoutChildren; Controls.Add(Gallery); return Gallery;
        }

        public LoginGroup AddFooter()
        {
            Footer = new LoginGroup(); Controls.Add(Footer); return Footer;
        }

        public void SetSideContent(Control content)
        {
            SidePanel = new Q(); content.Dock = DockStyle.Fill; SidePanel.Controls.Add(content); Controls.Add(SidePanel);
        }

        public void SetNotice(string text)
        {
            // Null is stored as empty text, and Notice is shown only while that text is empty.
            Body.A = text ?? ""; Notice.Visible = Body.A.Length == 0; Body.Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e); LayoutChildren();
        }

        public void LayoutChildren()
        {
            // Skips layout when the panel is too narrow to be useful.
            if (ClientSize.Width < 20) return;
            int m = Theme.ScaleToPixels(24), top = Theme.ScaleToPixels(18), gap = Theme.ScaleToPixels(8), rowH = Theme.ScaleToPixels(32);
            // Content width never drops below 260 scaled pixels, so at small sizes controls can
            // extend past the right edge.
            int cw = Math.Max(Theme.ScaleToPixels(260), ClientSize.Width - 2 * m);

            int hdrH = Header.MeasureHeight(cw);
            Header.Bounds = new Rectangle(m, top, cw, hdrH);

            int y = top + hdrH + Theme.ScaleToPixels(14); int x = m, i;

            if (Gallery != null && Gallery.Visible)
            {
                int galleryHeight = Gallery.GetPreferredHeight(cw);
                Gallery.Bounds = new Rectangle(m, y - Theme.ScaleToPixels(4), cw, galleryHeight);
                Gallery.Invalidate();
                y += galleryHeight + Theme.ScaleToPixels(10);
            }

            // Selected chips are hidden and left out of the flow.
            var items = chips.Where(c => !c.Selected).ToList();
            for (i = 0; i < chips.Count; i++) chips[i].Visible = !chips[i].Selected;
            int filterGap = Math.Max(0, items.Count - 1) * gap;
            // Compact widths are used only when preferred widths overflow one row and compact
            // widths fit it. For example, with cw 600, gap 8 and three chips of preferred width
            // 220 and compact width 180: 676 > 600 but 556 <= 600, so the row is tight.
            bool tight = items.Sum(c => c.PreferredW) + filterGap > cw && items.Sum(c => c.CompactW) + filterGap <= cw;
            foreach (var f in items)
            {
                int w = tight ? f.CompactW : f.PreferredW;
                // Wraps before a chip that would cross the right edge, but the first chip on a row
                // is always placed there even if it is too wide.
                if (x > m && x + w > m + cw) { x = m; y += rowH + gap; }
                f.Bounds = new Rectangle(x, y, w, rowH); x += w + gap;
            }

            int sw = SearchBox != null ? Math.Min(Theme.ScaleToPixels(240), cw) : 0;
            // Total width of the search box and wide chips with their 4-pixel gaps and an 8-pixel
            // gap after the box. Subtracting it from the right edge gives their right-aligned
            // start.
            int rw = wideChips.Sum(c => c.PreferredW) + Math.Max(0, wideChips.Count - 1) * Theme.ScaleToPixels(4) + (sw > 0 ? sw + (wideChips.Count > 0 ? Theme.ScaleToPixels(8) : 0) : 0);
            int rx = m + cw - rw;

            // If wide row doesn't fit, move to next row
            if ((wideChips.Count > 0 || sw > 0) && items.Count > 0 && rx < x + Theme.ScaleToPixels(12))
            {
                x = m; y += rowH + gap;
                if (sw > 0)
                {
                    int h = SearchBox.PreferredHeight;
                    // The search box is centered vertically within the chip row height.
                    SearchBox.Bounds = new Rectangle(x, y + (rowH - h) / 2, sw, h);
                    x += sw + Theme.ScaleToPixels(8);
                }
                for (i = 0; i < wideChips.Count; i++)
                {
                    var f = wideChips[i]; int w = f.PreferredW;
                    if (x > m && x + w > m + cw) { x = m; y += rowH + gap; }
                    f.Bounds = new Rectangle(x, y, w, rowH); x += w + Theme.ScaleToPixels(4);
                }
            }
            else
            {
                // Wide filters fit on same row as regular filters
                if (sw > 0)
                {
                    int h = SearchBox.PreferredHeight;
                    // The left edge is clamped to the margin when the group is wider than the
                    // content width.
                    SearchBox.Bounds = new Rectangle(Math.Max(m, rx), y + (rowH - h) / 2, sw, h);
                    rx += sw + Theme.ScaleToPixels(8);
                }
                for (i = 0; i < wideChips.Count; i++)
                {
                    var f = wideChips[i]; int w = f.PreferredW;
                    wideChips[i].Bounds = new Rectangle(Math.Max(m, rx), y, w, rowH); rx += w + Theme.ScaleToPixels(4);
                }
            }
            // The chip row's height is added only if something was placed on it.
            if (items.Count + wideChips.Count > 0 || sw > 0) y += rowH + Theme.ScaleToPixels(12);

            if (Footer != null && Footer.Visible) { int h = Theme.ScaleToPixels(30); Footer.Bounds = new Rectangle(m, y - Theme.ScaleToPixels(4), cw, h); y += h + Theme.ScaleToPixels(6); }

            // The bottom area keeps at least 120 scaled pixels even if that runs past the panel's
            // height.
            int tableH = Math.Max(Theme.ScaleToPixels(120), ClientSize.Height - y - Theme.ScaleToPixels(10));
            if (SidePanel != null) SidePanel.Visible = DetailVisible;
            if (SidePanel != null && DetailVisible)
            {
                int chartH = Math.Max(Theme.ScaleToPixels(110), (int)(tableH * SplitRatio));
                int tbH = Math.Max(Theme.ScaleToPixels(120), tableH - chartH - Theme.ScaleToPixels(4));
                // If both minimums don't fit, the side panel shrinks, down to 60. For example,
                // with tableH 200: chartH is max(110, 80) = 110 and tbH is max(120, 86) = 120.
                // Since 234 > 200, chartH becomes max(60, 76) = 76.
                if (tbH + Theme.ScaleToPixels(4) + chartH > tableH) chartH = Math.Max(Theme.ScaleToPixels(60), tableH - tbH - Theme.ScaleToPixels(4));
                // Body starts 2 pixels left of the margin and is 5 pixels wider than the content
                // width.
                Body.Bounds = new Rectangle(m - Theme.ScaleToPixels(2), y, cw + Theme.ScaleToPixels(5), tbH);
                SidePanel.Bounds = new Rectangle(m - Theme.ScaleToPixels(2), y + tbH + Theme.ScaleToPixels(4), cw + Theme.ScaleToPixels(5), chartH);
                SidePanel.Invalidate();
            }
            else Body.Bounds = new Rectangle(m - Theme.ScaleToPixels(2), y, cw + Theme.ScaleToPixels(5), tableH);
            Header.Invalidate();
            foreach (var f in chips.Concat(wideChips)) f.Invalidate();
        }
    }
}
