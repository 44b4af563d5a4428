/*
 * Two owner-drawn WinForms controls that paint themselves with Theme helpers for cached fonts,
 * text measurement, rounded paths and DPI scaling. PillButton picks its fill, border and text
 * colors on every paint from its Highlighted, Emphasized, hover and enabled state, and offers
 * width hints sized to its text. InfoCard lays out a back link, a title, a chip and a body in one
 * routine that either measures or paints, so the height a host gets from MeasureHeight matches
 * what OnPaint draws at that width. Both controls react to state changes by invalidating, and
 * InfoCard also records the back-link rectangle during layout for its mouse handlers to hit test.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App.Controls
{
    /// Rounded, pill-shaped button.
    internal sealed class PillButton : Control
    {
        /// <summary>
        /// These are plain fields, so assigning them later does not call Invalidate; the host must
        /// invalidate the control to see the change. Emphasized also switches the font to bold.
        /// </summary>
        public bool Emphasized;   // white text on accent ground, hover gets lighter
        /// <summary>
        /// Checked before Emphasized in OnPaint, and a disabled Highlighted button keeps its full
        /// colors.
        /// </summary>
        public bool Highlighted;  // red ground and white text
        public bool Selected;
        /// <summary>
        /// Set by the mouse enter and leave handlers, and only honored in OnPaint while the control
        /// is Enabled.
        /// </summary>
        private bool hovered;

        public PillButton(string text, bool badge)
        {
            // UserPaint with AllPaintingInWmPaint and double buffering leaves all drawing to
            // OnPaint without a separate erase pass. ResizeRedraw repaints on resize, which
            // matters because the corner radius follows the height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.SuccessColor;
            Cursor = Cursors.Hand;
            TabStop = false;
            // Emphasized must be set before Size below, because PreferredW measures the text in
            // the font that Emphasized selects.
            Emphasized = badge;
            Text = text;
            // The width fits the current Text and font plus padding; it is not recomputed when
            // Text changes later.
            Size = new Size(PreferredW, Theme.ScaleToPixels(32f));
        }

        /// <summary>
        /// Measurement and drawing share this font, so the width hints match the painted text.
        /// </summary>
        private Font Fnt { get { return Theme.GetCachedFont(9.0f, Emphasized ? FontStyle.Bold : FontStyle.Regular); } }

        /// Full size (Back, Rescan).
        public int PreferredW { get { return (int)Math.Ceiling(Theme.MeasureText(Text, Fnt, 2000).Width) + Theme.ScaleToPixels(30f); } }
        /// More compact button in the header - it shares the row with the title.
        public int CompactW { get { return (int)Math.Ceiling(Theme.MeasureText(Text, Fnt, 2000).Width) + Theme.ScaleToPixels(18f); } }

        /// <summary>
        /// A text change only repaints; the host has to re-read PreferredW or CompactW to resize.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // The hand cursor only shows while the button can be clicked.
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.ApplySmoothing(g);
            // Clearing with BackColor paints the corners outside the rounded path.
            g.Clear(BackColor);
            // Slightly inset so the antialiased edge is not clipped.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Below 4 pixels in either direction nothing is drawn beyond the cleared background.
            if (r.Width < 4 || r.Height < 4) return;
            bool h = hovered && Enabled;
            Color fill, border, ink;
            // The order is Highlighted, then Emphasized, then plain. The filled styles use their
            // fill as the border so no separate outline shows, and the plain style is white with a
            // distinct border and DangerColor text.
            if (Highlighted) { fill = Theme.ColorFromRgb(1785198); border = fill; ink = Color.White; }                                // red ground white text
            else if (Emphasized) { fill = h ? Theme.ColorFromRgb(1527708) : Theme.DangerColor; border = fill; ink = Color.White; }
            else { fill = h ? Theme.ColorFromRgb(15660284) : Color.White; border = Theme.ColorFromRgb(13226976); ink = Theme.DangerColor; }
            // Disabled: emphasized buttons get a faded ground, plain ones gray text.
            if (!Enabled)
            {
                // When disabled, an Emphasized button gets DangerColor lightened by 0.35 as its
                // ground, a plain one gets gray text, and a Highlighted one is left unchanged.
                if (Emphasized && !Highlighted) { fill = Theme.LightenColor(Theme.DangerColor, 0.35f); border = fill; }
                else if (!Highlighted) ink = Theme.ColorFromRgb(11056323);
            }
            // A radius of half the height makes both ends full semicircles, so a 32-pixel-high
            // button gets a 16-pixel radius.
            using (var path = Theme.CreateRoundedPath(r, r.Height / 2f))
            {
                using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
                using (var pen = new Pen(border, 1f)) g.DrawPath(pen, path);
            }
            // The text is centered in the same inset rectangle as the pill.
            using (var brush = new SolidBrush(ink))
            using (var sf = Theme.CreateStringFormat(StringAlignment.Center))
                g.DrawString(Text, Fnt, brush, r, sf);
        }

        /// <summary>
        /// Hover only changes colors, so a repaint is enough.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }
    }

    /// Card with an optional back link, a large title, a chip beside or below it and a wrapped
    /// body text. Drawn rather than built from Labels so that the content height can be measured
    /// at the same wrapping width it is painted with.
    internal sealed class InfoCard : Control
    {
        /// <summary>
        /// An empty string omits that part. Layout tests Length, so these must not be null.
        /// </summary>
        public string BackText = "", Title = "", ChipText = "", BodyText = "";
        /// <summary>
        /// Used for the chip text, while the chip ground is this color lightened by 0.14.
        /// </summary>
        public Color ChipColor = Theme.DangerColor;

        /// Raised when the back link is clicked.
        public event Action BackClicked;
        /// <summary>
        /// Rebuilt on every measure or paint pass, and Empty when there is no back text. The mouse
        /// handlers hit test against whatever the last pass stored.
        /// </summary>
        private RectangleF backRect;
        private bool backHovered;

        public InfoCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.SuccessColor;
        }

        /// <summary>
        /// The fonts come from Theme's cache on each access, so the card never disposes them.
        /// </summary>
        private static Font TitleF { get { return Theme.GetCachedFont(17.0f, FontStyle.Bold); } }
        private static Font BodyF { get { return Theme.GetCachedFont(9.75f, FontStyle.Regular); } }
        private static Font ChipF { get { return Theme.GetCachedFont(8.5f, FontStyle.Bold); } }
        private static Font BackF { get { return Theme.GetCachedFont(9.0f, FontStyle.Regular); } }

        /// The content's height with the given width, for laying out the host control.
        public int MeasureHeight(int width) { return (int)Math.Ceiling(MeasureOrPaint(width, null)); }

        /// Draws when g is given, otherwise just measures - the click area of the back link is
        /// recorded at the same place the text is actually drawn.
        private float MeasureOrPaint(int width, Graphics g)
        {
            // Running top edge for the next section; the final value is the content height.
            float y = 0;
            if (BackText.Length > 0)
            {
                var es = Theme.MeasureText(BackText, BackF, width);
                // The click area is the measured text width plus 4 scaled pixels, capped at the
                // card width.
                backRect = new RectangleF(0, 0, Math.Min(width, es.Width + Theme.ScaleToPixels(4f)), es.Height);
                if (g != null)
                    using (var brush = new SolidBrush(backHovered ? Theme.ColorFromRgb(1527708) : Theme.DangerColor))
                        g.DrawString(BackText, BackF, brush, backRect);
                // A 4-pixel scaled gap separates the back link from the title.
                y += es.Height + Theme.ScaleToPixels(4f);
            }
            else backRect = RectangleF.Empty;
            var textSize = Theme.MeasureText(Title, TitleF, width);
            // Capped because a wrapped title can be measured wider than the card, and the chip
            // placement below relies on this width.
            float textWidth = Math.Min(width, textSize.Width);
            float chipHeight = Theme.ScaleToPixels(24.0f);
            float chipWidth = 0;
            // The chip text is measured unwrapped and padded by 20 scaled pixels, then capped at
            // the card width.
            if (ChipText.Length > 0) chipWidth = Math.Min(width, Theme.MeasureText(ChipText, ChipF, 2000).Width + Theme.ScaleToPixels(20.0f));
            // The chip sits beside the title only if title width, gap and chip width fit. At width
            // 400 with a 250 title, a 14 gap and a 100 chip, 364 fits; at width 350 the chip moves
            // below.
            bool beside = ChipText.Length > 0 && (textWidth + Theme.ScaleToPixels(14.0f) + chipWidth <= width);
            if (g != null)
                using (var brush = new SolidBrush(Theme.ColorFromRgb(1319475)))
                using (var sf = Theme.CreateStringFormat(StringAlignment.Near))
                    g.DrawString(Title, TitleF, brush, new RectangleF(0, y, width, textSize.Height + 2), sf);
            RectangleF chip = RectangleF.Empty;
            if (ChipText.Length > 0)
            {
                // Beside the title, the chip is centered vertically on the title's line box. Below
                // it, the chip starts 4 scaled pixels under the title.
                if (beside)
                    chip = new RectangleF(textWidth + Theme.ScaleToPixels(14.0f),
                                          y + (textSize.Height - chipHeight) / 2f,
                                          chipWidth, chipHeight);
                else
                    chip = new RectangleF(0, y + textSize.Height + Theme.ScaleToPixels(4.0f),
                                          chipWidth, chipHeight);
            }
            // Beside the title, only the title height counts. Below it, the gap and chip height
            // are added. Without a chip, only the title height counts.
            y += beside ? textSize.Height : (ChipText.Length > 0 ? textSize.Height + Theme.ScaleToPixels(4.0f) + chipHeight : textSize.Height);
            if (g != null && ChipText.Length > 0)
            {
                // A radius of half the chip height gives the chip pill-shaped ends.
                using (var path = Theme.CreateRoundedPath(chip, chipHeight / 2f))
                    using (var brush = new SolidBrush(Theme.LightenColor(ChipColor, 0.14f)))
                        g.FillPath(brush, path);
                using (var brush = new SolidBrush(ChipColor))
                using (var sf = Theme.CreateStringFormat(StringAlignment.Center))
                    g.DrawString(ChipText, ChipF, brush, chip, sf);
            }
            if (BodyText.Length > 0)
            {
                // An 8-pixel scaled gap precedes the body.
                y += Theme.ScaleToPixels(8f);
                // The body wraps at the same width it is drawn with, so the measured height
                // matches the paint.
                float h = Theme.MeasureText(BodyText, BodyF, width).Height;
                if (g != null)
                    using (var brush = new SolidBrush(Theme.ColorFromRgb(4478310)))
                        g.DrawString(BodyText, BodyF, brush, new RectangleF(0, y, width, h + 2));
                y += h;
            }
            // Adds a 2-pixel scaled bottom margin; MeasureHeight rounds the result up.
            return y + Theme.ScaleToPixels(2f);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.ApplySmoothing(g);
            g.Clear(BackColor);
            // At 10 pixels wide or less no layout runs, so backRect keeps its previous value.
            if (Width > 10) MeasureOrPaint(Width, g);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Hit tests against the rectangle from the last layout pass.
            bool over = BackText.Length > 0 && backRect.Contains(e.Location);
            Cursor = over ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hover state actually flips.
            if (over != backHovered) { backHovered = over; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (backHovered) { backHovered = false; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only a left click inside the back link raises the event, and only if a handler is
            // attached.
            if (e.Button == MouseButtons.Left && BackText.Length > 0 && backRect.Contains(e.Location) && BackClicked != null)
                BackClicked();
        }
    }
}
