/*
 * Builds a scrolling, focusable panel holding a status callout, an optional banner with a
 * description and a button, a grid of twelve metric cards and a right-aligned link. Relayout
 * positions all of them. It runs on every resize and whenever SetDetails changes the banner,
 * computing bounds from the client width and the current scroll offset. It also hides highlighted
 * cards and sizes the scroll range to fit the content. Cards are created once, in a fixed order
 * that decides their grid slot, and callers reach each one through Tiles by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App.Controls
{
    internal sealed class CategoryPanel : Panel
    {
        public readonly StatusCallout ConnectionList = new StatusCallout();
        /// <summary>
        /// Cards keyed by the names added in the constructor; a card whose IsHighlighted is true is
        /// hidden and left out of the grid.
        /// </summary>
        public readonly Dictionary<string, MetricCard> Tiles = new Dictionary<string, MetricCard>();
        public readonly LinkLabel NotificationsLink = new LinkLabel { Text = "Notification settings", AutoSize = true, TabStop = false };
        public readonly Panel DetailPanel = new Panel { Visible = false };
        public readonly Label DescriptionLabel = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        public readonly Button BuyButton = new Button { Text = "Buy", AutoSize = false, TabStop = false };
        /// <summary>
        /// The same names as Tiles, in insertion order; Relayout walks this list rather than the
        /// dictionary so grid positions follow the constructor's order.
        /// </summary>
        private readonly List<string> tileOrder = new List<string>();
        /// <summary>
        /// Set while Relayout assigns bounds, so a resize raised by that work returns early instead
        /// of recursing into another layout.
        /// </summary>
        private bool isLayingOut;

        public CategoryPanel()
        {
            Dock = DockStyle.Fill;
            AutoScroll = true;
            BackColor = Theme.SuccessColor;
            Visible = false;
            DoubleBuffered = true;
            // Making the panel selectable with a tab stop lets it hold keyboard focus, which
            // OnMouseDown requests on a click.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            Controls.Add(ConnectionList);
            DetailPanel.BackColor = Theme.ColorFromRgb(0xFFF6E0);
            DetailPanel.BorderStyle = BorderStyle.None;
            DetailPanel.Paint += OnDetailPanelPaint;
            DescriptionLabel.Font = Theme.GetCachedFont(9.5f, FontStyle.Regular);
            DescriptionLabel.ForeColor = Theme.ColorFromRgb(0x5A4100);
            DescriptionLabel.BackColor = Color.Transparent;
            BuyButton.Font = Theme.GetCachedFont(9f, FontStyle.Bold);
            BuyButton.FlatStyle = FlatStyle.Flat;
            BuyButton.BackColor = Theme.DangerColor;
            BuyButton.ForeColor = Color.White;
            BuyButton.FlatAppearance.BorderSize = 0;
            BuyButton.Cursor = Cursors.Hand;
            DetailPanel.Controls.Add(DescriptionLabel);
            DetailPanel.Controls.Add(BuyButton);
            Controls.Add(DetailPanel);
            // Each name gets one card, added to Tiles, tileOrder and Controls in the same step; a
            // repeated name would replace its Tiles entry but appear twice in tileOrder.
            foreach (string name in new[] { "lockdown", "quarantine", "attacks", "bans", "logins", "traffic", "programs", "check", "firewall", "web", "incidents", "report" })
            {
                MetricCard tile = new MetricCard();
                Tiles[name] = tile;
                tileOrder.Add(name);
                Controls.Add(tile);
            }
            NotificationsLink.Font = Theme.GetCachedFont(8.25f, FontStyle.Regular);
            NotificationsLink.BackColor = Theme.SuccessColor;
            NotificationsLink.LinkColor = Theme.DangerColor;
            NotificationsLink.ActiveLinkColor = Theme.ColorFromRgb(0x174F9C);
            NotificationsLink.LinkBehavior = LinkBehavior.HoverUnderline;
            Controls.Add(NotificationsLink);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Relayout();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Clicks on the panel's own background move focus to it; clicks on child controls go
            // to those controls instead.
            Focus();
        }

        public void SetDetails(string description, string buttonText)
        {
            // A null or empty description hides the banner, and null button text falls back to the
            // default label. Relayout runs when visibility flips, and also while the banner stays
            // shown, because new button text changes the button width.
            bool show = !string.IsNullOrEmpty(description);
            DescriptionLabel.Text = description ?? "";
            BuyButton.Text = buttonText ?? "Buy";
            if (DetailPanel.Visible != show) { DetailPanel.Visible = show; Relayout(); }
            else if (show) Relayout();
        }

        public void Relayout()
        {
            // Reentrant calls made during a layout pass are ignored.
            if (isLayingOut) return;
            // Up to two passes: setting AutoScrollMinSize can add or remove a scrollbar and change
            // the client width, and then the layout is redone once with the new width.
            for (int pass = 0; pass < 2; pass++)
            {
                int startWidth = ClientSize.Width;
                isLayingOut = true;
                try
                {
                    int margin = Theme.ScaleToPixels(24f), gap = Theme.ScaleToPixels(14f);
                    int top = Theme.ScaleToPixels(20f);
                    // Content width never drops below 220 scaled pixels, however narrow the client
                    // area gets.
                    int width = Math.Max(
                        Theme.ScaleToPixels(220f), ClientSize.Width - 2 * margin);
                    // AutoScrollPosition is zero or negative when scrolled, so adding it turns
                    // content coordinates into client coordinates for each direct child.
                    Point scroll = AutoScrollPosition;
                    int calloutHeight = ConnectionList.MeasureHeight(width);
                    ConnectionList.Bounds = new Rectangle(
                        margin + scroll.X, top + scroll.Y, width, calloutHeight);
                    int y = top + calloutHeight + Theme.ScaleToPixels(18f);
                    if (DetailPanel.Visible)
                    {
                        int bannerHeight = Theme.ScaleToPixels(44f);
                        // The button is at least 96 scaled pixels wide, or its text width plus 28
                        // for padding; the label takes the width left of it, but no less than 40.
                        int buttonWidth = Math.Max(
                            Theme.ScaleToPixels(96f),
                            TextRenderer.MeasureText(
                                BuyButton.Text, BuyButton.Font).Width + Theme.ScaleToPixels(28f));
                        DetailPanel.Bounds = new Rectangle(
                            margin + scroll.X, y - Theme.ScaleToPixels(6f) + scroll.Y,
                            width, bannerHeight);
                        // Button and label bounds are relative to DetailPanel, so they take no
                        // scroll offset.
                        BuyButton.Bounds = new Rectangle(
                            width - buttonWidth - Theme.ScaleToPixels(10f), Theme.ScaleToPixels(8f), buttonWidth,
                            bannerHeight - Theme.ScaleToPixels(16f));
                        DescriptionLabel.Bounds = new Rectangle(
                            Theme.ScaleToPixels(14f), 0,
                            Math.Max(
                                Theme.ScaleToPixels(40f),
                                width - buttonWidth - Theme.ScaleToPixels(34f)), bannerHeight);
                        y += bannerHeight + Theme.ScaleToPixels(12f);
                    }
                    List<MetricCard> shown = tileOrder
                        .Select(GetTile)
                        .Where(IsShown).ToList();
                    int minTileWidth = Theme.ScaleToPixels(230f);
                    // Columns are as many minimum-width cards plus gaps as fit, clamped to 1 to 3.
                    // If scaling left the values unchanged, width 740 and gap 14 give
                    // (740+14)/(230+14) = 3 columns, each (740-28)/3 = 237 pixels wide.
                    int columns = Math.Max(
                        1, Math.Min(3, (width + gap) / (minTileWidth + gap)));
                    int tileWidth = (width - gap * (columns - 1)) / columns;
                    int tileHeight = Theme.ScaleToPixels(150f);
                    for (int i = 0; i < shown.Count; i++)
                        shown[i].Bounds = new Rectangle(
                            margin + (i % columns) * (tileWidth + gap) + scroll.X,
                            y + (i / columns) * (tileHeight + gap) + scroll.Y,
                            tileWidth, tileHeight);
                    // Highlighted cards are hidden and keep their old bounds, since only shown
                    // cards got new positions above.
                    foreach (string name in tileOrder)
                        Tiles[name].Visible = !Tiles[name].IsHighlighted;
                    // Rows round up: 5 shown cards in 3 columns make 2 rows; with no cards shown,
                    // bottom ends one gap above y plus the 4-pixel pad.
                    int rows = (shown.Count + columns - 1) / columns;
                    int bottom = y + rows * (tileHeight + gap) - gap + Theme.ScaleToPixels(4f);
                    Size linkSize = NotificationsLink.PreferredSize;
                    NotificationsLink.Location = new Point(
                        margin + width - linkSize.Width + scroll.X,
                        bottom + scroll.Y);
                    Size minSize = new Size(0, bottom + linkSize.Height + Theme.ScaleToPixels(14f));
                    // Assigned only when it differs, since each assignment recomputes the scroll
                    // range and can change the client width.
                    if (AutoScrollMinSize != minSize) AutoScrollMinSize = minSize;
                }
                finally { isLayingOut = false; }
                // An unchanged width means the scrollbar state held steady, so the second pass is
                // skipped.
                if (ClientSize.Width == startWidth) break;
            }
            // Children are repainted once, after the final pass.
            ConnectionList.Invalidate();
            foreach (MetricCard tile in Tiles.Values) tile.Invalidate();
        }

        private void OnDetailPanelPaint(object sender, PaintEventArgs e)
        {
            // The -1 keeps the right and bottom edges of the one-pixel border inside the panel.
            using (Pen pen = new Pen(Theme.ColorFromRgb(0xE8C77A)))
                e.Graphics.DrawRectangle(
                    pen, 0, 0, DetailPanel.Width - 1, DetailPanel.Height - 1);
        }

        /// <summary>
        /// GetTile and IsShown are the selector and filter that build the list of grid cards in
        /// Relayout.
        /// </summary>
        private MetricCard GetTile(string name) { return Tiles[name]; }
        private static bool IsShown(MetricCard tile) { return !tile.IsHighlighted; }
    }
}
