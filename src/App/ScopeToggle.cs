/*
 * Draws a two-segment pill selector and reports which segment is chosen; PeopleOnly is true only
 * while the second segment is selected. Each segment's width comes from measuring its label in the
 * chip font, plus padding. The same measurement sets the constructor's size, the painted split and
 * the click hit-test, so all three stay aligned if a label or the font changes. Clicking the other
 * segment stores it, repaints and raises Changed, while clicking the segment already selected does
 * nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Controls;
using Firewall;

namespace App
{
    // Two-part selector: All / People only.
    internal sealed class ScopeToggle : Control
    {
        public bool PeopleOnly { get { return selectedIndex == 1; } }
        public event EventHandler Changed { add { changed += value; } remove { changed -= value; } }

        /// <summary>
        /// Starts at 0, so the control opens on "All" and PeopleOnly is false until the first
        /// click.
        /// </summary>
        private int selectedIndex;
        private EventHandler changed;

        private static int Px(float value) => Theme.ScaleToPixels(value);

        private readonly string[] labels = new string[] { "All", "People only" };

        public ScopeToggle()
        {
            // ResizeRedraw is needed because the second segment's fill spans up to the current
            // width; double buffering keeps repaints from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            TabStop = false;
            // Width is the two measured segments side by side; height is 18 logical units scaled
            // to pixels.
            Size = new Size(SegmentWidth(0) + SegmentWidth(1), Px(18f));
        }

        private int SegmentWidth(int index) => TextRenderer.MeasureText(labels[index], DialogFrame.ChipFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Px(18f);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing with the parent's opaque background fills the corners outside the rounded
            // outline.
            g.Clear(DialogFrame.OpaqueBackground(Parent ?? this));
            Theme.ApplySmoothing(g);
            int split = SegmentWidth(0);
            // The half-pixel inset keeps the one-pixel pen inside the control, and a radius of
            // half the height makes both ends fully round.
            using (GraphicsPath path = Theme.CreateRoundedPath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), (Height - 1.5f) / 2))
            {
                using (SolidBrush brush = new SolidBrush(Color.White)) g.FillPath(brush, path);
                Region clip = g.Clip;
                // Clipping to the pill keeps the square fill of the selected segment inside the
                // rounded ends; the previous clip is restored before the outline is drawn.
                g.SetClip(path);
                using (SolidBrush brush = new SolidBrush(DialogFrame.DangerFill)) g.FillRectangle(brush, selectedIndex == 0 ? new Rectangle(0, 0, split, Height) : new Rectangle(split, 0, Width - split, Height));
                g.Clip = clip;
                using (Pen pen = new Pen(DialogFrame.OutlineColor)) { g.DrawPath(pen, path); g.DrawLine(pen, split, 1, split, Height - 2); }
            }
            for (int index = 0; index < 2; index++)
            {
                Rectangle bounds = index == 0 ? new Rectangle(0, 0, split, Height) : new Rectangle(split, 0, Width - split, Height);
                TextRenderer.DrawText(g, labels[index], index == selectedIndex ? DialogFrame.ChipFont : Theme.GetCachedFont(8.25f, FontStyle.Regular), bounds, index == selectedIndex ? DialogFrame.LinkColor : DialogFrame.MutedTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Uses the same split as painting, so a click at or right of the first label's
            // measured width selects the second segment.
            int index = e.X < SegmentWidth(0) ? 0 : 1;
            if (index == selectedIndex) return;
            selectedIndex = index;
            Invalidate();
            EventHandler handler = changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
