/*
 * A borderless launcher window for several game servers, with a rail of server tabs, a top bar, a
 * hero banner, an action footer and a news area. After the window is shown, OnStart starts
 * background loaders and a launcher self-update check, then selects a server, whose update check
 * runs as StartUpdate → Run on a worker thread. Workers never touch controls directly: they go
 * through Status, Progress and SetMode, which store text in that server's View and marshal it to
 * the UI thread, so switching tabs restores each server's state through ShowView. The busy flag
 * allows only one run at a time, and closing stops download loops. Run compares a downloaded file
 * list against a cached state file, downloads changed files with resume and CRC checks, and swaps
 * them into the game folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Base layout in design units, each passed through S before use. The rail takes RAIL on the
    /// left. To its right, from the top, come the top bar (TOP), the hero (HERO) and the action
    /// footer (ACTION), and the news area gets what is left: 660 - 48 - 332 - 84 = 196 units of
    /// height, 1100 - 88 = 1012 of width.
    /// </summary>
    const int W = 1100, H = 660, RAIL = 88, TOP = 48, HERO = 332, ACTION = 84;

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    /// <summary>
    /// The single forwarding point to Program.S; every position, size and font offset in this form
    /// goes through it, so the literal numbers below are design units, not final pixels.
    /// </summary>
    static int S(float v) { return Program.S(v); }

    // ---- state --------------------------------------------------------
    readonly string self;
    /// <summary>
    /// Read for /select: in the constructor and for /install:&lt;key&gt;= in OnStart.
    /// </summary>
    readonly string[] args;
    /// <summary>
    /// Every handler that means the current server reads this. It is assigned only in the
    /// constructor, in SelectGame and on the /install: path of OnStart.
    /// </summary>
    Game game;                                    // the server shown in the hero
    /// <summary>
    /// Each server keeps its footer state here even while another server is shown, so a background
    /// run can keep updating its own View, and ShowView restores it when the tab is picked again.
    /// The constructor fills an entry for each Game.All member, and UninstallClicked replaces one.
    /// </summary>
    readonly Dictionary<Game, View> views = new Dictionary<Game, View>();
    /// <summary>
    /// closing makes download loops throw and makes Ui drop callbacks. busy is set while the
    /// self-update or an update run owns the worker, and it blocks rail clicks, repairs and new
    /// runs. Both are volatile because worker threads write and read them.
    /// </summary>
    volatile bool closing, busy;
    /// <summary>
    /// The server a StartUpdate run works on, or null. SelectGame checks it so that a running
    /// server's Busy view is not replaced by the install prompt.
    /// </summary>
    Game busyGame;
    /// <summary>
    /// Keyed by server key. An absent key means no answer yet, which PaintHero shows as "Checking
    /// server...". A key holding null means the request failed or the reply had no field for that
    /// server, shown as Offline.
    /// </summary>
    readonly Dictionary<string, object> serverStatus = new Dictionary<string, object>();
    /// <summary>
    /// Banner images loaded from embedded resources named art-&lt;key&gt;.png. Any failure while
    /// loading is swallowed and leaves no entry, so that hero paints flat navy.
    /// </summary>
    readonly Dictionary<string, Image> art = new Dictionary<string, Image>();

    /// <summary>
    /// Drives the footer. NotInstalled shows the folder box, Busy shows the bar and disables the
    /// button, and PlayClicked chooses install, play or download from the other values.
    /// </summary>
    enum Mode { NotInstalled, Busy, Ready, UpdateAvailable, Failed }

    sealed class View
    {
        public Mode Mode;
        /// <summary>
        /// Button holds the play button caption. It is set alongside Mode but is not derived from
        /// it, so SetMode takes both.
        /// </summary>
        public string Status = "", Detail = "", Button = "INSTALL";
        /// <summary>
        /// Fraction from 0 to 1, copied into the bar by ShowView and by Progress.
        /// </summary>
        public double Progress;
        public bool Checked;                      // this session: already asked the server once
        /// <summary>
        /// Folder typed or browsed for a server that is not installed yet. It starts as the game's
        /// DefaultDir and is the value BeginInstall validates.
        /// </summary>
        public string InstallDir;
    }

    // ---- widgets ------------------------------------------------------
    readonly Canvas rail = new Canvas(), topbar = new Canvas(), hero = new Canvas();
    readonly Panel action = new Panel();
    readonly Panel newsArea = new Panel();
    readonly Label status = new Label(), detail = new Label(), newsTitle = new Label();
    readonly LinkLabel allNews = new LinkLabel();
    readonly TextBox pathBox = new TextBox(); readonly Button browse = new Button();
    readonly Bar bar = new Bar(); readonly PlayButton play = new PlayButton(); readonly IconButton menuButton = new IconButton("menu");
    readonly ContextMenuStrip menu = new ContextMenuStrip();
    readonly Panel newsPanel = new Panel();
    readonly VotesCard votesCard = new VotesCard();
    /// <summary>
    /// One tab per server, so ShowView can mark the selected one and disable the others while a run
    /// is busy.
    /// </summary>
    readonly Dictionary<Game, RailTab> tabs = new Dictionary<Game, RailTab>();
    readonly List<NavLink> nav = new List<NavLink>();
    /// <summary>
    /// Created once in BuildTopBar; LayoutAccount shows either the sign-in pair or the account
    /// pair, depending on Account.Key.
    /// </summary>
    NavLink createLink, signOutLink, accountLink;
    PillButton signInButton;

    // The logged-in account's best character on the selected server.
    sealed class CharInfo { public string Name; public int Level, Minutes; public Image Sprite; }
    /// <summary>
    /// Cache keyed by server key. A stored null means the server answered with no character. A
    /// missing key means not loaded yet, or a load that failed, so the next switch retries it. It
    /// is cleared on sign in, on sign out and when the key is rejected.
    /// </summary>
    readonly Dictionary<string, CharInfo> chars = new Dictionary<string, CharInfo>();
    /// <summary>
    /// Server key whose character request is in flight, so PaintCharacter can say it is loading.
    /// Only the reply of the newest request clears it.
    /// </summary>
    string charLoading;
    /// <summary>
    /// Raised for each character request; a reply whose ticket is no longer current is stale.
    /// </summary>
    int charTicket;
    /// <summary>
    /// Set on every hero paint, so the mouse handlers use the bounds from the last paint. Before
    /// the first paint it is empty and contains no point.
    /// </summary>
    Rectangle charRect; // where the character card is on the hero, for hit-testing

    /// <summary>
    /// Runs on the UI thread. OnStart starts it, and every 60 seconds it refreshes server status
    /// and votes.
    /// </summary>
    readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer();

    // ---- construction -------------------------------------------------
    public LauncherForm(string self, string[] args)
    {
        this.self = self;
        this.args = args;
        // Every server gets a View before anything reads views[game]; later code indexes the
        // dictionary without checks.
        foreach (Game g in Game.All)
            views[g] = new View { InstallDir = g.DefaultDir };
        foreach (Game g in Game.All)
            try { art[g.Key] = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("art-" + g.Key + ".png")); } catch { }

        // /select: picks the server, otherwise the one shown last time.
        Game pick = Game.ByKey(Program.Arg(args, "/select:") ?? "");
        if (pick == null) pick = Game.ByKey(LastGame() ?? "");
        // Last resort: V95 only when V83 is not installed but V95 is. In every other case,
        // including neither being installed, the choice is V83.
        if (pick == null) pick = Game.V83.Installed == null && Game.V95.Installed != null ? Game.V95 : Game.V83;
        game = pick;

        Text = "DraraLio Launcher";
        // Automatic form scaling is off; every bound below is set explicitly through S.
        AutoScaleMode = AutoScaleMode.None;
        // No system frame: the top bar draws its own close and minimize buttons, and several
        // surfaces call DragWindow on mouse down.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(S(W), S(H));
        BackColor = Theme.Ink;
        Font = Theme.F(9f);
        DoubleBuffered = true;
        // Uses the exe's own icon; a failure keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(self); } catch { }

        // BuildTopBar ends with RefreshAccount, which may already start a character request and
        // invalidate the hero. This runs before BuildHero has set the hero's bounds, but the hero
        // control itself exists from field initialisation.
        BuildRail();
        BuildTopBar();
        BuildHero();
        BuildNews();
        BuildFooter();
        Controls.Add(rail); Controls.Add(topbar); Controls.Add(hero); Controls.Add(action);
        Controls.Add(newsArea);

        // Asks for confirmation only when a run is busy and the user is the one closing. Idle
        // closes and other close reasons go straight through. Setting closing then makes download
        // loops throw OperationCanceledException and makes Ui ignore later callbacks.
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (busy && e.CloseReason == CloseReason.UserClosing && MessageBox.Show(this,
                "A download is still running. Stop it and close?\nIt continues where it left off next time.", "DraraLio Launcher",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
            closing = true;
        };
        // OnStart waits for Shown, so the window handle exists and BeginInvoke from Ui and OnStart
        // can work.
        Shown += delegate { OnStart(); };
    }

    protected override CreateParams CreateParams
    {
        get { CreateParams cp = base.CreateParams; cp.Style |= 0x00020000; cp.ClassStyle |= 0x00020000; return cp; } // minimize box, drop shadow
    }

    /// <summary>
    /// Shared MouseDown handler for the rail, top bar, hero, footer, news area and both status
    /// labels. Only the left button acts. Mouse capture is released before the message is sent to
    /// the form's own handle.
    /// </summary>
    void DragWindow(object s, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
    }

    /// <summary>
    /// Reads the server key that SaveLastGame stores in the current user's registry. A missing key,
    /// a missing or non-string value, or any error gives null, which the constructor treats as no
    /// preference.
    /// </summary>
    static string LastGame()
    {
        try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\DraraLio\\Launcher")) { return k == null ? null : k.GetValue("LastServer") as string; } }
        catch { return null; }
    }
    /// <summary>
    /// Called from every SelectGame so the next start opens the same server. Write errors are
    /// ignored.
    /// </summary>
    static void SaveLastGame(Game g)
    {
        try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\DraraLio\\Launcher")) k.SetValue("LastServer", g.Key); } catch { }
    }

    // ======= left rail: one tab per server ==============================

    void BuildRail()
    {
        // Full window height at the left edge; it is the parent of the server tabs.
        rail.SetBounds(0, 0, S(RAIL), S(H));
        rail.BackColor = Theme.Black;
        rail.MouseDown += DragWindow;
        // Paints the crest, a one-pixel border on the rail's right edge, and the small section
        // label above the tabs.
        rail.Paint += delegate(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            Crest.Draw(g, new RectangleF(S(20), S(14), S(48), S(54)));
            using (Pen p = new Pen(Theme.Line)) g.DrawLine(p, rail.Width - 1, 0, rail.Width - 1, rail.Height);
            using (Font f = Theme.F(7f, FontStyle.Bold))
                TextRenderer.DrawText(g, "WORLDS", f, new Rectangle(0, S(86), rail.Width, S(14)), Theme.Dim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        };

        // Tabs start below the label and step 76 units, leaving 8 units between tabs 68 units
        // tall: the first at y = 106, the second at 182, and so on.
        int y = S(106);
        foreach (Game g in Game.All)
        {
            RailTab t = new RailTab(g.Key) { Beta = g.Beta };
            t.SetBounds(0, y, S(RAIL), S(68));
            // A click during a run does nothing, matching ShowView, which disables the other tabs
            // while busy.
            t.Click += delegate { if (!busy) SelectGame(g); };
            tabs[g] = t;
            rail.Controls.Add(t);
            y += S(76);
        }
    }

    // ======= fixed top bar ==============================================

    void BuildTopBar()
    {
        // Spans from the rail's right edge to the window's right edge, TOP units tall.
        topbar.SetBounds(S(RAIL), 0, S(W - RAIL), S(TOP));
        topbar.BackColor = Theme.Ink;
        topbar.MouseDown += DragWindow;
        topbar.Paint += delegate(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (Font serif = Theme.Serif(15f))
            using (SolidBrush bl = new SolidBrush(Theme.Orange))
            {
                // Two-tone wordmark. The white word is measured with the typographic format, so
                // the orange suffix starts exactly at its end; drawing uses the same format, so
                // measuring and drawing agree.
                float wa = g.MeasureString("Aether", serif, PointF.Empty, StringFormat.GenericTypographic).Width;
                // Centres the text line vertically in the bar, one unit lower than exact centre.
                float tx = (topbar.Height - serif.GetHeight(g)) / 2f + S(1);
                g.DrawString("Aether", serif, Brushes.White, S(22), tx, StringFormat.GenericTypographic);
                g.DrawString("MS", serif, bl, S(22) + wa, tx, StringFormat.GenericTypographic);
            }
            // Bottom border line drawn on the last pixel row; the close and minimize buttons stop
            // one unit short of it, so it stays visible.
            using (Pen p = new Pen(Theme.Line)) g.DrawLine(p, 0, topbar.Height - 1, topbar.Width, topbar.Height - 1);
        };

        // Label and page pairs; each page is appended to the same site base, and the last one's
        // empty page opens the base itself.
        string[,] links = { { "News", "news.html" }, { "Rankings", "rankings.html" }, { "Season", "season.html" }, { "Rewards", "account.html#rewards" }, { "Website", "" } };
        // Links flow left to right from x = 140 units, each as wide as its PreferredWidth, with 2
        // units between them.
        int x = S(140);
        for (int i = 0; i < links.GetLength(0); i++)
        {
            // Declared inside the loop, so each click delegate captures its own address; a
            // variable declared outside the loop would leave every link opening the last page.
            string url = "https://www.game-site.example/" + links[i, 1];
            NavLink l = new NavLink(links[i, 0], delegate { Program.Open(url); });
            int w = l.PreferredWidth;
            l.SetBounds(x, S(6), w, S(36));
            topbar.Controls.Add(l); nav.Add(l);
            x += w + S(2);
        }
        // A filled pill for the community invite, placed 10 units after the last nav link.
        PillButton discord = new PillButton("Discord", delegate { Program.Open("https://discord.gg/example-invite"); })
        { Accent = Color.FromArgb(0x58, 0x65, 0xF2), Filled = true };
        discord.SetBounds(x + S(10), S(10), S(84), S(28));
        topbar.Controls.Add(discord);

        // Close and minimize sit at the right edge, 46 units wide each, with minimize immediately
        // left of close.
        IconButton close = new IconButton("close") { HoverBack = Theme.Red };
        close.SetBounds(S(W - RAIL - 46), 0, S(46), S(TOP - 1));
        close.Click += delegate { Close(); };
        IconButton min = new IconButton("min");
        min.SetBounds(S(W - RAIL - 92), 0, S(46), S(TOP - 1));
        min.Click += delegate { WindowState = FormWindowState.Minimized; };
        topbar.Controls.Add(close); topbar.Controls.Add(min);

        // All four account controls are created once and added together; LayoutAccount decides
        // which two are visible and where they go.
        signInButton = new PillButton("Sign in", delegate { SignIn(); });
        createLink = new NavLink("Create account", delegate { Program.Open("https://www.game-site.example/register.html"); }) { Normal = Theme.Gold };
        accountLink = new NavLink("", delegate { Program.Open("https://www.game-site.example/account.html"); }) { Normal = Color.White, Hover = Theme.Gold, Strong = true };
        signOutLink = new NavLink("Sign out", delegate { SignOut(); }) { Normal = Theme.Dim };
        topbar.Controls.Add(signInButton); topbar.Controls.Add(createLink);
        topbar.Controls.Add(accountLink); topbar.Controls.Add(signOutLink);
        RefreshAccount();
    }

    /// <summary>
    /// Right-aligns the account controls against x = W - RAIL - 102, 10 units left of the minimize
    /// button. Signed in, the sign-out link is at the far right with the account name to its left.
    /// Signed out, the 86-unit sign-in pill is at the right with the create-account link 8 units
    /// left of it. Widths come from PreferredWidth, so a longer name pushes its link further left.
    /// </summary>
    void LayoutAccount()
    {
        int right = S(W - RAIL - 102);
        bool signed = Account.Key != null;
        signInButton.Visible = createLink.Visible = !signed;
        accountLink.Visible = signOutLink.Visible = signed;
        if (signed)
        {
            int ow = signOutLink.PreferredWidth;
            signOutLink.SetBounds(right - ow, S(6), ow, S(36));
            int nw = accountLink.PreferredWidth;
            accountLink.SetBounds(right - ow - nw, S(6), nw, S(36));
        }
        else
        {
            signInButton.SetBounds(right - S(86), S(10), S(86), S(28));
            int cw = createLink.PreferredWidth;
            createLink.SetBounds(right - S(86) - S(8) - cw, S(6), cw, S(36));
        }
        // Repaints all four, since visibility and bounds may both have changed.
        foreach (Control c in new Control[] { signInButton, createLink, accountLink, signOutLink }) c.Invalidate();
    }

    /// <summary>
    /// Called after every sign-in state change. It refreshes the account caption (a placeholder
    /// when the name is empty), lays out the controls again, and reloads the character for the
    /// shown server, or just repaints when it is cached or nobody is signed in.
    /// </summary>
    void RefreshAccount()
    {
        string name = Account.Name;
        accountLink.Text = string.IsNullOrEmpty(name) ? "My account" : name;
        LayoutAccount();
        LoadCharacterAsync(false);
    }

    /// <summary>
    /// The dialog is modal, and whatever it changed in Account is picked up after it closes. The
    /// character cache is cleared because its entries may belong to the previous account.
    /// </summary>
    void SignIn()
    {
        using (LoginDialog d = new LoginDialog()) d.ShowDialog(this);
        chars.Clear();
        RefreshAccount();
    }

    /// <summary>
    /// The key is copied first because Account.Clear removes it and the background logout still
    /// needs it. Local state is cleared before the server call, so the window switches to
    /// signed-out at once. Errors in the logout thread are ignored.
    /// </summary>
    void SignOut()
    {
        string key = Account.Key;
        Account.Clear();
        chars.Clear();
        // Also end the session on the server, in the background.
        if (key != null)
            new Thread(delegate() { try { Account.Logout(key); } catch { } }) { IsBackground = true }.Start();
        RefreshAccount();
    }

    // ======= hero banner ================================================

    void BuildHero()
    {
        // Below the top bar, right of the rail, HERO units tall.
        hero.SetBounds(S(RAIL), S(TOP), S(W - RAIL), S(HERO));
        hero.BackColor = Theme.Navy;
        hero.Paint += PaintHero;
        // A left click on the character card while signed out opens sign-in, and any other button
        // there does nothing. Clicks elsewhere, or anywhere while signed in, start a window drag.
        hero.MouseDown += delegate(object s, MouseEventArgs e)
        {
            if (charRect.Contains(e.Location) && Account.Key == null)
            {
                if (e.Button == MouseButtons.Left) SignIn();
                return;
            }
            DragWindow(s, e);
        };
        hero.MouseMove += delegate(object s, MouseEventArgs e)
        {
            // The hand cursor appears only over the card, and only while signed out, matching the
            // click rule above.
            hero.Cursor = (charRect.Contains(e.Location) && Account.Key == null) ? Cursors.Hand : Cursors.Default;
        };
    }

    /// <summary>
    /// Paints in layers: cropped banner art, a navy wash, a fade to black at the bottom, then the
    /// badge, the title, the subtitle, the status pill and finally the character card. It reads
    /// game, serverStatus and chars, so code that changes any of them invalidates the hero.
    /// </summary>
    void PaintHero(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics; Rectangle r = hero.ClientRectangle;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        Image art;
        // Each server has its own picture; without one the banner is flat navy.
        if (this.art.TryGetValue(game.Key, out art) && art != null)
        {
            // Fill the banner, keep the aspect ratio, crop a little more from
            // the bottom than from the top.
            float scale = Math.Max(r.Width / (float)art.Width, r.Height / (float)art.Height);
            // Source rectangle in art pixels that maps onto the whole banner. Example: a 1012x332
            // banner on 2000x1000 art gives scale = max(0.506, 0.332) = 0.506, so sw = 2000 and sh
            // ≈ 656. The horizontal offset is 0 and the top offset is (1000 - 656) * 0.35 ≈ 120,
            // leaving about 224 pixels cut below.
            float sw = r.Width / scale, sh = r.Height / scale;
            g.DrawImage(art, new RectangleF(r.X, r.Y, r.Width, r.Height),
                new RectangleF((art.Width - sw) / 2f, (art.Height - sh) * 0.35f, sw, sh), GraphicsUnit.Pixel);
        }
        else
        {
            g.Clear(Theme.Navy);
        }

        // Navy wash: strong enough on the left for the text, light on the right.
        using (LinearGradientBrush wash = new LinearGradientBrush(r, Theme.Navy, Theme.Navy, 0f))
        {
            // Alpha falls from 235 at the left edge through 140 in the middle to 60 at the right.
            // The two colours given to the constructor are overridden by InterpolationColors.
            ColorBlend cb = new ColorBlend();
            cb.Positions = new float[] { 0f, 0.5f, 1f };
            cb.Colors = new Color[] { Color.FromArgb(235, Theme.Navy), Color.FromArgb(140, Theme.Navy), Color.FromArgb(60, Theme.Navy) };
            wash.InterpolationColors = cb;
            g.FillRectangle(wash, r);
        }

        // fade into the black controls
        Rectangle fade = new Rectangle(0, r.Height - S(120), r.Width, S(121));
        // The brush spans 2 units more than the filled area at the top and bottom and uses flip
        // tiling, so the fill's edge rows stay on the gradient's own end colours instead of
        // wrapping around.
        using (LinearGradientBrush lb = new LinearGradientBrush(
            new Rectangle(fade.X, fade.Y - 2, fade.Width, fade.Height + 4),
            Color.FromArgb(0, Theme.Black), Theme.Black, 90f))
        {
            lb.WrapMode = WrapMode.TileFlipXY;
            g.FillRectangle(lb, fade);
        }
        g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // Left text margin and a y cursor that each block below resets to a fixed row.
        int left = S(36), y = S(118);

        // eyebrow pill
        string eyebrow = game.Beta ? "BETA" : "LIVE";
        // Pill width is the measured text plus 14 units; cyan for beta servers, green otherwise.
        using (Font f = Theme.F(7.5f, FontStyle.Bold))
        {
            Size ts = TextRenderer.MeasureText(g, eyebrow, f, Size.Empty, TextFormatFlags.NoPadding);
            RectangleF pill = new RectangleF(left, y, ts.Width + S(14), S(20));
            using (GraphicsPath gp = Theme.Round(pill, S(4))) using (SolidBrush bb = new SolidBrush(game.Beta ? Theme.Cyan : Theme.Green)) g.FillPath(bb, gp);
            TextRenderer.DrawText(g, eyebrow, f, Rectangle.Round(pill), Color.FromArgb(6, 30, 34),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // "DraraLio" in white, the server key in orange, one font, soft shadow.
        y = S(146);
        // The shadow is drawn first, as the whole title offset by 2 units; then the white word and
        // the orange key are drawn on top, the key starting where the measured white word ends.
        using (Font big = Theme.Serif(36f))
        {
            // The key with a leading space, so the two separately drawn parts keep a gap between
            // them.
            string rest = " " + game.Key;
            using (SolidBrush h = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
            using (SolidBrush o = new SolidBrush(Theme.Orange))
            {
                float hw = g.MeasureString("DraraLio", big, PointF.Empty, StringFormat.GenericTypographic).Width;
                g.DrawString("DraraLio" + rest, big, h, left + S(2), y + S(2), StringFormat.GenericTypographic);
                g.DrawString("DraraLio", big, Brushes.White, left, y, StringFormat.GenericTypographic);
                g.DrawString(rest, big, o, left + hw, y, StringFormat.GenericTypographic);
            }
        }
        y = S(204);
        using (Font f = Theme.F(11f))
        using (SolidBrush sb = new SolidBrush(Color.FromArgb(230, Theme.OnDark)))
            g.DrawString(game.Subtitle, f, sb, left + S(2), y);
        y = S(246);

        // live status row, from the site's status feed
        bool? on = null; int n = 0; string rates = null;
        object row;
        // Three states. No entry yet gives on = null and "Checking server...". A null entry gives
        // Offline with 0 players. Otherwise online and players come from the row. Convert turns a
        // missing field (null) into false or 0.
        if (serverStatus.TryGetValue(game.Key, out row))
        {
            on = row != null && Convert.ToBoolean(Field(row, "online"));
            n = row == null ? 0 : Convert.ToInt32(Field(row, "players"));
            object rt = Field(row, "rates");
            // Built whenever the row has a rates object, but appended to the label only when the
            // server is online.
            if (rt != null) rates = "EXP " + Field(rt, "exp") + "x  ·  Meso " + Field(rt, "meso") + "x  ·  Drop " + Field(rt, "drop") + "x";
        }
        // Example: online with 1 player gives "Online · 1 player"; with 12 players, "Online · 12
        // players".
        string label = on == null ? "Checking server..."
            : on.Value ? "Online  ·  " + n + (n == 1 ? " player" : " players") : "Offline";
        if (on == true && rates != null) label += "  ·  " + rates;

        using (Font f = Theme.F(9.5f, FontStyle.Bold))
        {
            Size ts = TextRenderer.MeasureText(g, label, f, Size.Empty, TextFormatFlags.NoPadding);
            // Width is the text plus 46 units: the halo dot takes 13 to 29 units from the left,
            // the text starts at 34, and 12 units are left on the right. The height-half radius
            // makes the ends fully round.
            RectangleF pill = new RectangleF(left, y, ts.Width + S(46), S(32));
            using (GraphicsPath gp = Theme.Round(pill, pill.Height / 2))
            {
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(170, Theme.Black))) g.FillPath(bg, gp);
                using (Pen pn = new Pen(Color.FromArgb(70, 255, 255, 255))) g.DrawPath(pn, gp);
            }
            // Grey while unknown, green online, red offline.
            Color dot = on == null ? Theme.Dim : (on.Value ? Theme.Green : Theme.Red);
            int d = S(10); float cy = pill.Y + pill.Height / 2;
            // A faint circle 3 units larger on every side, sharing the solid dot's centre, gives a
            // glow.
            using (SolidBrush gb = new SolidBrush(Color.FromArgb(70, dot))) g.FillEllipse(gb, pill.X + S(13), cy - d / 2f - S(3), d + S(6), d + S(6));
            using (SolidBrush gd = new SolidBrush(dot)) g.FillEllipse(gd, pill.X + S(16), cy - d / 2f, d, d);
            TextRenderer.DrawText(g, label, f, new Point((int)pill.X + S(34), (int)(cy - ts.Height / 2f)), Theme.OnDark, TextFormatFlags.NoPadding);
        }

        // Drawn last, so the card sits above the wash and the fade.
        PaintCharacter(g, r);
    }

    // Your character on the chosen server, sitting on the hero. It changes
    // with the server picker the same way everything else does, so switching
    // servers is also the way to look at your other characters.
    void PaintCharacter(Graphics g, Rectangle r)
    {
        // The card is 268x272 units, placed 300 units from the hero's right edge. Its rectangle is
        // stored for the mouse handlers before anything is drawn.
        charRect = new Rectangle(r.Width - S(300), S(26), S(268), S(272));
        RectangleF card = new RectangleF(charRect.X, charRect.Y, charRect.Width, charRect.Height);
        using (GraphicsPath gp = Theme.Round(card, S(14)))
        {
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(150, Theme.Black))) g.FillPath(bg, gp);
            using (Pen line = new Pen(Color.FromArgb(110, Theme.Gold))) g.DrawPath(line, gp);
        }
        // One centred line that ends in an ellipsis instead of wrapping; used for every text line
        // on the card.
        TextFormatFlags one = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        using (Font f = Theme.F(7.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, "YOUR MOST PLAYED  ·  " + game.Key.ToUpperInvariant(), f,
                new Rectangle(charRect.X, charRect.Y + S(14), charRect.Width, S(16)), Theme.Gold, one);

        // Three outcomes. Signed out: a silhouette with a sign-in prompt. Signed in with nothing
        // cached: a silhouette with "Loading..." while this server's request runs, or "No
        // character" otherwise, which also covers a failed load. With info: the sprite (or a
        // silhouette) plus name and level.
        string acct = Account.Key;
        // info stays null both when nothing is cached and when a null was cached.
        CharInfo info; chars.TryGetValue(game.Key, out info);
        // Drawing area 160 units tall, inset 20 units on each side of the card.
        Rectangle stage = new Rectangle(charRect.X + S(20), charRect.Y + S(36), charRect.Width - S(40), S(160));

        using (GraphicsPath path = new GraphicsPath())
        {
            // Soft ground shadow, 140x26 units, centred at the stage bottom and drawn in every
            // state; the path gradient goes from 140-alpha black in the middle to transparent at
            // the rim.
            RectangleF ground = new RectangleF(stage.X + stage.Width / 2f - S(70), stage.Bottom - S(22), S(140), S(26));
            path.AddEllipse(ground);
            using (PathGradientBrush sh = new PathGradientBrush(path) { CenterColor = Color.FromArgb(140, 0, 0, 0), SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) } })
                g.FillEllipse(sh, ground);
        }

        if (acct == null)
        {
            DrawSilhouette(g, stage);
            using (Font f = Theme.F(11f, FontStyle.Bold))
                TextRenderer.DrawText(g, "Sign in", f, new Rectangle(charRect.X, stage.Bottom + S(18), charRect.Width, S(22)), Theme.Orange, one);
            using (Font f = Theme.F(8.5f))
                TextRenderer.DrawText(g, "to see your character here", f, new Rectangle(charRect.X, stage.Bottom + S(42), charRect.Width, S(18)), Theme.Muted, one);
            return;
        }
        if (info == null)
        {
            DrawSilhouette(g, stage);
            using (Font f = Theme.F(9f))
                TextRenderer.DrawText(g, charLoading == game.Key ? "Loading your character..." : "No character on " + game.Key + " yet.",
                    f, new Rectangle(charRect.X, stage.Bottom + S(26), charRect.Width, S(20)), Theme.Muted, one);
            return;
        }

        if (info.Sprite != null)
        {
            // Whole-number zoom that fits both dimensions, clamped to 1..2; Math.Max(1, ...)
            // avoids dividing by a zero size. Example: a 228x160 stage with an 80x90 sprite gives
            // min(2, 1) = 1, and a 60x70 sprite gives min(3, 2) = 2. A sprite larger than the
            // stage still gets zoom 1 and spills over.
            int zoom = Math.Max(1, Math.Min(stage.Width / Math.Max(1, info.Sprite.Width), stage.Height / Math.Max(1, info.Sprite.Height)));
            if (zoom > 2) zoom = 2; // pixel art, so only ever a whole number
            int sw = info.Sprite.Width * zoom, sh = info.Sprite.Height * zoom;
            // Centred horizontally, with the feet 6 units above the stage bottom so they rest on
            // the shadow.
            Rectangle dst = new Rectangle(stage.X + (stage.Width - sw) / 2, stage.Bottom - sh - S(6), sw, sh);
            // The current modes are saved and restored afterwards, so nearest-neighbour sampling
            // does not carry into the text drawn next or into later paints.
            InterpolationMode im = g.InterpolationMode; PixelOffsetMode pm = g.PixelOffsetMode;
            // A half-pixel offset keeps nearest-neighbour pixels aligned with the destination grid
            // when the sprite is scaled by whole numbers.
            g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(info.Sprite, dst);
            g.InterpolationMode = im; g.PixelOffsetMode = pm;
        }
        else DrawSilhouette(g, stage);

        using (Font f = Theme.F(12.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, info.Name, f, new Rectangle(charRect.X, stage.Bottom + S(12), charRect.Width, S(24)), Color.White, one);
        string sub = "Lv. " + info.Level;
        // From 60 minutes up the time shows in whole hours (125 gives "2h played"), below that in
        // minutes, and at 0 or less not at all.
        if (info.Minutes >= 60) sub += "  ·  " + (info.Minutes / 60) + "h played";
        else if (info.Minutes > 0) sub += "  ·  " + info.Minutes + "m played";
        using (Font f = Theme.F(9f))
            TextRenderer.DrawText(g, sub, f, new Rectangle(charRect.X, stage.Bottom + S(38), charRect.Width, S(18)), Theme.Muted, one);
    }

    /// <summary>
    /// Placeholder figure in 40-alpha white: a 44-unit head circle whose bottom sits 4 units above
    /// a rounded 60x70 body that stands 8 units above the stage bottom.
    /// </summary>
    void DrawSilhouette(Graphics g, Rectangle stage)
    {
        float cx = stage.X + stage.Width / 2f, bottom = stage.Bottom - S(8);
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
        {
            g.FillEllipse(fill, cx - S(22), bottom - S(118), S(44), S(44));
            RectangleF body = new RectangleF(cx - S(30), bottom - S(70), S(60), S(70));
            using (GraphicsPath gp = Theme.Round(body, S(22))) g.FillPath(fill, gp);
        }
    }

    // The best character on the game that is on screen, loaded once per
    // server unless forced.
    void LoadCharacterAsync(bool force)
    {
        // The server and the key are copied before the thread starts, so a later switch or account
        // change does not alter what this request is for; the reply is checked against them.
        Game g = game;
        string key = Account.Key;
        // Signed out: nothing to load; the repaint shows the sign-in prompt.
        if (key == null) { charLoading = null; hero.Invalidate(); return; }
        // Already cached, even as null, and not forced: repaint only.
        if (!force && chars.ContainsKey(g.Key)) { hero.Invalidate(); return; }

        // A new ticket marks this as the newest request; the loading marker goes up before the
        // thread starts, so the first repaint already says loading.
        int ticket = ++charTicket;
        charLoading = g.Key;
        hero.Invalidate();

        new Thread(delegate()
        {
            CharInfo info = null; bool rejected = false, failed = false;
            try
            {
                // Runs on the worker. KeyRejectedException means the server no longer accepts the
                // key; any other failure is only remembered.
                Dictionary<string, object> j = Account.Character(key, g.Key);
                object c = Field(j, "character");
                if (c != null)
                {
                    // Missing fields convert to an empty name and a level or minutes of 0.
                    info = new CharInfo { Name = Convert.ToString(Field(c, "name")), Level = Convert.ToInt32(Field(c, "level")), Minutes = Convert.ToInt32(Field(c, "minutes")) };
                    string av = Convert.ToString(Field(c, "avatar"));
                    // The avatar path is resolved against the site root after stripping its
                    // leading slashes. A failed image fetch keeps the text details and leaves
                    // Sprite null, which paints a silhouette.
                    if (!string.IsNullOrEmpty(av))
                        try { info.Sprite = Program.GetImage("https://www.game-site.example/" + av.TrimStart('/')); } catch { }
                }
            }
            catch (KeyRejectedException) { rejected = true; }
            catch { failed = true; }

            Ui(delegate()
            {
                // Only the newest request's reply clears the marker; an older reply arriving later
                // leaves a newer request's marker in place.
                if (ticket == charTicket) charLoading = null;
                if (key != Account.Key) return; // signed out or changed account meanwhile
                // A rejected key signs the user out here on the UI thread and switches the top bar
                // back to the sign-in controls.
                if (rejected) { Account.Clear(); chars.Clear(); LayoutAccount(); }
                // A failure leaves nothing cached so the next switch retries it.
                else if (!failed) chars[g.Key] = info;
                // Repaints only if that server is still shown; otherwise the cached result is used
                // when it is picked.
                if (g == game) hero.Invalidate();
            });
        }) { IsBackground = true }.Start();
    }

    // ======= news + footer + status ====================================

    void BuildNews()
    {
        // Fills the window below the footer: y = TOP + HERO + ACTION = 464 units, height H minus
        // that = 196 units.
        newsArea.SetBounds(S(RAIL), S(TOP + HERO + ACTION), S(W - RAIL), S(H - TOP - HERO - ACTION));
        newsArea.BackColor = Theme.Ink;
        newsArea.MouseDown += DragWindow;

        newsTitle.Text = "NEWS & UPDATES"; // UseMnemonic=false: a raw "&" would vanish in the rendered Label
        newsTitle.UseMnemonic = false;
        newsTitle.Font = Theme.F(8.5f, FontStyle.Bold); newsTitle.ForeColor = Theme.Gold;
        newsTitle.SetBounds(S(28), S(14), S(300), S(20));

        StyleLink(allNews, "All news  ›");
        allNews.TextAlign = ContentAlignment.TopRight;
        // Two 309-unit news cards with 14 units between them make a 632-unit news panel. The "All
        // news" link is right-aligned to that panel's right edge: x = 28 + 632 - 150 = 510.
        int cardW = 309;
        allNews.SetBounds(S(28 + cardW * 2 + 14 - 150), S(14), S(150), S(20));
        allNews.LinkClicked += delegate { Program.Open("https://www.game-site.example/news.html"); };

        newsPanel.SetBounds(S(28), S(40), S(cardW * 2 + 14), newsArea.Height - S(52));
        // The votes card starts 28 units after the news panel (x = 28 + 646 = 674) and stretches
        // to 28 units from the right edge: 1012 - 56 - 646 = 310 units wide. Both heights leave 52
        // units for the title row and the bottom margin.
        votesCard.SetBounds(S(28 + cardW * 2 + 28), S(40),
            S(W - RAIL - 56) - S(cardW * 2 + 28), newsArea.Height - S(52));
        newsPanel.BackColor = Theme.Ink;
        // Placeholder that LoadNewsAsync clears when its answer arrives.
        newsPanel.Controls.Add(new Label { Text = "Loading news...", ForeColor = Theme.Dim, AutoSize = true, Location = new Point(0, S(4)) });

        newsArea.Controls.AddRange(new Control[] { newsTitle, allNews, newsPanel, votesCard });
    }

    /// <summary>
    /// The visited colour equals the normal one, so links look the same after a click.
    /// </summary>
    static void StyleLink(LinkLabel l, string text)
    {
        l.Text = text; l.LinkColor = Theme.Orange; l.ActiveLinkColor = Theme.Gold; l.VisitedLinkColor = Theme.Orange;
        l.LinkBehavior = LinkBehavior.HoverUnderline; l.BackColor = Color.Transparent;
    }

    void BuildFooter()
    {
        // Between the hero and the news area, ACTION units tall.
        action.SetBounds(S(RAIL), S(TOP + HERO), S(W - RAIL), S(ACTION));
        action.BackColor = Theme.Black;
        action.MouseDown += DragWindow;
        action.Paint += delegate(object s, PaintEventArgs e)
        {
            using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, action.Height - 1, action.Width, action.Height - 1);
        };

        play.SetBounds(S(28), S(14), S(230), S(56));
        play.Click += delegate { PlayClicked(); };

        menuButton.BackColor = Theme.Black; menuButton.HoverBack = Theme.Ink3;
        menuButton.SetBounds(S(266), S(14), S(48), S(56));
        // Opens the menu just below the button's bottom-left corner.
        menuButton.Click += delegate { menu.Show(menuButton, new Point(0, menuButton.Height), ToolStripDropDownDirection.BelowRight); };

        status.Font = Theme.F(11.5f, FontStyle.Bold); status.ForeColor = Theme.OnDark;
        // Plain text; an ampersand in a status would otherwise be taken as a mnemonic marker.
        status.UseMnemonic = false; // version numbers have no markup meaning
        status.SetBounds(S(336), S(14), S(648), S(24));
        status.MouseDown += DragWindow;
        detail.ForeColor = Theme.Muted; detail.AutoEllipsis = true; detail.UseMnemonic = false;
        detail.SetBounds(S(336), S(40), S(648), S(20));
        detail.MouseDown += DragWindow;

        // Bar, path box and browse button share the space under the status line with detail.
        // ShowView decides which show: the bar only while busy, the box and button only when not
        // installed, and detail whenever the box is hidden.
        bar.SetBounds(S(336), S(64), S(648), S(7)); bar.Visible = false;
        pathBox.Font = Theme.F(10f); pathBox.BackColor = Theme.Ink2; pathBox.ForeColor = Theme.OnDark;
        pathBox.BorderStyle = BorderStyle.FixedSingle;
        // The path box is 648 - 116 = 532 units wide; browse sits at 336 + 648 - 106 = 878 with
        // 106 units of width, 10 units to the right of the box.
        pathBox.SetBounds(S(336), S(42), S(648) - S(116), S(28)); pathBox.Visible = false;
        // Typed text is stored only while the shown server is in NotInstalled mode, the only mode
        // in which the box is visible.
        pathBox.TextChanged += delegate { if (views[game].Mode == Mode.NotInstalled) views[game].InstallDir = pathBox.Text; };
        browse.Text = "Browse..."; browse.FlatStyle = FlatStyle.Flat; browse.BackColor = Theme.Ink2; browse.ForeColor = Theme.OnDark;
        browse.UseVisualStyleBackColor = false; browse.Cursor = Cursors.Hand; browse.FlatAppearance.BorderColor = Theme.Line;
        browse.FlatAppearance.MouseOverBackColor = Theme.Ink3;
        browse.SetBounds(S(336) + S(648) - S(106), S(41), S(106), S(30)); browse.Visible = false;
        browse.Click += delegate { ChooseFolder(); };

        // Repair reruns the updater with a fresh CRC of every file and downloads at once; it does
        // nothing while busy or when the server is not installed.
        miRepair = new ToolStripMenuItem("Repair game files", null, delegate { if (!busy && game.Installed != null) StartUpdate(game, true, true); });
        miFolder = new ToolStripMenuItem("Open game folder", null, delegate { string d = game.Installed; if (d != null) Program.Open(d); });
        miUninstall = new ToolStripMenuItem("Uninstall...", null, delegate { UninstallClicked(); });
        ToolStripMenuItem miGuide = new ToolStripMenuItem("Install guide / help", null, delegate { Program.Open("https://www.game-site.example/download.html"); });
        ToolStripMenuItem miAbout = new ToolStripMenuItem("About", null, delegate
        {
            // Shows the launcher version as major.minor, then each server's install folder.
            StringBuilder st = new StringBuilder("DraraLio Launcher " + Assembly.GetExecutingAssembly().GetName().Version.ToString(2) + "\n\n");
            foreach (Game g in Game.All) st.Append(g.Name + ": " + (g.Installed ?? "not installed") + "\n");
            st.Append("\nhttps://www.game-site.example/");
            MessageBox.Show(this, st.ToString(), "DraraLio Launcher");
        });
        ToolStripMenuItem miSignOut = new ToolStripMenuItem("Sign out", null, delegate { SignOut(); });
        menu.Items.AddRange(new ToolStripItem[] { miRepair, miFolder, miGuide, new ToolStripSeparator(), miSignOut, miUninstall, miAbout });
        // Texts and enabled states are recomputed on every opening, because the shown server, the
        // sign-in and the busy flag can all change between openings.
        menu.Opening += delegate
        {
            string who = Account.Key != null ? Account.Name : null;
            miSignOut.Visible = Account.Key != null;
            miSignOut.Text = "Sign out" + (string.IsNullOrEmpty(who) ? "" : " (" + who + ")");
            bool installed = game.Installed != null;
            miRepair.Text = "Repair " + game.Key + " game files"; miUninstall.Text = "Uninstall " + game.Name + "...";
            // Repair and uninstall need the server installed and no run going; opening the folder
            // only needs it installed.
            miRepair.Enabled = miUninstall.Enabled = installed && !busy;
            miFolder.Enabled = installed;
        };

        action.Controls.AddRange(new Control[] { status, detail, bar, pathBox, browse, menuButton, play });
    }

    /// <summary>
    /// Assigned in BuildFooter; the Opening handler reads them to retitle and enable the items.
    /// </summary>
    ToolStripMenuItem miRepair, miFolder, miUninstall;

    // ======= thread-safe UI updates =====================================

    void Ui(Action a) { if (!closing && IsHandleCreated) try { BeginInvoke(a); } catch { } }
    /// <summary>
    /// Worker-safe status text. On the UI thread it is stored in that server's View, and it reaches
    /// the labels only if that server is shown. Ui queues it with BeginInvoke, ignores BeginInvoke
    /// errors, and drops it once closing is set or before the handle exists.
    /// </summary>
    void Status(Game g, string s, string d)
    {
        Ui(delegate { View v = views[g]; v.Status = s; v.Detail = d; if (g == game) { status.Text = s; detail.Text = d; } });
    }
    /// <summary>
    /// Same pattern for the bar fraction.
    /// </summary>
    void Progress(Game g, double f)
    {
        Ui(delegate { views[g].Progress = f; if (g == game) bar.Value = f; });
    }
    /// <summary>
    /// Mode and caption change together, and ShowView then refreshes the whole footer and the rail
    /// tab states.
    /// </summary>
    void SetMode(Game g, Mode m, string button)
    {
        Ui(delegate { View v = views[g]; v.Mode = m; v.Button = button; if (g == game) ShowView(); });
    }

    /// <summary>
    /// Rebuilds the footer and the rail states from views[game] alone. Callers change a View and
    /// then call this, which is how switching servers restores a background server's progress.
    /// </summary>
    void ShowView()
    {
        View v = views[game];
        status.Text = v.Status; detail.Text = v.Detail;
        play.Text = v.Button; play.Enabled = v.Mode != Mode.Busy;
        bar.Visible = v.Mode == Mode.Busy; bar.Value = v.Progress;
        bool showPath = v.Mode == Mode.NotInstalled;
        // Writes the box only when its text differs, so TextChanged does not fire for an unchanged
        // value.
        if (showPath && pathBox.Text != v.InstallDir) pathBox.Text = v.InstallDir;
        pathBox.Visible = browse.Visible = showPath;
        detail.Visible = !showPath;
        foreach (KeyValuePair<Game, RailTab> kv in tabs)
        {
            kv.Value.Selected = kv.Key == game;
            // While busy, only the current server's tab stays enabled.
            kv.Value.Enabled = !busy || kv.Key == game;
            kv.Value.Invalidate();
        }
    }

    // ======= switching servers ==========================================

    void SelectGame(Game g)
    {
        // Order: remember the choice, repaint the hero, start or reuse the character load, then
        // decide the footer.
        game = g;
        SaveLastGame(g);
        hero.Invalidate();
        ShowStatus();
        LoadCharacterAsync(false);
        View v = views[g];
        // An installed server is checked once per session unless a run is already going;
        // StartUpdate then drives the footer, so ShowView is skipped. A server that is not
        // installed shows the folder prompt, unless it is the one a run works on, whose Busy view
        // is kept.
        if (g.Installed != null)
        {
            if (!v.Checked && !busy) { StartUpdate(g, false, false); return; }
        }
        else if (busyGame != g)
        {
            ShowNotInstalled(g);
        }
        ShowView();
    }

    // ======= startup ====================================================

    void OnStart()
    {
        // News, votes and status each load on a background thread; the timer then refreshes status
        // and votes every minute.
        LoadNewsAsync();
        LoadVotesAsync();
        LoadStatusAsync();
        statusTimer.Interval = 60000; statusTimer.Tick += delegate { LoadStatusAsync(); LoadVotesAsync(); }; statusTimer.Start();
        ShowView();
        // ask for a sign-in once the window is up
        if (Account.Key == null) BeginInvoke((MethodInvoker)SignIn);
        // busy goes up before the self-update thread starts, so rail clicks and StartUpdate wait
        // until it ends; meanwhile the shown server displays a wait state.
        busy = true;
        Status(game, "Starting...", "");
        SetMode(game, Mode.Busy, "PLEASE WAIT");
        new Thread(delegate()
        {
            bool restarting = false;
            // Any exception from the self-update is ignored, and start-up goes on with the running
            // exe.
            try { restarting = SelfUpdate(); } catch { }
            busy = false;
            // When a new exe was started, SelfUpdate has already queued this window's close, so
            // nothing more is done here.
            if (restarting) return;

            Ui(delegate
            {
                // /install: from the website runs a first-time install of that server only
                foreach (Game g in Game.All)
                {
                    // Looks for "/install:<key>=<dir>" for each server in order. The first server
                    // that has one and is not installed is selected, and its install starts with
                    // that folder, which BeginInstall still validates. Without a match, the
                    // remembered or chosen server is selected, which starts its update check.
                    string dir = Program.Arg(args, "/install:" + g.Key + "=");
                    if (dir != null && g.Installed == null) { game = g; views[g].InstallDir = dir; SelectGame(g); BeginInstall(g); return; }
                }
                SelectGame(game);
            });
        }) { IsBackground = true }.Start();
    }

    // The launcher exe is updated like any file, except that Windows will
    // not overwrite it while it runs: rename the old one out of the way and
    // start the new one.
    bool SelfUpdate()
    {
        // Only the copy at Program.HomeExe updates itself; a copy run from anywhere else returns
        // false and starts normally.
        if (!string.Equals(self, Program.HomeExe, StringComparison.OrdinalIgnoreCase)) return false;

        // The current ticks go into the query string, so every request has a new address and a
        // cached old list is not served.
        string text = Program.Get("https://www.game-site.example/files/launcher/manifest.txt?t=" + DateTime.UtcNow.Ticks);

        string v; ManifestEntry me = null;
        // The last entry with that name wins if it repeats; no entry means no self-update.
        foreach (ManifestEntry e in ParseManifest(text, out v)) if (string.Equals(e.Path, "ZallaRio.exe", StringComparison.OrdinalIgnoreCase)) me = e;
        if (me == null) return false;

        // Sizes are compared first, so the exe's CRC is computed only when the sizes match.
        if (new FileInfo(self).Length == me.Size && Crc32.OfFile(self) == me.Crc) return false;

        Status(game, "Updating the launcher...", v ?? "");
        string part = self + ".part";
        // Downloads next to the running exe with the same retry and CRC checks as game files;
        // progress is shown on the current server's bar.
        DownloadTo("https://www.game-site.example/files/launcher/", me, part, got => Progress(game, (double)got / Math.Max(1L, me.Size)));

        // An earlier .old is removed first because File.Move fails when the destination exists.
        // The running exe is then renamed aside, and the new file takes its name.
        if (File.Exists(self + ".old")) File.Delete(self + ".old");
        File.Move(self, self + ".old");
        File.Move(part, self);
        // The new process gets /updated and /select:<key>, so it opens the same server; the
        // constructor reads /select:.
        Process.Start(new ProcessStartInfo(self, "/updated /select:" + game.Key) { WorkingDirectory = Program.Home });
        // busy is cleared before Close, so FormClosing does not ask about a running download.
        Ui(delegate { busy = false; closing = true; Close(); });
        return true;
    }

    // ======= install and update =========================================

    void ShowNotInstalled(Game g)
    {
        // Resets the view to the install prompt with an empty bar; InstallDir is left as it was,
        // so a chosen folder survives.
        View v = views[g];
        v.Mode = Mode.NotInstalled;
        v.Button = "INSTALL";
        v.Progress = 0;
        v.Status = "Install " + g.Name + "  (" + g.SizeHint + "). Game files go to:";
        v.Detail = "";
        if (g == game) ShowView();
    }

    void ChooseFolder()
    {
        // The server and its View are captured first; the dialog is modal, and its result applies
        // to that server.
        Game g = game; View v = views[g];
        using (FolderBrowserDialog d = new FolderBrowserDialog())
        {
            d.Description = "Choose where to install " + g.Name + ". A \"" + Path.GetFileName(g.DefaultDir) + "\" folder is made inside it if it is not empty.";
            string p = v.InstallDir;
            while (!string.IsNullOrEmpty(p) && !Directory.Exists(p)) p = Path.GetDirectoryName(p);
            d.SelectedPath = string.IsNullOrEmpty(p) ? "C:\\" : p;
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // The picked folder goes through Installer.ResolveTarget, the same step BeginInstall
            // applies to a typed path.
            v.InstallDir = Installer.ResolveTarget(g, d.SelectedPath);
        }
        string dir = v.InstallDir;
        // Only a notice; the chosen folder under Program Files is kept.
        if (dir.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase) ||
            dir.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringComparison.OrdinalIgnoreCase))
            MessageBox.Show(this, "Program Files needs administrator rights for every update. A folder like C:\\Games works better.", "DraraLio Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
        ShowNotInstalled(g);
    }

    void PlayClicked()
    {
        // Busy falls through every branch and does nothing. NotInstalled installs, Ready starts
        // the game, and UpdateAvailable or Failed downloads.
        Mode m = views[game].Mode;
        if (m == Mode.NotInstalled) { BeginInstall(game); return; }
        if (m == Mode.Ready) { StartGame(game); return; }
        if (m == Mode.UpdateAvailable || m == Mode.Failed) StartUpdate(game, false, true);
    }

    void BeginInstall(Game g)
    {
        // Surrounding spaces and quotes are stripped from the typed path.
        string dir = (views[g].InstallDir ?? "").Trim().Trim('"');
        bool rooted = false;
        // Accepts only a rooted path longer than two characters whose second character is a colon.
        // "C:\Games" passes; "C:", UNC paths and relative paths do not; a path that makes
        // IsPathRooted throw counts as not rooted.
        try { rooted = dir.Length > 2 && Path.IsPathRooted(dir) && dir[1] == ':'; } catch { }
        if (!rooted)
        {
            MessageBox.Show(this, "Enter a full folder path, for example " + g.DefaultDir + ", or use Browse.", "DraraLio Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // v83 and v95 need their own folders. A second server pointed at the
        // first one's folder would reuse its files and start the wrong client.
        string target;
        try { target = Installer.ResolveTarget(g, dir); }
        catch (Exception ex) { MessageBox.Show(this, "That folder path is not valid: " + ex.Message, "DraraLio Launcher"); return; }
        foreach (Game other in Game.All)
        {
            // Refuses a target that already holds another server's exe, or that equals another
            // server's installed folder after both are trimmed of trailing backslashes and
            // compared case-insensitively.
            if (other == g || (!other.HasExe(target) && !(other.Installed != null &&
                string.Equals(Path.GetFullPath(other.Installed).TrimEnd('\\'), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))))
                continue;
            MessageBox.Show(this, target + " is the " + other.Name + " folder. v83 and v95 need separate folders.",
                "DraraLio Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A failure to prepare the folder shows the reason and returns to the install prompt.
        try { Installer.InstallGame(g, target); }
        catch (Exception e)
        {
            MessageBox.Show(this, "Could not install to " + target + ":\n" + e.Message + "\n\nChoose another folder, for example C:\\Games.", "DraraLio Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            ShowNotInstalled(g);
            return;
        }
        // download = true, so a new install starts downloading right away instead of stopping
        // after the check.
        StartUpdate(g, false, true);
    }

    void UninstallClicked()
    {
        // Ignored while busy or when the shown server is not installed; a false result from
        // UninstallGame leaves everything as it was.
        if (busy || game.Installed == null) return;
        if (!Installer.UninstallGame(self, game, false, this)) return;
        // close the launcher once no server is left installed
        bool any = false;
        // The launcher closes once no server is installed.
        foreach (Game g in Game.All) if (g.Installed != null) any = true;
        if (!any) { Close(); return; }
        // A fresh View (default folder, Checked false) makes the install prompt start clean;
        // SelectGame then shows it.
        views[game] = new View { InstallDir = game.DefaultDir };
        SelectGame(game);
    }

    void StartGame(Game g)
    {
        // Both the start exe and the game exe must exist. The start exe is checked first, the
        // first missing one is named in the warning, and nothing starts.
        string dir = g.Installed;
        string exe = dir == null ? null : Path.Combine(dir, g.StartExe);
        string missing = exe == null || !File.Exists(exe) ? g.StartExe
            : !File.Exists(Path.Combine(dir, g.GameExe)) ? g.GameExe : null;
        if (missing != null)
        {
            MessageBox.Show(this, missing + " is missing. Windows Defender often removes it by mistake.\n\n" +
                "Add an exclusion for " + (dir ?? g.DefaultDir) + " (see the install guide on the website), then use Repair in the menu.",
                "DraraLio Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // Servers with token login get a one-time token for the signed-in
            // account, or ask for a login when there is none.
            string args = "";
            // With a saved key, a token is fetched. A rejected key signs the user out and falls
            // through to the login dialog; any other error shows its message and stops. The dialog
            // supplies a token, and cancelling it stops the start.
            if (g.TokenLogin)
            {
                string token = null, key = Account.Key;
                if (key != null)
                {
                    // Wait cursor during the blocking call; finally restores it on every path.
                    Cursor = Cursors.WaitCursor;
                    try { token = Account.TokenWithKey(key, g.Key); }
                    catch (KeyRejectedException) { Account.Clear(); }
                    catch (Exception e) { Cursor = Cursors.Default; MessageBox.Show(this, e.Message, "DraraLio Launcher"); return; }
                    finally { Cursor = Cursors.Default; }
                }
                if (token == null)
                    using (LoginDialog login = new LoginDialog(g)) { if (login.ShowDialog(this) != DialogResult.OK) return; token = login.Token; }
                // TokenArgs is a format string: {0} gets Account.LastName, or Account.Name when
                // that is null, and {1} gets the token.
                args = string.Format(g.TokenArgs, Account.LastName ?? Account.Name, token);
            }
            // Shell execute from the game folder; the launcher closes once the process has
            // started.
            Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = dir, UseShellExecute = true });
            Close();
        }
        catch (Exception e) { MessageBox.Show(this, "Could not start the game: " + e.Message + "\n\nWindows Defender may have blocked it. See the install guide on the website.", "DraraLio Launcher"); }
    }

    // a member of a JSON object, or null
    static object Field(object o, string key)
    {
        // Objects read from JavaScriptSerializer come back as Dictionary<string, object>. Anything
        // else, including null or an array, gives null, so chained Field calls on missing data
        // return null instead of throwing.
        Dictionary<string, object> d = o as Dictionary<string, object>;
        object v; return d != null && d.TryGetValue(key, out v) ? v : null;
    }

    // ======= news + server status, both from the site ==================

    void LoadNewsAsync()
    {
        new Thread(delegate()
        {
            object json;
            // Any fetch or parse error replaces the placeholder with a connection message.
            try { json = new JavaScriptSerializer().DeserializeObject(Program.Get("https://www.game-site.example/api/news?limit=2")); }
            catch { Ui(delegate { newsPanel.Controls.Clear(); newsPanel.Controls.Add(new Label { Text = "Could not load the news. Check your internet connection.", ForeColor = Theme.Dim, AutoSize = true }); }); return; }

            Ui(delegate
            {
                newsPanel.Controls.Clear();
                int shown = 0;
                // Two equal columns with a 14-unit gap, each the full panel height.
                int pad = S(14), cardW = (newsPanel.Width - pad) / 2;

                // At most two cards are placed; the loop stops once two columns are filled.
                object[] items = Field(json, "items") as object[];
                if (items != null)
                {
                    int col = 0;
                    foreach (object it in items)
                    {
                        string date = ""; DateTime when;
                        // A date that parses is shown in local time in a fixed invariant
                        // month-day-year form; one that does not parse leaves the date blank.
                        if (DateTime.TryParse(Convert.ToString(Field(it, "created_at")), null, DateTimeStyles.RoundtripKind, out when)) date = when.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
                        // Missing fields become id 0 and empty strings.
                        NewsCard card = new NewsCard(Convert.ToInt32(Field(it, "id")), Convert.ToString(Field(it, "category")), date, Convert.ToString(Field(it, "title")), Convert.ToString(Field(it, "summary")));
                        if (col >= 2) break;
                        card.SetBounds(col * (cardW + pad), 0, cardW, newsPanel.Height);
                        newsPanel.Controls.Add(card); col++; shown++;
                    }
                }
                // Shown when the reply had no items array or an empty one.
                if (shown == 0) newsPanel.Controls.Add(new Label { Text = "No news yet.", ForeColor = Theme.Dim, AutoSize = true });
            });
        }) { IsBackground = true }.Start();
    }

    // ---- Recent votes ----------------------------------------------------
    // Polled together with the server status.
    void LoadVotesAsync()
    {
        new Thread(delegate()
        {
            object json = null;
            // Any fetch or parse error leaves json null.
            try { json = new JavaScriptSerializer().DeserializeObject(Program.Get("https://www.game-site.example/api/votes/recent?limit=4")); } catch { }
            Ui(delegate()
            {
                // On failure the last good rows stay on screen; the error text appears only if
                // nothing has ever loaded.
                if (json == null) {
                    if (votesCard.Rows.Count == 0) {
                        votesCard.Stats = "Could not load the votes.";
                        votesCard.Invalidate();
                    }
                    return;
                }
                // Missing counts default to 0, and the VP part appears only for a positive value.
                // Example: today 1, month 30, VP 5 gives "1 vote today · 30 this month · 5 VP per
                // vote".
                int today = Convert.ToInt32(Field(json, "today") ?? 0);
                int month = Convert.ToInt32(Field(json, "month") ?? 0);
                int vp    = Convert.ToInt32(Field(json, "rewardVp") ?? 0);
                votesCard.Stats = today + (today == 1 ? " vote" : " votes") + " today  ·  " +
                                  month + " this month" + (vp > 0 ? "  ·  " + vp + " VP per vote" : "");
                // Rows are replaced as a whole on each successful poll.
                votesCard.Rows.Clear();
                object[] items = Field(json, "items") as object[];
                if (items != null) {
                    foreach (object row in items) {
                        string name = Field(row, "name") as string;
                        object[] sites = Field(row, "sites") as object[];
                        // A vote row's 'at' is UTC.
                        DateTime when;
                        // "at" is read as UTC (assumed when unmarked) and kept in UTC for
                        // VotesCard.Ago; a value that does not parse gives an empty age.
                        string ago = DateTime.TryParse(Convert.ToString(Field(row, "at")), null,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when)
                            ? VotesCard.Ago(when) : "";
                        // An empty name becomes a placeholder with no level and world line. gm
                        // counts only when the field is a real boolean true. Site names are joined
                        // with " & ".
                        votesCard.Rows.Add(new VotesCard.Row {
                            Name  = string.IsNullOrEmpty(name) ? "A new player" : name,
                            Gm    = Field(row, "gm") is bool && (bool)Field(row, "gm"),
                            Info  = string.IsNullOrEmpty(name) ? "" : "Lv. " + Field(row, "level") + " " + Field(row, "world"),
                            Sites = sites == null ? "" : string.Join(" & ", Array.ConvertAll(sites, Convert.ToString)),
                            Ago   = ago,
                        });
                    }
                }
                votesCard.Invalidate();
            });
        }) { IsBackground = true }.Start();
    }

    // polled so it stays right while the launcher sits open
    void LoadStatusAsync()
    {
        new Thread(delegate()
        {
            object json = null;
            try { json = new JavaScriptSerializer().DeserializeObject(Program.Get("https://www.game-site.example/api/status")); } catch { }
            Ui(delegate
            {
                // Every server gets an entry: its part of the reply, or null when the request
                // failed or the field is missing. PaintHero shows null as Offline rather than
                // Checking.
                serverStatus.Clear();
                if (json != null) foreach (Game g in Game.All) serverStatus[g.Key] = Field(json, g.StatusField);
                else foreach (Game g in Game.All) serverStatus[g.Key] = null;
                ShowStatus();
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Status lives only in the hero paint, so showing it means repainting the hero.
    /// </summary>
    void ShowStatus() { hero.Invalidate(); }

    // What the updater does, for every server. download=false only checks and
    // stops at UPDATE; download=true is the button pressed (or a repair).
    void StartUpdate(Game g, bool repair, bool download)
    {
        // One run at a time across all servers. busy and busyGame are set before the worker
        // starts, and the finally clears them and refreshes the footer however Run ends.
        if (busy) return;
        busy = true; busyGame = g; SetMode(g, Mode.Busy, "CHECKING");
        new Thread(delegate() { try { Run(g, repair, download); } finally { busy = false; busyGame = null; Ui(ShowView); } }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Checks every file in the server's list against the folder. With download = false and files
    /// to fetch, it stops at UPDATE or INSTALL; otherwise it downloads the missing or changed
    /// files, records the result, and ends at PLAY. Errors end in Failed with RETRY.
    /// </summary>
    void Run(Game g, bool repair, bool download)
    {
        string dir = g.InstallDir;
        try
        {
            // An unset folder becomes the same Failed/RETRY state as any other error.
            if (dir == null) throw new InvalidOperationException(g.Name + " is not installed.");
            // Two servers never share one folder.
            foreach (Game other in Game.All)
            {
                if (other == g) continue;
                // The same separate-folder rule as BeginInstall, here comparing full paths on both
                // sides.
                if (!other.HasExe(dir) && !(other.InstallDir != null &&
                    string.Equals(Path.GetFullPath(dir).TrimEnd('\\'), Path.GetFullPath(other.InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                    continue;
                throw new InvalidOperationException(dir + " is the " + other.Name + " folder. v83 and v95 need separate folders: uninstall " + g.Name + " in the menu and install it again into its own folder.");
            }
            Status(g, repair ? "Checking all game files..." : "Checking for updates...", "");
            Progress(g, 0);

            string versionNote;
            // The current ticks go into the query string, so an old list is not served from a
            // cache.
            List<ManifestEntry> manifest = ParseManifest(Program.Get(g.BaseUrl + "manifest.txt?t=" + DateTime.UtcNow.Ticks), out versionNote);
            // The cached per-file record read from the folder; UpToDate updates it as files are
            // checked.
            Dictionary<string, string[]> have = LoadState(dir);
            // A missing game exe marks a first install, which changes only the texts and button
            // captions.
            bool firstInstall = !File.Exists(Path.Combine(dir, g.GameExe));
            List<ManifestEntry> todo = new List<ManifestEntry>();
            long todoBytes = 0, total = 0;

            for (int i = 0; i < manifest.Count; i++)
            {
                if (closing) return;
                ManifestEntry e = manifest[i];
                total += e.Size;
                Status(g, repair ? "Checking all game files..." : "Checking files...", e.Path);
                Progress(g, (double)(i + 1) / manifest.Count);
                if (!UpToDate(dir, e, have, repair)) { todo.Add(e); todoBytes += e.Size; }
            }
            SaveState(dir, have); // keep what was checked, however this run ends

            // A check-only run with work to do marks the server as checked for this session, so
            // SelectGame will not check it again, and shows the size with INSTALL or UPDATE.
            if (todo.Count > 0 && !download)
            {
                // Stop and wait for the player.
                Ui(delegate { views[g].Checked = true; });
                Progress(g, 0);
                // Example: 3 files of 1,572,864 bytes in all read "3 files, 1.5 MB."
                if (firstInstall) Status(g, "The install is not finished", FmtSize(todoBytes) + " left to download. Press INSTALL to continue.");
                else Status(g, "Update available" + (versionNote != null ? ": " + g.Key + " " + versionNote : ""), todo.Count + (todo.Count == 1 ? " file, " : " files, ") + FmtSize(todoBytes) + ". Press UPDATE to download it.");
                SetMode(g, Mode.UpdateAvailable, firstInstall ? "INSTALL" : "UPDATE");
                return;
            }

            if (todo.Count > 0)
            {
                string verb = firstInstall ? "Installing " + g.Key : "Downloading update";
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                // The download size plus 100 MB must be free on the folder's drive; 2 GB to fetch
                // needs 2 GB plus 100 MB free.
                if (drive.AvailableFreeSpace < todoBytes + 100L * 1048576) // 100 MB spare for .old replaces
                    throw new IOException("Not enough disk space: " + FmtSize(todoBytes) + " needed, " + FmtSize(drive.AvailableFreeSpace) + " free on " + Path.GetPathRoot(dir));

                SetMode(g, Mode.Busy, firstInstall ? "INSTALLING" : "UPDATING");
                // before sums the sizes of finished files, and each file's byte count is added to
                // it for the overall figure.
                Stopwatch clock = Stopwatch.StartNew(); long before = 0;
                for (int i = 0; i < todo.Count; i++)
                {
                    ManifestEntry e = todo[i];
                    Download(g, dir, e, got =>
                    {
                        long done = before + got;
                        // Average speed since the downloads began, with elapsed time floored at
                        // half a second, so early reports do not divide by almost nothing.
                        // Example: 30 MB done after 10 s is 3 MB/s; with 90 MB left the ETA is 30
                        // s.
                        double speed = done / Math.Max(0.5, clock.Elapsed.TotalSeconds);
                        string eta = speed > 0 ? Eta((todoBytes - done) / speed) : "";
                        Status(g, verb + "...  " + FmtSize(done) + " of " + FmtSize(todoBytes),
                            FmtSize((long)speed) + "/s" + (eta.Length > 0 ? ", " + eta + " left" : "") + "   ·   file " + (i + 1) + " of " + todo.Count + ": " + e.Path);
                        // An empty total counts as complete instead of dividing by zero.
                        Progress(g, todoBytes == 0 ? 1 : (double)done / todoBytes);
                    });
                    // Each finished file is recorded and the state written at once, so after an
                    // interrupted run the next check can accept it from the state without reading
                    // it again.
                    before += e.Size;
                    Remember(dir, have, e);
                    SaveState(dir, have);
                }
            }

            // total covers every listed file, not only the downloaded ones.
            Installer.SetInstalledInfo(g, total, versionNote);
            Progress(g, 1);
            Ui(delegate { views[g].Checked = true; });
            // The game exe is checked again after the downloads, because it can disappear after a
            // successful write.
            if (!File.Exists(Path.Combine(dir, g.GameExe))) throw new IOException(g.GameExe + " was removed right after the download, most likely by Windows Defender. Add an exclusion for " + dir + " (see Install guide in the menu), then press Retry.");
            // Example: version note "1.2" after updating 3 files reads "<key> version 1.2 · 3
            // files updated."
            Status(g, "Ready to play!", (versionNote != null ? g.Key + " version " + versionNote + "   ·   " : "") +
                (todo.Count == 0 ? (repair ? "All files checked, nothing was broken." : "Your game is up to date.") : (firstInstall ? "Installed. Have fun!" : todo.Count + (todo.Count == 1 ? " file" : " files") + " updated.")));
            SetMode(g, Mode.Ready, "PLAY");
        }
        catch (OperationCanceledException) { /* window closed */ }
        catch (Exception e)
        {
            // Any other failure, including the folder and disk-space checks, shows its message
            // with RETRY; PlayClicked treats Failed like an available update.
            Status(g, "Something went wrong", e.Message);
            SetMode(g, Mode.Failed, "RETRY");
        }
    }

    // ======= helpers ====================================================

    static string FmtSize(long b)
    {
        // GB with two decimals from 1 GiB up, otherwise MB with one decimal, using the current
        // culture's decimal sign. 1,610,612,736 bytes give "1.50 GB" and 52,428,800 give "50.0
        // MB".
        if (b >= 1048576L * 1024) return (b / (1048576.0 * 1024)).ToString("0.00") + " GB";
        return (b / 1048576.0).ToString("0.0") + " MB";
    }

    static string Eta(double secs)
    {
        // Empty for NaN, infinity or under a second. 75 gives "1 min 15 s" and 3725 gives "1 h 2
        // min".
        if (double.IsNaN(secs) || double.IsInfinity(secs) || secs < 1) return "";
        if (secs < 60) return (int)secs + " s";
        if (secs < 3600) return (int)(secs / 60) + " min " + ((int)secs % 60) + " s";
        return (int)(secs / 3600) + " h " + ((int)(secs / 60) % 60) + " min";
    }

    // A web-supplied path must stay inside the chosen folder.
    static string FullPath(string dir, string rel)
    {
        // The root ends in exactly one separator, so a sibling such as "Game2" cannot pass the
        // StartsWith check against "Game". Forward slashes become separators, GetFullPath resolves
        // ".." segments, and a result outside the root throws. Example: dir C:\Games\X with
        // "../Y/a.dll" resolves to C:\Games\Y\a.dll and is refused.
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Bad path in the update list: " + rel);
        return full;
    }

    // one line per file: "crc size path/in/the/game/folder"
    static List<ManifestEntry> ParseManifest(string text, out string version)
    {
        // Lines are trimmed, which also drops the carriage return of CRLF text. "#version " sets
        // the version note (the last one wins), "#keep " marks a path, and other "#" lines are
        // ignored.
        version = null;
        HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<ManifestEntry> list = new List<ManifestEntry>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("#version ")) version = line.Substring(9).Trim();
            else if (line.StartsWith("#keep ")) keep.Add(line.Substring(6).Trim());
            else if (line.StartsWith("#")) { /* comment */ }
            else
            {
                // Splits at most three ways, so the path may contain spaces: "a1b2c3d4 1024
                // data/My File.wz" gives a hex CRC, a decimal size and "data/My File.wz". Numbers
                // in the wrong format throw from Convert or Parse.
                string[] a = line.Split(new[] { ' ' }, 3);
                if (a.Length != 3) throw new InvalidDataException("Bad line in the update list: " + line);
                list.Add(new ManifestEntry { Crc = Convert.ToUInt32(a[0], 16), Size = long.Parse(a[1]), Path = a[2] });
            }
        }
        // Applied after all lines are read, so a #keep line may come before or after its file;
        // matching ignores case.
        foreach (ManifestEntry e in list) e.Keep = keep.Contains(e.Path);
        // An empty list throws instead of being treated as "nothing to do".
        if (list.Count == 0) throw new InvalidDataException("The update list is empty.");
        return list;
    }

    // .aether-state remembers size, write time and CRC of every checked file.
    static Dictionary<string, string[]> LoadState(string dir)
    {
        // One line per file: lower-case path|size|write ticks|CRC in hex, or "keep". Lines without
        // exactly four parts are skipped, and a missing file gives an empty map.
        Dictionary<string, string[]> map = new Dictionary<string, string[]>();
        string p = Path.Combine(dir, ".aether-state");
        if (!File.Exists(p)) return map;
        foreach (string line in File.ReadAllLines(p))
        {
            string[] a = line.Split('|');
            if (a.Length == 4) map[a[0]] = new[] { a[1], a[2], a[3] };
        }
        return map;
    }

    /// <summary>
    /// Rewrites the whole state file from the map in memory.
    /// </summary>
    static void SaveState(string dir, Dictionary<string, string[]> map)
    {
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string, string[]> kv in map) sb.Append(kv.Key).Append('|').Append(string.Join("|", kv.Value)).Append('\n');
        string p = Path.Combine(dir, ".aether-state");
        // The hidden attribute is cleared before writing and set again after, because
        // File.WriteAllText cannot open an existing hidden file. Any error is ignored; the next
        // run then checks the affected files again.
        try { if (File.Exists(p)) File.SetAttributes(p, FileAttributes.Normal); File.WriteAllText(p, sb.ToString()); File.SetAttributes(p, FileAttributes.Hidden); } catch { }
    }

    /// <summary>
    /// Records the file's actual size and write time with the expected CRC. DownloadTo already
    /// verified that CRC, so the file is not read again.
    /// </summary>
    static void Remember(string dir, Dictionary<string, string[]> state, ManifestEntry e)
    {
        FileInfo fi = new FileInfo(FullPath(dir, e.Path));
        state[e.Path.ToLowerInvariant()] = new[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), e.Crc.ToString("x8") };
    }

    // #keep files only need to exist. Others need the right size, then either
    // the remembered size, write time and CRC (not on a repair) or a fresh CRC.
    static bool UpToDate(string dir, ManifestEntry e, Dictionary<string, string[]> state, bool repair)
    {
        // Every branch resolves through FullPath first, so a manifest path that leaves the folder
        // throws here.
        string p = FullPath(dir, e.Path);
        FileInfo fi = new FileInfo(p);

        // A #keep file that exists is accepted whatever its contents, and its state gets "keep"
        // instead of a CRC. A missing #keep file falls through and is downloaded.
        if (e.Keep && fi.Exists) { state[e.Path.ToLowerInvariant()] = new[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), "keep" }; return true; }
        // Missing or wrong size means download, with no CRC computed.
        if (!fi.Exists || fi.Length != e.Size) return false;

        string key = e.Path.ToLowerInvariant(); string[] old;
        // Unless repairing, a state entry that matches the current size and write time is trusted,
        // and the answer is whether its stored CRC equals the list's. A stored "keep" never equals
        // a hex CRC, so a file that lost its keep mark is fetched.
        if (!repair && state.TryGetValue(key, out old) && old[0] == fi.Length.ToString() && old[1] == fi.LastWriteTimeUtc.Ticks.ToString())
            return old[2] == e.Crc.ToString("x8");

        // Otherwise the file is read in full; the fresh CRC goes into the state even when it does
        // not match.
        uint crc = Crc32.OfFile(p);
        state[key] = new[] { fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), crc.ToString("x8") };
        return crc == e.Crc;
    }

    // Downloads next to the file, then swaps it in. A file in use can often
    // be renamed even when it cannot be deleted.
    void Download(Game g, string dir, ManifestEntry e, Action<long> progress)
    {
        // Ensures the target's folder exists; the part file sits next to the target.
        string target = FullPath(dir, e.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string part = target + ".part";
        DownloadTo(g.BaseUrl, e, part, progress);
        try
        {
            // The old file is deleted; if that fails because it is locked or protected, it is
            // renamed to .old (after removing any earlier .old), and then the new file takes its
            // place.
            if (File.Exists(target))
            {
                try { File.Delete(target); }
                catch (UnauthorizedAccessException) { TryDel(target + ".old"); File.Move(target, target + ".old"); }
                catch (IOException) { TryDel(target + ".old"); File.Move(target, target + ".old"); }
            }
            File.Move(part, target);
        }
        catch (Exception ex)
        {
            // Any failure while swapping removes the part and is reported as the file being in
            // use; Run turns this into Failed/RETRY.
            TryDel(part);
            throw new IOException(e.Path + " is in use. Close the game (and Magpie) and press Retry.", ex);
        }
    }

    /// <summary>
    /// Best-effort delete; errors are ignored.
    /// </summary>
    static void TryDel(string f)
    {
        try { if (File.Exists(f)) File.Delete(f); } catch { }
    }

    // Up to 8 tries, resuming the part file where the server allows it, and
    // checking size and CRC at the end.
    void DownloadTo(string baseUrl, ManifestEntry e, string part, Action<long> progress)
    {
        Exception last = null;
        // Starts clean: a part left over from an earlier run is removed, so resuming only happens
        // between attempts within this call.
        TryDel(part);
        for (int attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A part already as large as the whole file is discarded and fetched again.
                if (have >= e.Size) { TryDel(part); have = 0; }
                // The CRC goes into the query string, so a changed file gets a new address.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + EscapePath(e.Path) + "?v=" + e.Crc.ToString("x8"));
                req.UserAgent = "ZallaRio/2.0";
                req.Timeout = 30000;
                req.ReadWriteTimeout = 60000;
                // Asks only for the bytes from "have" onward. If the server sends the whole file
                // instead (any status but 206), OpenPart truncates the part.
                if (have > 0) req.AddRange(have);

                // A new CRC for each attempt; OpenPart feeds it the bytes kept on disk.
                Crc32 crc = new Crc32();
                long got = 0;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream input = resp.GetResponseStream())
                using (FileStream output = OpenPart(part, have, resp.StatusCode == HttpStatusCode.PartialContent, crc, ref got))
                {
                    byte[] buf = new byte[65536];
                    int n; long reported = 0;
                    while ((n = input.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Checked once per chunk, so closing the window stops the download within
                        // one 64 KB read.
                        if (closing) throw new OperationCanceledException();
                        output.Write(buf, 0, n);
                        crc.Update(buf, 0, n);
                        got += n;
                        // Reports about every 512 KB, plus once after the loop.
                        if (got - reported > 524288) { progress(got); reported = got; }
                    }
                }
                progress(got);
                // Wrong size or CRC deletes the part and throws; the catch below retries it like a
                // network error.
                if (got != e.Size || crc.Value != e.Crc)
                {
                    TryDel(part);
                    throw new InvalidDataException("The download of " + e.Path + " was damaged.");
                }
                return;
            }
            catch (OperationCanceledException) { TryDel(part); throw; }
            catch (Exception ex)
            {
                last = ex;
                // A write-permission error stops at once. Any other error waits 2, 4, 6, 8, then
                // 10 seconds for each later attempt before trying again.
                if (ex is UnauthorizedAccessException)
                {
                    TryDel(part);
                    throw new IOException("Can't write " + part + ": " + ex.Message, ex);
                }
                Thread.Sleep(2000 * Math.Min(attempt + 1, 5));
            }
        }
        // After eight failed attempts, the last error is reported.
        TryDel(part);
        throw new IOException("Could not download " + e.Path + ": " + last.Message, last);
    }

    // Appends to the part file when the server sent only the rest of it; the
    // CRC then first takes in the bytes already on disk.
    static FileStream OpenPart(string part, long have, bool partial, Crc32 crc, ref long got)
    {
        // Resumes only when bytes exist and the server answered 206. The existing bytes go through
        // the CRC and count in got, so the final size and CRC checks cover the whole file.
        // Otherwise FileMode.Create truncates the part and starts from zero.
        if (have > 0 && partial)
        {
            using (FileStream old = new FileStream(part, FileMode.Open, FileAccess.Read))
            {
                byte[] buf = new byte[65536];
                int n;
                while ((n = old.Read(buf, 0, buf.Length)) > 0) crc.Update(buf, 0, n);
            }
            got = have;
            return new FileStream(part, FileMode.Append, FileAccess.Write);
        }
        got = 0;
        return new FileStream(part, FileMode.Create, FileAccess.Write);
    }

    static string EscapePath(string rel)
    {
        // Escapes each segment but keeps the slashes, so "data/My File.wz" becomes
        // "data/My%20File.wz".
        string[] parts = rel.Split('/');
        for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
        return string.Join("/", parts);
    }
}
