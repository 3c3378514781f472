/*
 * The big action button in the footer. It shows its Text (PLAY, INSTALL, UPDATE, ...) on orange,
 * lighter while the pointer is over it, and greyed while it is disabled.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

sealed class PlayButton : Canvas
{
    public PlayButton()
    {
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Black);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color back = !Enabled ? Theme.Ink3 : Hot ? Theme.Gold : Theme.Orange;
        using (GraphicsPath p = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), Program.S(8)))
        using (SolidBrush b = new SolidBrush(back)) g.FillPath(b, p);
        using (Font f = Theme.F(15f, FontStyle.Bold))
            TextRenderer.DrawText(g, Text, f, ClientRectangle, Enabled ? Theme.Black : Theme.Dim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
