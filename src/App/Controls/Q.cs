using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Controls
{
    /// White, framed area of a page that holds the list (or a side panel). When A is not empty
    /// the area shows that notice instead of the list (ContentPanel.SetNotice hides the list).
    internal sealed class Q : Panel
    {
        /// <summary>
        /// The notice text; must stay non-null. Plain field: call Invalidate after changing it.
        /// </summary>
        public string A = "";

        public Q()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            // One pixel is kept free all round for the frame.
            Padding = new Padding(1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.ApplySmoothing(g);
            g.Clear(BackColor);
            using (var pen = new Pen(Theme.ColorFromRgb(0xDDE3EA), 1f))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            if (A.Length == 0) return;
            // The notice is centred in a band near the top, wrapped to the width.
            int m = Theme.ScaleToPixels(16f);
            var area = new Rectangle(m, m, Math.Max(1, Width - 2 * m), Math.Max(1, Height - 2 * m));
            TextRenderer.DrawText(g, A, Theme.GetCachedFont(10f, FontStyle.Regular), area, Theme.ColorFromRgb(0x5B6B7C),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
