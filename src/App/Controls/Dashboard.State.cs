/*
 * Two owner-drawn WinForms controls for a dashboard: a status banner and a clickable metric card.
 * Each paints itself completely in OnPaint, using the shared Theme helpers for fonts, scaling,
 * rounded paths and colours. The banner recomputes its layout rectangles on every paint and stores
 * them in fields. Its mouse handlers then hit-test against those stored rectangles to pick hover
 * highlighting and which event to raise. The card tracks only a hover flag, raises one Clicked
 * event for any left click, and keeps a tooltip built from its footnote.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App.Controls
{
    // Interactive primitives used by the dashboard:
    //   StatusCallout — severity-tinted banner with a round action button and a pill button.
    //   MetricCard    — clickable card with a value, optional bar chart and a button.
    internal sealed class StatusCallout : Control
    {
        /// <summary>
        /// Each event is raised only for a left click whose hit-test result matches it, and only
        /// when a handler is attached.
        /// </summary>
        public event Action RoundClicked;
        public event Action PillClicked;
        public event Action LinkClicked;
        public event Action BodyClicked;

        /// <summary>
        /// Values 2 and 1 select their own gradient pairs; any other value uses the third pair. Any
        /// non-zero value also makes the body area clickable in HitTest. Value 2 additionally
        /// switches the round button's text colour.
        /// </summary>
        public int ButtonState;
        public string Title = "";
        public string Body = "";
        public string IconText = "";           // label under the logo
        public string ActionText = "Check now";  // text inside the round button
        public string PillText = "Under Attack";
        public string LinkText = "";           // optional supporting link
        public string Subtitle = "";

        /// <summary>
        /// These rectangles are written by Layout and read by both OnPaint and HitTest. Hit-testing
        /// therefore uses whatever geometry the most recent Layout call produced.
        /// </summary>
        private RectangleF logoRect, textRect, roundRect, pillRect, linkRect;
        private float titleHeight, bodyHeight;
        private bool compact;
        /// <summary>
        /// Holds "round", "link", "pill", "body" or null, as returned by HitTest. Paint compares it
        /// to decide which element gets hover styling.
        /// </summary>
        private string hotSpot;
        private Bitmap logo;
        /// <summary>
        /// The pixel size the cached logo was loaded at, so the logo is reloaded only when the
        /// drawn diameter changes.
        /// </summary>
        private int cachedLogoSize;

        public StatusCallout()
        {
            // UserPaint with double buffering means OnPaint draws every pixel itself without
            // flicker. ResizeRedraw repaints the whole control whenever its size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.SuccessColor;
        }

        /// <summary>
        /// The font sizes depend on the compact flag set by Layout, so these properties must be
        /// read after Layout has run for the current width.
        /// </summary>
        private Font TitleFont { get { return Theme.GetCachedFont(compact ? 15f : 19f, FontStyle.Bold); } }
        private Font BodyFont { get { return Theme.GetCachedFont(compact ? 9.5f : 10.5f, FontStyle.Regular); } }
        private Font LinkFont { get { return Theme.GetCachedFont(compact ? 9.5f : 10f, FontStyle.Bold); } }

        /// <summary>
        /// Passing height 0 makes Layout use its own required height. As a side effect the stored
        /// rectangles are overwritten for this width until the next paint.
        /// </summary>
        public int MeasureHeight(int width) { return Layout(width, 0); }
        /// <summary>
        /// Places the logo on the left and the action column on the right, with the text filling
        /// the space between. Everything is centred vertically within height. It returns the
        /// minimum height the content needs, including 22 scaled units of padding above and below.
        /// </summary>
        private int Layout(int width, int height)
        {
            // Compact mode switches every dimension and font below to smaller values.
            compact = width < Theme.ScaleToPixels(620f);
            float logoDiameter = Theme.ScaleToPixels((float)(compact ? 64 : 104));
            float roundDiameter = Theme.ScaleToPixels((float)(compact ? 84 : 112));
            float margin = Theme.ScaleToPixels((float)(compact ? 16 : 26));
            float gap = Theme.ScaleToPixels((float)(compact ? 14 : 22));
            SizeF pillTextSize = Theme.MeasureText(PillText, Theme.GetCachedFont(9f, FontStyle.Bold), 1000f);
            // The pill is sized to its text plus 28 units of padding, but is never narrower than
            // 96 units.
            float pillWidth = Math.Max(pillTextSize.Width + Theme.ScaleToPixels(28f), Theme.ScaleToPixels(96f));
            float pillHeight = Theme.ScaleToPixels(28f);
            // The action column is as wide as the wider of the round button and the pill; both are
            // centred in it.
            float actionWidth = Math.Max(roundDiameter, pillWidth);
            float textLeft = margin + logoDiameter + gap;
            // Worked example at unit scale, width 800, not compact, pill at its 96 minimum. The
            // action column is 112 wide and the text starts at 26 + 104 + 22 = 152. The text width
            // is 800 - 152 - 22 - 112 - 26 = 488. The 120 floor keeps the text measurable on very
            // narrow controls, even if it then overlaps the action column.
            float textWidth = Math.Max(Theme.ScaleToPixels(120f), width - textLeft - gap - actionWidth - margin);
            float titleH = Theme.MeasureText(Title, TitleFont, textWidth).Height;
            float bodyH = Theme.MeasureText(Body, BodyFont, textWidth).Height;
            SizeF linkSize = LinkText.Length > 0 ? Theme.MeasureText(LinkText, LinkFont, textWidth) : SizeF.Empty;
            float textHeight = titleH + Theme.ScaleToPixels(6f) + bodyH + (LinkText.Length > 0 ? Theme.ScaleToPixels(8f) + linkSize.Height : 0f);
            // The round button, a 10-unit gap and the pill are stacked vertically. In the example
            // this is 112 + 10 + 28 = 150.
            float actionHeight = roundDiameter + Theme.ScaleToPixels(10f) + pillHeight;
            // The extra 18 units below the logo leave room for the IconText caption drawn under
            // it.
            float logoBlock = logoDiameter + Theme.ScaleToPixels(18f);
            // The tallest of the text, action and logo blocks plus 44 units of padding. In the
            // example the action block dominates unless the text exceeds 150, giving at least 194.
            int needed = (int)Math.Ceiling(Math.Max(Math.Max(textHeight, actionHeight), logoBlock) + 2 * Theme.ScaleToPixels(22f));
            if (height <= 0) height = needed;
            logoRect = new RectangleF(margin, (height - logoBlock) / 2f, logoDiameter, logoDiameter);
            textRect = new RectangleF(textLeft, (height - textHeight) / 2f, textWidth, textHeight);
            titleHeight = titleH;
            bodyHeight = bodyH;
            // The link sits below the body with an 8-unit gap. Its width is the measured text plus
            // 4, capped at the text column width, so only the text itself is clickable.
            linkRect = LinkText.Length > 0 ? new RectangleF(textLeft, textRect.Y + titleH + Theme.ScaleToPixels(6f) + bodyH + Theme.ScaleToPixels(8f),
                Math.Min(textWidth, linkSize.Width + Theme.ScaleToPixels(4f)), linkSize.Height) : RectangleF.Empty;
            float actionLeft = width - margin - actionWidth;
            float actionTop = (height - actionHeight) / 2f;
            roundRect = new RectangleF(actionLeft + (actionWidth - roundDiameter) / 2f, actionTop, roundDiameter, roundDiameter);
            pillRect = new RectangleF(actionLeft + (actionWidth - pillWidth) / 2f, actionTop + roundDiameter + Theme.ScaleToPixels(10f), pillWidth, pillHeight);
            return needed;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.ApplySmoothing(g);
            g.Clear(BackColor);
            // Below 20 pixels in either direction nothing is drawn except the cleared background.
            if (Width < 20 || Height < 20) return;
            // Layout runs on every paint so the stored rectangles match the current size before
            // drawing and before later hit tests.
            Layout(Width, Height);
            // One pixel is subtracted from each dimension so the rounded outline stays inside the
            // client area.
            RectangleF bounds = new RectangleF(0, 0, Width - 1, Height - 1);
            Color from = ButtonState == 2 ? Theme.ColorFromRgb(0x7A0000) : ButtonState == 1 ? Theme.ColorFromRgb(0x9A5A00) : Theme.ColorFromRgb(0x0F6B45);
            Color to = ButtonState == 2 ? Theme.ColorFromRgb(0xC41616) : ButtonState == 1 ? Theme.ColorFromRgb(0xD08A1A) : Theme.ColorFromRgb(0x1D9A62);
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.CreateRoundedPath(bounds, Theme.ScaleToPixels(16f)))
            using (System.Drawing.Drawing2D.LinearGradientBrush gradient = new System.Drawing.Drawing2D.LinearGradientBrush(bounds, from, to, 30f, true))
                g.FillPath(gradient, path);
            int size = (int)logoRect.Width;
            // The previous bitmap is disposed before a reload at a new size. LoadLogo may return
            // null, which the drawing below handles with a plain filled circle.
            if (logo == null || cachedLogoSize != size) { if (logo != null) logo.Dispose(); logo = global::Firewall.IconHelper.LoadLogo(size); cachedLogoSize = size; }
            // A translucent ellipse offset slightly right and down acts as a drop shadow behind
            // the logo.
            using (System.Drawing.SolidBrush shadow = new System.Drawing.SolidBrush(Color.FromArgb(60, 0, 0, 0)))
                g.FillEllipse(shadow, logoRect.X + Theme.ScaleToPixels(2f), logoRect.Y + Theme.ScaleToPixels(5f), logoRect.Width, logoRect.Height);
            if (logo != null) g.DrawImage(logo, logoRect.X, logoRect.Y, logoRect.Width, logoRect.Height);
            else using (System.Drawing.SolidBrush fallback = new System.Drawing.SolidBrush(Theme.LinkColor))
                g.FillEllipse(fallback, logoRect);
            // The caption box is 12 units wider than the logo on each side and sits 3 units below
            // it.
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.FromArgb(225, 255, 255, 255)))
            using (System.Drawing.StringFormat format = Theme.CreateStringFormat(StringAlignment.Center))
                g.DrawString(IconText, Theme.GetCachedFont(7f, FontStyle.Bold), brush, new RectangleF(logoRect.X - Theme.ScaleToPixels(12f), logoRect.Bottom + Theme.ScaleToPixels(3f), logoRect.Width + Theme.ScaleToPixels(24f), Theme.ScaleToPixels(15f)), format);
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.White))
                g.DrawString(Title, TitleFont, brush, new RectangleF(textRect.X, textRect.Y, textRect.Width, titleHeight + 2));
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.FromArgb(235, 255, 255, 255)))
                g.DrawString(Body, BodyFont, brush, new RectangleF(textRect.X, textRect.Y + titleHeight + Theme.ScaleToPixels(6f), textRect.Width, bodyHeight + 2));
            // While the link is hovered it is drawn fully opaque; otherwise it is slightly
            // translucent. The underline reuses the same colour.
            if (LinkText.Length > 0) using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(hotSpot == "link" ? Color.White : Color.FromArgb(235, 255, 255, 255)))
            {
                g.DrawString(LinkText, LinkFont, brush, linkRect);
                // The underline is at least one pixel thick and grows with the UI scale.
                using (Pen pen = new System.Drawing.Pen(brush.Color, Math.Max(1f, Theme.UiScale)))
                    g.DrawLine(pen, linkRect.X + Theme.ScaleToPixels(1f), linkRect.Bottom - Theme.ScaleToPixels(2f), linkRect.Right - Theme.ScaleToPixels(5f), linkRect.Bottom - Theme.ScaleToPixels(2f));
            }
            using (System.Drawing.SolidBrush shadow = new System.Drawing.SolidBrush(Color.FromArgb(55, 0, 0, 0)))
                g.FillEllipse(shadow, roundRect.X + Theme.ScaleToPixels(1f), roundRect.Y + Theme.ScaleToPixels(5f), roundRect.Width, roundRect.Height);
            // Hovering the round button raises its alpha from 242 to fully opaque.
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.FromArgb(hotSpot == "round" ? 255 : 242, 255, 255, 255)))
                g.FillEllipse(brush, roundRect);
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(ButtonState == 2 ? Theme.ColorFromRgb(0xA00000) : Theme.ColorFromRgb(0x1B3D6E)))
            using (System.Drawing.StringFormat format = new System.Drawing.StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(ActionText, Theme.GetCachedFont(compact ? 10f : 11.5f, FontStyle.Bold), brush, RectangleF.Inflate(roundRect, -Theme.ScaleToPixels(8f), -Theme.ScaleToPixels(8f)), format);
            // A corner radius of half the height gives the pill fully rounded ends.
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.CreateRoundedPath(pillRect, pillRect.Height / 2f))
            {
                // A faint white fill appears only on hover; the outline is always drawn.
                if (hotSpot == "pill")
                    using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.FromArgb(45, 255, 255, 255)))
                        g.FillPath(brush, path);
                using (Pen pen = new System.Drawing.Pen(Color.FromArgb(204, 255, 255, 255), Math.Max(1.5f, 2f * Theme.UiScale)))
                    g.DrawPath(pen, path);
            }
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.White))
            using (System.Drawing.StringFormat format = Theme.CreateStringFormat(StringAlignment.Center))
                g.DrawString(PillText, Theme.GetCachedFont(9f, FontStyle.Bold), brush, pillRect, format);
        }

        /// <summary>
        /// Order sets priority: round button, then link, then pill, then body. The round button is
        /// a true circle test using squared distance, so clicks in the corners of its bounding box
        /// miss. When ButtonState is 0, points outside the three targets return null.
        /// </summary>
        private string HitTest(Point point)
        {
            float centerX = roundRect.X + roundRect.Width / 2f, centerY = roundRect.Y + roundRect.Height / 2f, radius = roundRect.Width / 2f;
            if ((point.X - centerX) * (point.X - centerX) + (point.Y - centerY) * (point.Y - centerY) <= radius * radius) return "round";
            if (LinkText.Length > 0 && linkRect.Contains((PointF)point)) return "link";
            if (pillRect.Contains((PointF)point)) return "pill";
            return ButtonState != 0 ? "body" : null;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string spot = HitTest(e.Location);
            // The hand cursor is shown over any clickable spot, including the whole body when
            // ButtonState is non-zero.
            Cursor = spot != null ? Cursors.Hand : Cursors.Default;
            // Repainting happens only when the hovered element changes, not on every mouse move.
            if (spot != hotSpot) { hotSpot = spot; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears hover styling when the pointer leaves the control.
            if (hotSpot != null) { hotSpot = null; Invalidate(); }
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Right and middle clicks are ignored. The target is recomputed from the click point
            // rather than taken from hotSpot.
            if (e.Button != MouseButtons.Left) return;
            string spot = HitTest(e.Location);
            if (spot == "round" && RoundClicked != null) RoundClicked();
            else if (spot == "pill" && PillClicked != null) PillClicked();
            else if (spot == "link" && LinkClicked != null) LinkClicked();
            else if (spot == "body" && BodyClicked != null) BodyClicked();
        }
        protected override void Dispose(bool disposing)
        {
            // The cached logo is released only on explicit disposal; finalizer calls leave it
            // alone.
            if (disposing && logo != null) { logo.Dispose(); logo = null; }
            base.Dispose(disposing);
        }
    }

    internal sealed class MetricCard : Control
    {
        /// <summary>
        /// One static tooltip is shared by every MetricCard instance. AutoPopDelay keeps the text
        /// visible for 15 seconds.
        /// </summary>
        private static readonly ToolTip toolTip = new System.Windows.Forms.ToolTip { AutoPopDelay = 15000 };

        /// <summary>
        /// Optional series for the mini bar chart. Null or empty skips the chart and lets the
        /// footnote use the space below the value.
        /// </summary>
        public long[] BarValues;
        public bool IsPro;     // PRO pill
        public bool IsHighlighted;
        public string Heading = "";
        public string Value = "";
        public string Footnote = "";
        public string ButtonText = "Review";
        /// <summary>
        /// The footnote last passed to the tooltip. It lets OnPaint call SetToolTip only when
        /// Footnote has changed.
        /// </summary>
        private string lastTooltipText = "";
        public Color accentColor = Theme.DangerColor;
        private bool hovered;

        public event Action Clicked;

        public MetricCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.SuccessColor;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// In PRO mode every colour passed through here is lightened by half, muting the card's
        /// content.
        /// </summary>
        private Color Dim(Color color) { return IsPro ? Theme.LightenColor(color, 0.50f) : color; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.ApplySmoothing(g);
            g.Clear(BackColor);
            float scale = Theme.UiScale;
            // The card is inset from the control bounds, leaving a margin at the bottom for the
            // layered shadow.
            RectangleF card = new RectangleF(Theme.ScaleToPixels(2f), Theme.ScaleToPixels(1f), Width - Theme.ScaleToPixels(5f), Height - Theme.ScaleToPixels(6f));
            if (card.Width < 20 || card.Height < 20) return;
            float radius = Theme.ScaleToPixels(14f);
            // Three shadow layers are drawn, offset 3, 2 and 1 scaled pixels downward, from
            // farthest to nearest. Hovering raises each layer's alpha from 10 to 18, darkening the
            // shadow.
            for (int i = 3; i >= 1; i--)
                using (System.Drawing.Drawing2D.GraphicsPath shadowPath = Theme.CreateRoundedPath(
                    new RectangleF(card.X, card.Y + i * scale, card.Width, card.Height), radius))
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.FromArgb(hovered ? 18 : 10, 20, 40, 70)))
                    g.FillPath(brush, shadowPath);
            using (System.Drawing.Drawing2D.GraphicsPath cardPath = Theme.CreateRoundedPath(card, radius))
            {
                g.FillPath(Brushes.White, cardPath);
                // The 5-unit accent stripe is clipped to the rounded card so its left corners
                // follow the card's radius. The clip is reset immediately so later drawing is not
                // restricted.
                g.SetClip(cardPath);
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Dim(accentColor)))
                    g.FillRectangle(brush, card.X, card.Y, Theme.ScaleToPixels(5f), card.Height);
                g.ResetClip();
            }
            float left = card.X + Theme.ScaleToPixels(18f);
            float width = card.Width - Theme.ScaleToPixels(34f);
            float y = card.Y + Theme.ScaleToPixels(13f);
            float headingWidth = width;
            // The PRO badge is right-aligned at the heading's height. It shrinks the heading width
            // so the heading text stops 6 units short of the badge.
            if (IsPro)
            {
                Font badgeFont = Theme.GetCachedFont(7.5f, FontStyle.Bold);
                SizeF badgeSize = g.MeasureString("PRO", badgeFont);
                RectangleF badge = new RectangleF(card.Right - Theme.ScaleToPixels(14f) - badgeSize.Width - Theme.ScaleToPixels(10f), y, badgeSize.Width + Theme.ScaleToPixels(10f), badgeSize.Height + Theme.ScaleToPixels(1f));
                using (System.Drawing.Drawing2D.GraphicsPath path = Theme.CreateRoundedPath(badge, badge.Height / 2f))
                using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(Theme.LinkColor))
                    g.FillPath(textBrush, path);
                using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(Theme.BadgeTextColor))
                using (System.Drawing.StringFormat format = Theme.CreateStringFormat(StringAlignment.Center))
                    g.DrawString("PRO", badgeFont, textBrush, badge, format);
                headingWidth = badge.X - left - Theme.ScaleToPixels(6f);
            }
            Font headingFont = Theme.GetCachedFont(8f, FontStyle.Bold);
            float headingHeight = headingFont.GetHeight(g);
            using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(Dim(Theme.ColorFromRgb(0x5B6B7C))))
            using (System.Drawing.StringFormat format = Theme.CreateStringFormat(StringAlignment.Near))
                g.DrawString((Heading ?? "").ToUpperInvariant(), headingFont, textBrush, new RectangleF(left, y, Math.Max(1, headingWidth), headingHeight + 2), format);
            y += headingHeight + Theme.ScaleToPixels(4f);
            Font valueFont = Theme.GetCachedFont(20f, FontStyle.Bold);
            float valueHeight = valueFont.GetHeight(g);
            using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(Dim(Theme.ColorFromRgb(0x142233))))
            using (System.Drawing.StringFormat format = Theme.CreateStringFormat(StringAlignment.Near))
                g.DrawString(Value ?? "", valueFont, textBrush, new RectangleF(left - Theme.ScaleToPixels(1f), y, width, valueHeight + 2), format);
            y += valueHeight + Theme.ScaleToPixels(2f);
            Font buttonFont = Theme.GetCachedFont(8.25f, FontStyle.Regular);
            SizeF buttonTextSize = g.MeasureString(ButtonText ?? "", buttonFont);
            float buttonHeight = buttonTextSize.Height + Theme.ScaleToPixels(5f);
            float buttonWidth = buttonTextSize.Width + Theme.ScaleToPixels(20f);
            // The button is anchored to the card's bottom-right corner. It is sized from its
            // measured text plus 20 units of width and 5 units of height.
            RectangleF button = new RectangleF(card.Right - Theme.ScaleToPixels(14f) - buttonWidth, card.Bottom - Theme.ScaleToPixels(11f) - buttonHeight, buttonWidth, buttonHeight);
            if (BarValues != null && BarValues.Length > 0)
            {
                // The maximum is floored at 1 so an all-zero series does not divide by zero.
                long max = Math.Max(1L, BarValues.Max());
                float barWidth = Theme.ScaleToPixels(9f), barGap = Theme.ScaleToPixels(3f), barHeight = Theme.ScaleToPixels(26f);
                float barTop = y + Theme.ScaleToPixels(4f);
                for (int i = 0; i < BarValues.Length; i++)
                {
                    // Each bar's height is proportional to the maximum, with a 2-unit minimum so
                    // small, zero or negative values remain visible. For values {2, 4, 8} and a
                    // 26-unit chart the bars are 6.5, 13 and 26 units tall.
                    float h = Math.Max(Theme.ScaleToPixels(2f), barHeight * BarValues[i] / max);
                    RectangleF bar = new RectangleF(left + i * (barWidth + barGap), barTop + barHeight - h, barWidth, h);
                    using (System.Drawing.Drawing2D.GraphicsPath path = Theme.CreateRoundedPath(bar, Theme.ScaleToPixels(2f)))
                    using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(Dim(i == BarValues.Length - 1 ? Theme.DangerColor : Theme.ColorFromRgb(0xC9D8EF))))
                        g.FillPath(textBrush, path);
                }
                // With a chart present, the footnote sits to the right of the bars in a one-row
                // box as tall as the chart.
                if (!string.IsNullOrEmpty(Footnote))
                    using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(Dim(Theme.ColorFromRgb(0x445566))))
                    using (System.Drawing.StringFormat format = Theme.CreateStringFormat(StringAlignment.Near))
                        g.DrawString(Footnote, Theme.GetCachedFont(8.25f, FontStyle.Regular), textBrush, new RectangleF(left + BarValues.Length * (barWidth + barGap) + Theme.ScaleToPixels(6f), barTop, Math.Max(1, width - BarValues.Length * (barWidth + barGap) - Theme.ScaleToPixels(6f)), barHeight), format);
            }
            else if (!string.IsNullOrEmpty(Footnote))
            {
                // Without a chart, the footnote fills the space between the value and the button.
                // It is omitted when that space is 4 pixels or less. Overflowing text ends with an
                // ellipsis at a word boundary.
                float available = button.Y - y - Theme.ScaleToPixels(4f);
                if (available > 4)
                    using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(Dim(Theme.ColorFromRgb(0x445566))))
                    using (System.Drawing.StringFormat format = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.LineLimit) { Trimming = System.Drawing.StringTrimming.EllipsisWord })
                        g.DrawString(Footnote, Theme.GetCachedFont(9f, FontStyle.Regular), textBrush, new RectangleF(left, y, width, available), format);
            }
            // The tooltip is rebuilt only when Footnote differs from the last value seen. Its text
            // combines heading, value and footnote; an empty footnote clears it. Exceptions from
            // SetToolTip are swallowed.
            if (lastTooltipText != (Footnote ?? ""))
            {
                lastTooltipText = Footnote ?? "";
                try { toolTip.SetToolTip(this, lastTooltipText.Length > 0 ? (Heading ?? "") + ": " + Value + " - " + lastTooltipText : null); } catch { }
            }
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.CreateRoundedPath(button, buttonHeight / 2f))
            {
                // The hover fill differs between PRO and normal cards; when not hovered the button
                // is plain white.
                using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(hovered ? (IsPro ? Theme.ColorFromRgb(0xFBF3DC) : Theme.ColorFromRgb(0xEEF4FC)) : Color.White))
                    g.FillPath(textBrush, path);
                using (Pen pen = new Pen(IsPro ? Theme.LinkColor : Theme.ColorFromRgb(0xC9D3E0), 1))
                    g.DrawPath(pen, path);
            }
            using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(IsPro ? Theme.ColorFromRgb(0x8A6418) : Theme.DangerColor))
            using (System.Drawing.StringFormat format = Theme.CreateStringFormat(StringAlignment.Center))
                g.DrawString(ButtonText ?? "", buttonFont, textBrush, button, format);
        }

        /// <summary>
        /// The hover flag drives the shadow strength and the button fill, so both enter and leave
        /// repaint.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Pressing on the card moves focus to its parent, when the parent accepts it.
            if (Parent != null && Parent.CanFocus) Parent.Focus();
        }
        /// <summary>
        /// Any left click anywhere on the card raises Clicked; the drawn button has no separate hit
        /// area.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e) { base.OnMouseClick(e); if (e.Button == MouseButtons.Left && Clicked != null) Clicked(); }
    }
}
