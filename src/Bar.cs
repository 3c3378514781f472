/*
 * The thin download progress bar: a dark track with an orange fill for Value, from 0 to 1.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

sealed class Bar : Canvas
{
    double value;

    public double Value
    {
        get { return value; }
        set { this.value = Math.Max(0, Math.Min(1, value)); Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Black);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath track = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f))
        using (SolidBrush b = new SolidBrush(Theme.Ink3)) g.FillPath(b, track);
        float w = (float)((Width - 1) * value);
        if (w < 1) return;
        using (GraphicsPath fill = Theme.Round(new RectangleF(0, 0, w, Height - 1), Height / 2f))
        using (SolidBrush b = new SolidBrush(Theme.Orange)) g.FillPath(b, fill);
    }
}
