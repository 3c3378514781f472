/*
 * A text link in the top bar: drawn in Normal, in Hover while the pointer is over it, bold when
 * Strong. PreferredWidth is what its current text needs, and a click runs the given action.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

sealed class NavLink : Canvas
{
    public Color Normal = Theme.OnDark, Hover = Theme.Orange;
    public bool Strong;

    public NavLink(string text, Action click)
    {
        Text = text;
        Cursor = Cursors.Hand;
        Click += delegate { click(); };
    }

    public int PreferredWidth
    {
        get { using (Font f = LinkFont()) return TextRenderer.MeasureText(Text, f, Size.Empty, TextFormatFlags.NoPadding).Width + Program.S(20); }
    }

    Font LinkFont() { return Theme.F(9.5f, Strong ? FontStyle.Bold : FontStyle.Regular); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent != null ? Parent.BackColor : Theme.Ink);
        using (Font f = LinkFont())
            TextRenderer.DrawText(e.Graphics, Text, f, ClientRectangle, Hot ? Hover : Normal,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
