/*
 * A rounded button: outlined in Accent with Accent text, or Filled with Accent and white text.
 * Hover fills the outlined kind and lightens the filled one; a click runs the given action.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

sealed class PillButton : Canvas
{
    public Color Accent = Theme.Orange;
    public bool Filled;

    public PillButton(string text, Action click)
    {
        Text = text;
        Cursor = Cursors.Hand;
        Click += delegate { click(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Ink);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool solid = Filled || Hot;
        using (GraphicsPath p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), (Height - 1) / 2f))
        {
            if (solid)
                using (SolidBrush b = new SolidBrush(Filled && Hot ? ControlPaint.Light(Accent) : Accent)) g.FillPath(b, p);
            using (Pen pen = new Pen(Accent)) g.DrawPath(pen, p);
        }
        using (Font f = Theme.F(9f, FontStyle.Bold))
            TextRenderer.DrawText(g, Text, f, ClientRectangle, solid ? Color.White : Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
