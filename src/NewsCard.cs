/*
 * One news article as a card: category and date on top, the title, then as much of the summary as
 * fits. It lightens while the pointer is over it, and a click opens the article on the website.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

sealed class NewsCard : Canvas
{
    readonly int id;
    readonly string category, date, title, summary;

    public NewsCard(int id, string category, string date, string title, string summary)
    {
        this.id = id; this.category = category; this.date = date; this.title = title; this.summary = summary;
        Cursor = Cursors.Hand;
        Click += delegate { Program.Open("https://www.game-site.example/news.html?id=" + this.id); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Theme.Ink);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath p = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), Program.S(6)))
        using (SolidBrush b = new SolidBrush(Hot ? Theme.Ink3 : Theme.Ink2)) g.FillPath(b, p);
        int pad = Program.S(16), w = Width - 2 * pad;
        TextFormatFlags one = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        using (Font f = Theme.F(7.5f, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, (category ?? "").ToUpperInvariant(), f, new Rectangle(pad, Program.S(12), w, Program.S(14)), Theme.Gold, one);
            TextRenderer.DrawText(g, date, f, new Rectangle(pad, Program.S(12), w, Program.S(14)), Theme.Dim, one | TextFormatFlags.Right);
        }
        using (Font f = Theme.F(11f, FontStyle.Bold))
            TextRenderer.DrawText(g, title, f, new Rectangle(pad, Program.S(30), w, Program.S(22)), Theme.OnDark, one);
        using (Font f = Theme.F(9f))
            TextRenderer.DrawText(g, summary, f, new Rectangle(pad, Program.S(56), w, Height - Program.S(64)), Theme.Muted,
                TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }
}
