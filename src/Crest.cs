/*
 * Draws the crest into any rectangle from coordinates in a 56 by 62 design box, scaled by one
 * factor and centred. The shield is filled, then outlined with a pen whose width scales too. The
 * letter mark uses alternate filling so its inner triangle stays open, and the caller's smoothing
 * mode is restored at the end.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

// The DraraLio crest. The shield is drawn fresh in every size, so drawing it
// small never scales the detail up and turns it into a smudge.
static class Crest
{
    public static void Draw(Graphics g, RectangleF r)
    {
        // One factor keeps the aspect ratio: a 112 by 124 rectangle gives 2, and a 112 by 62 one
        // is limited by height to 1.
        float s = Math.Min(r.Width / 56f, r.Height / 62f);
        // The shield spans x 8 to 56 and y 3 to 61, so its centre (32, 32) lies 4 right of and 1
        // below the box centre (28, 31). With s = 2 and a 112-wide rectangle at x 0, ox is -8, and
        // design x 8 lands on pixel 8.
        float ox = r.X + (r.Width - 56f * s) / 2f - 4f * s;
        float oy = r.Y + (r.Height - 62f * s) / 2f - 1f * s;
        Func<float, float, PointF> p = delegate(float x, float y)
        {
            return new PointF(ox + x * s, oy + y * s);
        };

        var smooth = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var path = new GraphicsPath())
        {
            // Wrap-around edges: a darker shade of the gold seen on the A, so the
            // shield reads as one mark instead of two different golds.
            using (var fill = new SolidBrush(Color.FromArgb(44, 35, 112)))
            using (var edge = new Pen(Theme.Orange, 3.5f * s))
            {
                path.AddLine(p(32, 3), p(56, 13));
                path.AddLine(p(56, 13), p(56, 31));
                path.AddBezier(p(56, 31), p(56, 46), p(46, 56), p(32, 61));
                path.AddBezier(p(32, 61), p(18, 56), p(8, 46), p(8, 31));
                path.AddLine(p(8, 31), p(8, 13));
                path.CloseFigure();
                g.FillPath(fill, path);
                // The outline is drawn after the fill so it sits on top.
                g.DrawPath(edge, path);
            }
        }

        using (var mark = new GraphicsPath(FillMode.Alternate))
        using (var gold = new SolidBrush(Theme.Gold))
        {
            // The A: an outline with two pointed feet, with the inner triangle
            // cut out again.
            mark.AddPolygon(new PointF[] { p(32, 13), p(45.5f, 47), p(38.3f, 47), p(35.5f, 39.4f), p(28.5f, 39.4f), p(25.7f, 47), p(18.5f, 47) });
            // Under FillMode.Alternate the area inside both polygons is filled twice, which leaves
            // it empty and forms the hole.
            mark.AddPolygon(new PointF[] { p(32, 25.5f), p(29.6f, 33.5f), p(34.4f, 33.5f) });
            g.FillPath(gold, mark);
        }
        g.SmoothingMode = smooth;
    }
}
