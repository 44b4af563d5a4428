using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Controls
{
    /// The progress line under a page's filters: what is being done, and a thin bar below it.
    internal sealed class LoginGroup : Control
    {
        private string step = "";
        private float fraction;

        public LoginGroup()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.SuccessColor;
            TabStop = false;
        }

        /// <summary>Shows the step text and the share done (0..1); repaints only on a change.</summary>
        public void SetProgress(string text, float done)
        {
            text = text ?? "";
            done = Math.Max(0f, Math.Min(1f, done));
            if (text == step && done == fraction) return;
            step = text; fraction = done;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.ApplySmoothing(g);
            g.Clear(BackColor);
            if (Width < 10) return;
            int barH = Theme.ScaleToPixels(4f);
            var textRect = new RectangleF(0, 0, Width, Height - barH - Theme.ScaleToPixels(2f));
            using (var brush = new SolidBrush(Theme.ColorFromRgb(0x5B6B7C)))
            using (var sf = Theme.CreateStringFormat(StringAlignment.Near))
                g.DrawString(step, Theme.GetCachedFont(9f, FontStyle.Regular), brush, textRect, sf);
            var track = new RectangleF(0, Height - barH - 1, Width - 1, barH);
            using (var path = Theme.CreateRoundedPath(track, barH / 2f))
            using (var brush = new SolidBrush(Theme.ColorFromRgb(0xDDE3EA)))
                g.FillPath(brush, path);
            if (fraction <= 0f) return;
            var done = new RectangleF(track.X, track.Y, Math.Max(barH, track.Width * fraction), barH);
            using (var path = Theme.CreateRoundedPath(done, barH / 2f))
            using (var brush = new SolidBrush(Theme.DangerColor))
                g.FillPath(brush, path);
        }
    }
}
