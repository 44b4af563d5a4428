/*
 * Draws a grid of clickable summary cards, an optional note box, and an optional expandable "more"
 * link with its extra text, all painted by hand in one control. LayoutCards does both measuring
 * and painting: with no Graphics (from GetPreferredHeight) it only computes positions and total
 * height, and from OnPaint it also draws. Both paths store each card's Area and the link's
 * moreArea, which HitTest reads for cursor, hover and click handling. A card click raises
 * CardClicked with that card's Key, and a link click flips IsExpanded and raises Toggled so a
 * parent can re-measure.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace App.Controls
{
    internal sealed class CardGallery : Control
    {
        /// <summary>
        /// Area is overwritten on every layout pass, so any value a caller sets is replaced before
        /// it is drawn or hit-tested.
        /// </summary>
        public sealed class CardItem
        {
            public RectangleF Area; public string Key = ""; public string Title = "", Label = ""; public Color Accent = Theme.DangerColor;
        }

        public event Action<string> CardClicked;
        public event Action Toggled;
        /// <summary>
        /// Decides whether the link shows the open or closed arrow and whether ExpandedText is laid
        /// out, so it changes the height GetPreferredHeight returns.
        /// </summary>
        public bool IsExpanded;

        public readonly List<CardItem> Cards = new List<CardItem>();
        public string Note = "";
        /// <summary>
        /// SelectedKey stays empty when no card is selected, because DrawCard only highlights a
        /// card when the key is non-empty and equal.
        /// </summary>
        public string MoreText = "", ExpandedText = "", SelectedKey = "";

        public CardGallery()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.SuccessColor;
        }

        static Font ValF => Theme.GetCachedFont(15f, FontStyle.Bold);
        static Font LabF => Theme.GetCachedFont(8.5f, FontStyle.Regular);
        static Font InsF => Theme.GetCachedFont(9.5f, FontStyle.Regular);
        static Font MoreF => Theme.GetCachedFont(9f, FontStyle.Bold);
        static Font TxtF => Theme.GetCachedFont(9f, FontStyle.Regular);

        /// <summary>
        /// Runs the full layout without drawing and rounds the float height up, so callers can size
        /// the control before it paints.
        /// </summary>
        public int GetPreferredHeight(int width) { return (int)Math.Ceiling(LayoutCards(width, null)); }

        /// <summary>
        /// Stacks the cards, note and link top to bottom with a running y and returns the total
        /// height. Card and link hit areas are assigned even when g is null.
        /// </summary>
        float LayoutCards(int width, Graphics g)
        {
            float y = 0; float gap = Theme.ScaleToPixels(10);
            if (Cards.Count > 0)
            {
                // Fits as many columns of at least 130 scaled pixels as the width allows, but
                // never more than there are cards and never fewer than one. For example, at a
                // scale where ScaleToPixels(n) is n, width 600 gives (600+10)/(130+10) = 4
                // columns, each (600-30)/4 = 142.5 wide.
                int cols = Math.Max(1, Math.Min(Cards.Count, (int)((width + gap) / (Theme.ScaleToPixels(130) + gap))));
                float cw = (width - (cols - 1) * gap) / cols, h = Theme.ScaleToPixels(60);
                for (int i = 0; i < Cards.Count; i++)
                {
                    CardItem k = Cards[i]; int rw = i / cols, cl = i % cols;
                    k.Area = new RectangleF(cl * (cw + gap), rw * (h + gap), cw, h);
                    if (g != null) DrawCard(g, k);
                }
                // Rounds the row count up and removes the trailing gap. For example, 6 cards in 4
                // columns make 2 rows, so y is 2*(60+10)-10 = 130.
                y = ((Cards.Count + cols - 1) / cols) * (h + gap) - gap;
            }
            if (Note.Length > 0)
            {
                // The note text is measured inside 12-pixel side insets, and its box adds 8 pixels
                // above and below the text.
                y += Theme.ScaleToPixels(10); float cx = Theme.ScaleToPixels(12); var s = Theme.MeasureText(Note, InsF, width - 2 * cx); var r = new RectangleF(0, y, width, s.Height + 2 * Theme.ScaleToPixels(8));
                if (g != null)
                {
                    using (var gp = Theme.CreateRoundedPath(r, Theme.ScaleToPixels(10))) using (var f = new SolidBrush(Theme.LightenColor(Theme.SelectedColor, .16f))) g.FillPath(f, gp);
                    using (var f = new SolidBrush(Theme.SelectedColor)) g.FillRectangle(f, r.X, r.Y + Theme.ScaleToPixels(6), Theme.ScaleToPixels(3), r.Height - Theme.ScaleToPixels(12));
                    using (var f = new SolidBrush(Theme.ColorFromRgb(0x4A3300))) g.DrawString(Note, InsF, f, new RectangleF(cx, y + Theme.ScaleToPixels(8), width - 2 * cx, s.Height + 2));
                }
                y += r.Height;
            }
            if (MoreText.Length > 0)
            {
                y += Theme.ScaleToPixels(8); string txt = (IsExpanded ? "▾ " : "▸ ") + MoreText; var s = Theme.MeasureText(txt, MoreF, width);
                // Only the arrow and text width (plus 4) is clickable, capped at the control
                // width, not the whole row.
                moreArea = new RectangleF(0, y, Math.Min(width, s.Width + Theme.ScaleToPixels(4)), s.Height);
                if (g != null)
                {
                    using (var f = new SolidBrush(hoverKey == "more" ? Theme.ColorFromRgb(0x174F9C) : Theme.DangerColor)) g.DrawString(txt, MoreF, f, moreArea);
                }
                y += s.Height;
                if (IsExpanded && ExpandedText.Length > 0)
                {
                    y += Theme.ScaleToPixels(4); var s2 = Theme.MeasureText(ExpandedText, TxtF, width - Theme.ScaleToPixels(14));
                    if (g != null)
                    {
                        using (var f = new SolidBrush(Theme.ColorFromRgb(0x445566))) g.DrawString(ExpandedText, TxtF, f, new RectangleF(Theme.ScaleToPixels(14), y, width - Theme.ScaleToPixels(14), s2.Height + 2));
                    }
                    y += s2.Height;
                }
            }
            else moreArea = RectangleF.Empty;
            // Adds a 2-pixel bottom margin to the stacked height.
            return y + Theme.ScaleToPixels(2);
        }

        /// <summary>
        /// hoverKey holds a card Key, "more" for the link, or null. It is compared during drawing
        /// to pick hover colors.
        /// </summary>
        RectangleF moreArea; string hoverKey;

        void DrawCard(Graphics g, CardItem card)
        {
            var r = card.Area; float rad = Theme.ScaleToPixels(10);
            // The hover tint applies only when the card is not selected, because the selected fill
            // is chosen first.
            bool sel = SelectedKey.Length > 0 && card.Key == SelectedKey, hov = hoverKey == card.Key;
            // Draws a faint copy of the card shape shifted down by one UI-scale unit to act as a
            // drop shadow under the card.
            using (var gp = Theme.CreateRoundedPath(new RectangleF(r.X, r.Y + Theme.UiScale, r.Width, r.Height), rad))
            using (var f = new SolidBrush(Color.FromArgb(14, 20, 40, 70))) g.FillPath(f, gp);
            using (var gp = Theme.CreateRoundedPath(r, rad))
            {
                using (var f = new SolidBrush(sel ? Theme.LightenColor(card.Accent, .10f) : hov ? Theme.ColorFromRgb(0xF7FAFF) : Color.White)) g.FillPath(f, gp);
                using (var p = new Pen(sel ? card.Accent : Theme.ColorFromRgb(0xE3E9F1), sel ? 1.5f * Theme.UiScale : 1f)) g.DrawPath(p, gp);
            }
            using (var f = new SolidBrush(card.Accent)) g.FillRectangle(f, r.X + Theme.ScaleToPixels(1), r.Y + Theme.ScaleToPixels(10), Theme.ScaleToPixels(3), r.Height - Theme.ScaleToPixels(20));
            // A title of exactly "0" is drawn in a muted color instead of the card's accent.
            using (var f = new SolidBrush(card.Title == "0" ? Theme.ColorFromRgb(0x9AA6B4) : card.Accent))
            using (var fmt = Theme.CreateStringFormat(StringAlignment.Near))
                g.DrawString(card.Title, ValF, f, new RectangleF(r.X + Theme.ScaleToPixels(14), r.Y + Theme.ScaleToPixels(5), r.Width - Theme.ScaleToPixels(18), Theme.ScaleToPixels(30)), fmt);
            using (var f = new SolidBrush(Theme.ColorFromRgb(0x5B6B7C)))
            using (var fmt = Theme.CreateStringFormat(StringAlignment.Near))
                g.DrawString(card.Label, LabF, f, new RectangleF(r.X + Theme.ScaleToPixels(14), r.Y + Theme.ScaleToPixels(34), r.Width - Theme.ScaleToPixels(18), Theme.ScaleToPixels(20)), fmt);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.ApplySmoothing(g); g.Clear(BackColor);
            // Layout and drawing are skipped for very narrow controls, leaving only the cleared
            // background.
            if (Width > 10) LayoutCards(Width, g);
        }

        string HitTest(Point point)
        {
            // Cards are checked before the link, and the first card whose area contains the point
            // wins.
            foreach (var k in Cards) if (k.Area.Contains(point)) return k.Key;
            return moreArea.Contains(point) ? "more" : null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string h = HitTest(e.Location);
            Cursor = h != null ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered target changes, not on every mouse move.
            if (h != hoverKey) { hoverKey = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverKey != null) { hoverKey = null; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            string h = HitTest(e.Location); if (h == null) return;
            // The repaint and Toggled both happen after the flip, so a handler sees the new
            // IsExpanded value.
            if (h == "more") { IsExpanded = !IsExpanded; Invalidate(); if (Toggled != null) Toggled(); }
            else if (CardClicked != null) CardClicked(h);
        }
    }
}
