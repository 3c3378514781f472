/*
 * A square button with a drawn icon: "menu" (three bars), "close" (a cross) or "min" (a dash).
 * While the pointer is over it the background turns HoverBack.
 */
using System.Drawing;
using System.Windows.Forms;

sealed class IconButton : Canvas
{
    public Color HoverBack = Theme.Ink3;
    readonly string icon;

    public IconButton(string icon)
    {
        this.icon = icon;
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Hot ? HoverBack : BackColor);
        float cx = Width / 2f, cy = Height / 2f, r = Program.S(6);
        using (Pen p = new Pen(Hot ? Color.White : Theme.Muted, Program.S(1.5f)))
        {
            if (icon == "close") { g.DrawLine(p, cx - r, cy - r, cx + r, cy + r); g.DrawLine(p, cx - r, cy + r, cx + r, cy - r); }
            else if (icon == "min") g.DrawLine(p, cx - r, cy, cx + r, cy);
            else for (int i = -1; i <= 1; i++) g.DrawLine(p, cx - r - Program.S(2), cy + i * r, cx + r + Program.S(2), cy + i * r);
        }
    }
}
