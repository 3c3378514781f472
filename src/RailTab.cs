/*
 * One server tab on the left rail: the server key in large type, a BETA tag under it for a beta
 * server, and an orange edge with a lighter fill while it is the server shown.
 */
using System.Drawing;
using System.Windows.Forms;

sealed class RailTab : Canvas
{
    public bool Beta, Selected;
    readonly string key;

    public RailTab(string key)
    {
        this.key = key;
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Selected ? Theme.Ink2 : Hot && Enabled ? Theme.Ink : Theme.Black);
        if (Selected)
            using (SolidBrush b = new SolidBrush(Theme.Orange)) g.FillRectangle(b, 0, Program.S(10), Program.S(3), Height - Program.S(20));
        Color fore = !Enabled ? Theme.Dim : Selected ? Color.White : Theme.Muted;
        int textH = Height - (Beta ? Program.S(18) : 0);
        using (Font f = Theme.F(13f, FontStyle.Bold))
            TextRenderer.DrawText(g, key, f, new Rectangle(0, 0, Width, textH), fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        if (Beta)
            using (Font f = Theme.F(6.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, "BETA", f, new Rectangle(0, textH - Program.S(10), Width, Program.S(14)), Theme.Cyan,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
    }
}
