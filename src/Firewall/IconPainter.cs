/*
 * Draws small line-art pictograms, picked by a string key, into a given rectangle with GDI+. Every
 * shape is laid out on a grid of 22 units across the bounds' width, so one set of coordinates
 * scales to any icon size. Strokes and fills share one colour. Any unlisted key, null included,
 * falls through to a circled info mark. The method keeps no state: it creates and disposes its own
 * pen and brush on each call and changes no setting on the Graphics object.
 */
namespace Firewall
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using App.Controls;

    /// <summary>Shared vector line-art icon pictograms.</summary>
    internal static class IconPainter
    {
        /// <summary>
        /// Nothing is clipped or checked: shapes are placed relative to bounds at whatever scale
        /// the width gives, and a zero width shrinks every offset to nothing while the pen keeps
        /// its 1.4 minimum.
        /// </summary>
        public static void DrawIcon(Graphics g, string name, RectangleF bounds, Color color)
        {
            float x = bounds.X, y = bounds.Y, w = bounds.Width, h = bounds.Height;
            float cx = x + w / 2f, cy = y + h / 2f;
            // One unit is a 22nd of the width, and height does not enter it; parts placed with h
            // or cy follow the height while offsets in u follow the width, so non-square bounds
            // stretch an icon unevenly. For a 44-pixel box u is 2.
            float u = w / 22f;
            // Stroke width scales with the unit but never drops below 1.4: at u = 2 it is 3.8, at
            // u = 1 it is 1.9, and at u = 0.5 the computed 0.95 is raised to 1.4.
            using (Pen pen = new Pen(color, Math.Max(1.4f, 1.9f * u)))
            {
                // Round caps and joins keep the thick strokes from ending or meeting in square
                // corners.
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                using (SolidBrush brush = new SolidBrush(color))
                {
                    // A switch on a string sends null to the default branch, as it does any name
                    // not listed.
                    switch (name)
                    {
                        case "shield": /* protection */
                            // Six-point outline pointed at top and bottom, with a vertical stroke
                            // and a dot below it inside.
                            g.DrawPolygon(pen, new PointF[] { new PointF(cx, y + 1.5f * u), new PointF(x + w - 3f * u, y + 5f * u), new PointF(x + w - 3.5f * u, cy + 2f * u), new PointF(cx, y + h - 1.5f * u), new PointF(x + 3.5f * u, cy + 2f * u), new PointF(x + 3f * u, y + 5f * u) });
                            g.DrawLine(pen, cx, y + 7f * u, cx, cy + 2f * u);
                            g.FillEllipse(brush, cx - 1.2f * u, cy + 4.5f * u, 2.4f * u, 2.4f * u);
                            break;
                        case "outbound":
                            g.DrawLine(pen, cx, y + h - 6f * u, cx, y + 2f * u);
                            // The arrowhead's tip meets the shaft's top at y + 2u; the base line
                            // sits under both.
                            g.DrawLines(pen, new PointF[] { new PointF(cx - 6f * u, y + 8f * u), new PointF(cx, y + 2f * u), new PointF(cx + 6f * u, y + 8f * u) });
                            g.DrawLine(pen, x + 3f * u, y + h - 2f * u, x + w - 3f * u, y + h - 2f * u);
                            break;
                        case "chat":
                            // The bubble runs from y + 3u down to y + h - 6u, which is where the
                            // tail below starts.
                            using (GraphicsPath p1 = Theme.CreateRoundedPath(new RectangleF(x + 2f * u, y + 3f * u, w - 4f * u, h - 9f * u), 4f * u)) g.DrawPath(pen, p1);
                            g.DrawLines(pen, new PointF[] { new PointF(x + 7f * u, y + h - 6f * u), new PointF(x + 6f * u, y + h - 1.5f * u), new PointF(x + 11f * u, y + h - 6f * u) });
                            // Dots are centred at cx - 4.5u, cx and cx + 4.5u; subtracting 1.2u
                            // gives the top-left corner of each 2.4u circle.
                            for (int dot = -1; dot <= 1; dot++) g.FillEllipse(brush, cx + dot * 4.5f * u - 1.2f * u, y + 7.8f * u, 2.4f * u, 2.4f * u);
                            break;
                        case "bell":
                            using (GraphicsPath p2 = new GraphicsPath())
                            {
                                p2.AddLine(x + 4f * u, y + h - 5f * u, x + 6f * u, y + h - 8f * u);
                                // The curve rises from the left shoulder over the dome to the
                                // right shoulder, between two short flared sides.
                                p2.AddBezier(x + 6f * u, y + h - 8f * u, x + 6f * u, y + 2f * u, x + w - 6f * u, y + 2f * u, x + w - 6f * u, y + h - 8f * u);
                                p2.AddLine(x + w - 6f * u, y + h - 8f * u, x + w - 4f * u, y + h - 5f * u);
                                // Closing the figure joins the right flare back to the left one,
                                // drawing the rim.
                                p2.CloseFigure();
                                g.DrawPath(pen, p2);
                            }
                            // Angles run clockwise from the right, so a 0 to 180 sweep is the
                            // lower half of the ellipse, the clapper under the rim.
                            g.DrawArc(pen, cx - 2.5f * u, y + h - 6f * u, 5f * u, 4.5f * u, 0, 180);
                            break;
                        case "phone":
                            using (GraphicsPath p3 = Theme.CreateRoundedPath(new RectangleF(cx - 6f * u, y + 1.5f * u, 12f * u, h - 3f * u), 2.5f * u)) g.DrawPath(pen, p3);
                            g.FillEllipse(brush, cx - 1.3f * u, y + h - 6f * u, 2.6f * u, 2.6f * u);
                            g.DrawLine(pen, cx - 2f * u, y + 4.5f * u, cx + 2f * u, y + 4.5f * u);
                            break;
                        case "bug":
                            g.DrawEllipse(pen, cx - 5f * u, y + 7f * u, 10f * u, 12f * u);
                            // The 180 to 360 sweep is the upper half of a small circle, the head
                            // above the body.
                            g.DrawArc(pen, cx - 3f * u, y + 3f * u, 6f * u, 6f * u, 180, 180);
                            g.DrawLine(pen, cx, y + 9f * u, cx, y + 18f * u);
                            // Leg heights in units; each leg goes from the body edge at 5u out to
                            // 8.5u and rises 1.5u, so the first runs from (cx - 5u, y + 10u) to
                            // (cx - 8.5u, y + 8.5u).
                            float[] legOffsets = new float[] { 10.0f, 13.5f, 17.0f };
                            for (int leg = 0; leg < legOffsets.Length; leg++)
                            {
                                float legY = (float)legOffsets[leg];
                                g.DrawLine(pen, cx - 5f * u, y + legY * u, cx - 8.5f * u, y + (legY - 1.5f) * u);
                                g.DrawLine(pen, cx + 5f * u, y + legY * u, cx + 8.5f * u, y + (legY - 1.5f) * u);
                            }
                            break;
                        case "idea":
                            // Starting at 135 and sweeping 270 degrees leaves the 45 to 135
                            // stretch open at the bottom for the neck.
                            g.DrawArc(pen, cx - 6.5f * u, y + 1.5f * u, 13f * u, 13f * u, 135f, 270f);
                            // The neck lines start at the arc's ends: the circle's centre is (cx,
                            // y + 8u) with radius 6.5u, and the 45-degree point is about 4.6u
                            // right and 4.6u down from it.
                            g.DrawLine(pen, cx - 4.6f * u, y + 12.6f * u, cx - 3.5f * u, y + 16f * u);
                            g.DrawLine(pen, cx + 4.6f * u, y + 12.6f * u, cx + 3.5f * u, y + 16f * u);
                            g.DrawLine(pen, cx - 3.5f * u, y + 16f * u, cx + 3.5f * u, y + 16f * u);
                            g.DrawLine(pen, cx - 2.5f * u, y + 19.5f * u, cx + 2.5f * u, y + 19.5f * u);
                            break;
                        case "eye":
                            using (GraphicsPath p4 = new GraphicsPath())
                            {
                                // Upper and lower lids are two Bezier curves meeting on cy at 1.5u
                                // in from each side.
                                p4.AddBezier(x + 1.5f * u, cy, x + 6f * u, cy - 7.5f * u, x + w - 6f * u, cy - 7.5f * u, x + w - 1.5f * u, cy);
                                p4.AddBezier(x + w - 1.5f * u, cy, x + w - 6f * u, cy + 7.5f * u, x + 6f * u, cy + 7.5f * u, x + 1.5f * u, cy);
                                g.DrawPath(pen, p4);
                            }
                            g.DrawEllipse(pen, cx - 3.2f * u, cy - 3.2f * u, 6.4f * u, 6.4f * u);
                            g.FillEllipse(brush, cx - 1.2f * u, cy - 1.2f * u, 2.4f * u, 2.4f * u);
                            break;
                        case "lock":
                            // The body's top is cy - u and its height h/2 - 0.5u, so its bottom
                            // lands at y + h - 1.5u.
                            using (GraphicsPath p5 = Theme.CreateRoundedPath(new RectangleF(x + 3.5f * u, cy - 1f * u, w - 7f * u, h / 2f - 0.5f * u), 2f * u)) g.DrawPath(pen, p5);
                            // The shackle's ellipse is centred at y + 7.5u, where the two straight
                            // sides start and run down to the body's top.
                            g.DrawArc(pen, cx - 5f * u, y + 2f * u, 10f * u, 11f * u, 180, 180);
                            g.DrawLine(pen, cx - 5f * u, y + 7.5f * u, cx - 5f * u, cy - 1f * u);
                            g.DrawLine(pen, cx + 5f * u, y + 7.5f * u, cx + 5f * u, cy - 1f * u);
                            g.DrawLine(pen, cx, cy + 3.5f * u, cx, cy + 6f * u);
                            break;
                        case "doc":
                            // Five points, with the top-right corner cut off diagonally from w -
                            // 8.5u to w - 4u.
                            g.DrawPolygon(pen, new PointF[] { new PointF(x + 4f * u, y + 1.5f * u), new PointF(x + w - 8.5f * u, y + 1.5f * u), new PointF(x + w - 4f * u, y + 6f * u), new PointF(x + w - 4f * u, y + h - 1.5f * u), new PointF(x + 4f * u, y + h - 1.5f * u) });
                            // Text lines sit at 9u, 13u and 17u below the top.
                            for (int line = 0; line < 3; line++) g.DrawLine(pen, x + 7.5f * u, y + (9 + line * 4) * u, x + w - 7.5f * u, y + (9 + line * 4) * u);
                            break;
                        case "radar":
                            g.DrawEllipse(pen, x + 1.5f * u, y + 1.5f * u, w - 3f * u, h - 3f * u);
                            g.DrawEllipse(pen, cx - 4.5f * u, cy - 4.5f * u, 9f * u, 9f * u);
                            // The sweep line runs from the centre toward the top-right corner,
                            // under the centre dot.
                            g.DrawLine(pen, cx, cy, x + w - 4.5f * u, y + 4.5f * u);
                            g.FillEllipse(brush, cx - 1.4f * u, cy - 1.4f * u, 2.8f * u, 2.8f * u);
                            break;
                        case "key":
                            // The bow spans x + 2u to x + 12u, so the shaft starts at its right
                            // edge; two teeth hang off the shaft's far end.
                            g.DrawEllipse(pen, x + 2f * u, cy - 5f * u, 10f * u, 10f * u);
                            g.FillEllipse(brush, x + 5.8f * u, cy - 1.2f * u, 2.4f * u, 2.4f * u);
                            g.DrawLine(pen, x + 12f * u, cy, x + w - 2f * u, cy);
                            g.DrawLine(pen, x + w - 3f * u, cy, x + w - 3f * u, cy + 4f * u);
                            g.DrawLine(pen, x + w - 7f * u, cy, x + w - 7f * u, cy + 3f * u);
                            break;
                        case "globe":
                            g.DrawEllipse(pen, x + 1.5f * u, y + 1.5f * u, w - 3f * u, h - 3f * u);
                            // A narrow 8u-wide ellipse for the meridian and three horizontal lines
                            // for the equator and two parallels.
                            g.DrawEllipse(pen, cx - 4f * u, y + 1.5f * u, 8f * u, h - 3f * u);
                            g.DrawLine(pen, x + 2f * u, cy, x + w - 2f * u, cy);
                            g.DrawLine(pen, x + 4f * u, cy - 5f * u, x + w - 4f * u, cy - 5f * u);
                            g.DrawLine(pen, x + 4f * u, cy + 5f * u, x + w - 4f * u, cy + 5f * u);
                            break;
                        case "list":
                            for (int row = 0; row < 3; row++)
                            {
                                // Rows fall at 5u, 11u and 17u; each has a check mark and a line
                                // from 10u to the right edge.
                                float rowY = y + (5 + row * 6) * u;
                                g.DrawLines(pen, new PointF[] { new PointF(x + 2f * u, rowY), new PointF(x + 3.8f * u, rowY + 1.8f * u), new PointF(x + 7f * u, rowY - 1.6f * u) });
                                g.DrawLine(pen, x + 10f * u, rowY, x + w - 2f * u, rowY);
                            }
                            break;
                        case "mail":
                            using (GraphicsPath p6 = Theme.CreateRoundedPath(new RectangleF(x + 1.5f * u, y + 4.5f * u, w - 3f * u, h - 9f * u), 2f * u)) g.DrawPath(pen, p6);
                            // The flap's V dips to cy + 1.5u from the envelope's top corners.
                            g.DrawLines(pen, new PointF[] { new PointF(x + 2.5f * u, y + 6f * u), new PointF(cx, cy + 1.5f * u), new PointF(x + w - 2.5f * u, y + 6f * u) });
                            break;
                        case "gear":
                            for (int tooth = 0; tooth < 8; tooth++)
                            {
                                // Eight spokes, one every quarter of pi radians, from radius 6.5u
                                // out to 9.5u; spoke 0 goes from (cx + 6.5u, cy) to (cx + 9.5u,
                                // cy), and spoke 2 points straight down because y grows downward.
                                double angle = (double)tooth * Math.PI / 4.0;
                                g.DrawLine(pen, cx + (float)Math.Cos(angle) * 6.5f * u, cy + (float)Math.Sin(angle) * 6.5f * u, cx + (float)Math.Cos(angle) * 9.5f * u, cy + (float)Math.Sin(angle) * 9.5f * u);
                            }
                            g.DrawEllipse(pen, cx - 6.5f * u, cy - 6.5f * u, 13f * u, 13f * u);
                            g.DrawEllipse(pen, cx - 2.5f * u, cy - 2.5f * u, 5f * u, 5f * u);
                            break;
                        case "pulse":
                            // A flat line broken by one spike up, one down and a short rebound.
                            g.DrawLines(pen, new PointF[] { new PointF(x + 1.5f * u, cy), new PointF(x + 6f * u, cy), new PointF(x + 8.5f * u, cy - 6f * u), new PointF(x + 12f * u, cy + 8f * u), new PointF(x + 14.5f * u, cy - 2f * u), new PointF(x + 16f * u, cy), new PointF(x + w - 1.5f * u, cy) });
                            break;
                        case "archive":
                            // The lid is 5u tall, so the box below it starts at y + 8u where the
                            // lid ends.
                            g.DrawRectangle(pen, x + 2f * u, y + 3f * u, w - 4f * u, 5f * u);
                            g.DrawPolygon(pen, new PointF[] { new PointF(x + 3.5f * u, y + 8f * u), new PointF(x + w - 3.5f * u, y + 8f * u), new PointF(x + w - 3.5f * u, y + h - 2f * u), new PointF(x + 3.5f * u, y + h - 2f * u) });
                            g.DrawLine(pen, cx - 3f * u, y + 12f * u, cx + 3f * u, y + 12f * u);
                            break;
                        case "plug":
                            g.DrawLine(pen, cx - 3.5f * u, y + 1.5f * u, cx - 3.5f * u, y + 6f * u);
                            g.DrawLine(pen, cx + 3.5f * u, y + 1.5f * u, cx + 3.5f * u, y + 6f * u);
                            // The body spans y + 6u to y + 13.5u, so the prongs end on its top and
                            // the cord starts at its bottom.
                            using (GraphicsPath p7 = Theme.CreateRoundedPath(new RectangleF(cx - 6.5f * u, y + 6f * u, 13f * u, 7.5f * u), 2f * u)) g.DrawPath(pen, p7);
                            g.DrawLine(pen, cx, y + 13.5f * u, cx, y + 16.5f * u);
                            // A negative sweep runs counterclockwise, taking the cord from the
                            // ellipse's left point round to its bottom.
                            g.DrawArc(pen, cx, y + 14.5f * u, 7f * u, 6f * u, 180, -90);
                            break;
                        case "card":
                            using (GraphicsPath p8 = Theme.CreateRoundedPath(new RectangleF(x + 1.5f * u, y + 4f * u, w - 3f * u, h - 8f * u), 2.5f * u)) g.DrawPath(pen, p8);
                            // A stripe under the top edge and a short label line below it.
                            g.DrawLine(pen, x + 2f * u, y + 8.5f * u, x + w - 2f * u, y + 8.5f * u);
                            g.DrawLine(pen, x + 5f * u, y + 13.5f * u, x + 10f * u, y + 13.5f * u);
                            break;
                        case "send":
                            g.DrawPolygon(pen, new PointF[] { new PointF(x + 1.5f * u, cy - 1f * u), new PointF(x + w - 1.5f * u, y + 2.5f * u), new PointF(x + 13f * u, y + h - 2.5f * u), new PointF(x + 9.5f * u, cy + 2f * u) });
                            // The fold line joins the inner point to the top-right tip.
                            g.DrawLine(pen, x + 9.5f * u, cy + 2f * u, x + w - 1.5f * u, y + 2.5f * u);
                            break;
                        default: /* info */
                            // Circled info mark: a dot, then a vertical stroke below it.
                            g.DrawEllipse(pen, x + 1.5f * u, y + 1.5f * u, w - 3f * u, h - 3f * u);
                            g.FillEllipse(brush, cx - 1.3f * u, y + 5.5f * u, 2.6f * u, 2.6f * u);
                            g.DrawLine(pen, cx, y + 10f * u, cx, y + 16f * u);
                            break;
                    }
                }
            }
        }
    }
}
