/*
 * Paints a clickable dashboard card: a rounded panel that lightens while the pointer is over it, a
 * gold accent bar, a header with a right-aligned vote prompt, the Stats summary line, and then one
 * line per entry in Rows until the card runs out of height. Callers fill Stats and Rows, using Ago
 * for each row's time text. OnPaint reads those values, but nothing here repaints when they
 * change. The hover flag is the only state the control changes itself, and a click anywhere passes
 * the rewards page address to Program.Open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>The "Recently voted" card showing the newest votes on the
/// user's account. The whole card opens the account rewards page.</summary>
internal sealed class VotesCard : Canvas
{
    /// <summary>
    /// Plain data for one drawn line. A null Info is drawn as empty, and a null or empty Sites
    /// drops the separator too.
    /// </summary>
    public sealed class Row
    {
        public string Name;   // character
        public string Info;   // "TC. 175 • Magician"
        public string Sites;  // "Ragezone"
        public string Ago;    // "14m ago"
        public bool Gm;       // voted as a GM account
    }

    /// <summary>
    /// Drawn on one line under the header and cut with an ellipsis when too wide.
    /// </summary>
    public string Stats = "Loading...";   // "This month: 9 votes  ·  lifetime count"
    public readonly List<Row> Rows = new List<Row>();

    /// <summary>
    /// Set by MouseEnter and MouseLeave, each of which invalidates the card so OnPaint redraws it.
    /// It switches the panel fill and the colour of the vote prompt.
    /// </summary>
    private bool hover;

    public VotesCard()
    {
        Cursor = Cursors.Hand;
        MouseEnter += delegate { hover = true; Invalidate(); };
        MouseLeave += delegate { hover = false; Invalidate(); };
        Click += delegate { Program.Open("https://www.launcher-site.example/account.html#rewards"); };
    }

    /// <summary>Compact relative time for a UTC timestamp.</summary>
    public static string Ago(DateTime utc)
    {
        // A timestamp in the future clamps to zero and so reads "just now".
        double secs = Math.Max(0d, (DateTime.UtcNow - utc).TotalSeconds);
        if (secs < 60) return "just now";
        // Units are truncated, not rounded: 119 seconds gives 1.98, cast to 1, so "1m ago".
        if (secs < 3600) return ((int)(secs / 60)) + "m ago";
        if (secs < 86400) return ((int)(secs / 3600)) + "h ago";
        return ((int)(secs / 86400)) + "d ago";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The corners outside the rounded path keep this Ink clear colour.
        g.Clear(Theme.Ink);

        using (SolidBrush fill = new SolidBrush(hover ? Theme.Ink3 : Theme.Ink2))
        using (GraphicsPath p = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), Program.S(6)))
            g.FillPath(fill, p);
        using (SolidBrush accent = new SolidBrush(Theme.Gold))
            g.FillRectangle(accent, 0, Program.S(10), Program.S(3), Height - Program.S(20));

        int padX = Program.S(16);
        // Right-aligned texts end at this edge, measured first and then placed at right minus
        // their width.
        int right = Width - Program.S(14);
        using (Font capB = Theme.F(7.5f, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, "RECENTLY VOTED", capB, new Point(padX, Program.S(11)),
                Theme.Gold, TextFormatFlags.NoPadding);
            Size dim = TextRenderer.MeasureText(g, "VOTE NOW  ›", capB, Size.Empty,
                TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, "VOTE NOW  ›", capB,
                new Point(right - dim.Width, Program.S(11)),
                hover ? Theme.OnDark : Theme.Orange, TextFormatFlags.NoPadding);
        }
        using (Font statF = Theme.F(8f))
            TextRenderer.DrawText(g, Stats, statF,
                new Rectangle(padX, Program.S(27), right - padX, Program.S(16)),
                Theme.Dim, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

        // Vote rows below the header.
        int rowY = Program.S(48);
        int rowH = Program.S(23);
        // The message wraps across the remaining height, and the loop below then draws nothing
        // because Rows is empty.
        if (Rows.Count == 0)
        {
            using (Font emptyF = Theme.F(9f))
                TextRenderer.DrawText(g,
                    "No votes yet. Be the first and get Vote Points for the Maple Leaf shop!",
                    emptyF, new Rectangle(padX, rowY, right - padX, Height - rowY - Program.S(8)),
                    Theme.Muted, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
        }
        using (Font nameF = Theme.F(9f, FontStyle.Bold))
        using (Font metaF = Theme.F(8f))
            foreach (Row v in Rows)
            {
                // Stops before a row would reach within S(4) of the bottom edge. Any later rows
                // are simply not shown.
                if (rowY + rowH > Height - Program.S(4)) break;
                Size agoSize = TextRenderer.MeasureText(g, v.Ago, metaF, Size.Empty,
                    TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, v.Ago, metaF,
                    new Point(right - agoSize.Width, rowY + Program.S(2)), Theme.Dim,
                    TextFormatFlags.NoPadding);
                // Width left for the name, badge and details after reserving the time text plus a
                // S(10) gap.
                int nameMax = right - agoSize.Width - Program.S(10) - padX;
                Size nameSize = TextRenderer.MeasureText(g, v.Name, nameF, Size.Empty,
                    TextFormatFlags.NoPadding);
                // The name keeps its natural width up to nameMax. A longer name is cut with an
                // ellipsis.
                int nameW = Math.Min(nameSize.Width, nameMax);
                TextRenderer.DrawText(g, v.Name, nameF,
                    new Rectangle(padX, rowY, nameW, rowH),
                    Theme.OnDark, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine
                    | TextFormatFlags.EndEllipsis);
                // Offset from padX where the next piece of the row starts.
                int x = nameW;
                // The badge is drawn only when more than S(40) is spare after the name, so it
                // never runs into the time text. Otherwise the Gm flag shows nothing.
                if (v.Gm && nameMax - nameW > Program.S(40))
                {
                    using (Font badgeF = Theme.F(7f, FontStyle.Bold))
                    {
                        RectangleF badge = new RectangleF(padX + x + Program.S(5), rowY + Program.S(2),
                            Program.S(22), Program.S(14));
                        using (GraphicsPath bp = Theme.Round(badge, Program.S(3)))
                        using (SolidBrush cyan = new SolidBrush(Theme.Cyan))
                            g.FillPath(cyan, bp);
                        TextRenderer.DrawText(g, "GM", badgeF, Rectangle.Round(badge),
                            Color.FromArgb(6, 30, 34),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                            | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                        // Skips past the badge: a S(5) gap plus its S(22) width.
                        x += Program.S(27);
                    }
                }
                // With Info "TC. 175 • Magician" and Sites "Ragezone" this gives "TC. 175 •
                // Magician  ·  Ragezone".
                string rest = (v.Info ?? "") + (string.IsNullOrEmpty(v.Sites) ? "" : "  ·  " + v.Sites);
                // The details are skipped entirely when S(20) or less remains.
                if (nameMax - x > Program.S(20))
                    TextRenderer.DrawText(g, rest, metaF,
                        new Rectangle(padX + x + Program.S(6), rowY + Program.S(2),
                            nameMax - x - Program.S(6), rowH),
                        Theme.Muted, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine
                        | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                // Rows have a fixed height and never wrap.
                rowY += rowH;
            }
    }
}
