// One test for each job of the launcher, through its own code as the program joins it, against
// the site stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class JobTests
{
    public JobTests() { Help.CleanRegistry(); }

    static object Field(object json, string name) { return ((Dictionary<string, object>)json)[name]; }

    [Fact]
    public void Start_shows_the_chosen_server_else_the_last_one_else_v83_unless_only_v95_is_installed()
    {
        LauncherForm form = Help.Form("/SELECT:v95");
        Assert.Same(Game.V95, Help.Get<Game>(form, "game"));
        Assert.Equal(2, Help.Get<Canvas>(form, "rail").Controls.OfType<RailTab>().Count());
        Assert.Same(Game.V83, Help.Get<Game>(Help.Form(), "game"));
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\DraraLio\\Launcher")) k.SetValue("LastServer", "v95");
        Assert.Same(Game.V95, Help.Get<Game>(Help.Form(), "game"));
        Help.CleanRegistry();
        Installer.InstallGame(Game.V95, Help.TempDir());
        Assert.Same(Game.V95, Help.Get<Game>(Help.Form(), "game"));
    }

    [Fact]
    public void Server_status_is_read_for_each_server()
    {
        LauncherForm form = Help.Form();
        Help.Call(form, "LoadStatusAsync");
        Dictionary<string, object> status = Help.Get<Dictionary<string, object>>(form, "serverStatus");
        Help.Until(() => status.Count == 2);
        Assert.Equal(true, Field(status["v83"], "online"));
        Assert.Equal(57, Field(status["v83"], "players"));
        Assert.Equal(false, Field(status["v95"], "online"));
    }

    [Fact]
    public void News_shows_two_cards_that_open_their_article()
    {
        LauncherForm form = Help.Form();
        Panel news = Help.Get<Panel>(form, "newsPanel");
        Help.Call(form, "LoadNewsAsync");
        Help.Until(() => news.Controls.OfType<NewsCard>().Any());
        NewsCard[] cards = news.Controls.OfType<NewsCard>().ToArray();
        Assert.Equal(2, cards.Length);
        Assert.Equal("Winter event is live", Help.Get<string>(cards[0], "title"));
        Func<string> opened = Help.Opened();
        Help.Call(cards[1], "OnClick", EventArgs.Empty);
        Help.Until(() => opened().Contains("https://www.game-site.example/news.html?id=11"));
    }

    [Fact]
    public void Recent_votes_fill_the_votes_card_that_opens_the_rewards_page()
    {
        LauncherForm form = Help.Form();
        VotesCard card = Help.Get<VotesCard>(form, "votesCard");
        Help.Call(form, "LoadVotesAsync");
        Help.Until(() => card.Rows.Count > 0);
        Assert.Equal(4, card.Rows.Count);
        Assert.Matches(@"^\d+ votes? today  ·  [1-9]\d* this month  ·  2 VP per vote$", card.Stats);
        Assert.Equal("Gtop100 & TopG", card.Rows[0].Sites);
        Assert.Equal("14m ago", card.Rows[0].Ago);
        Assert.Equal("A new player", card.Rows[2].Name);
        Assert.True(card.Rows[1].Gm);
        Func<string> opened = Help.Opened();
        Help.Call(card, "OnClick", EventArgs.Empty);
        Help.Until(() => opened().Contains("https://www.launcher-site.example/account.html#rewards"));
    }

    [Fact]
    public void Sign_in_asks_for_both_fields_shows_the_sites_refusal_and_stores_the_key()
    {
        using (LoginDialog dialog = new LoginDialog())
        {
            Assert.NotEqual(IntPtr.Zero, dialog.Handle);
            Label error = Help.Get<Label>(dialog, "error");
            Help.Call(dialog, "TryLogin");
            Assert.Equal("Enter your username and password.", error.Text);
            Help.Get<TextBox>(dialog, "user").Text = " mirabel ";
            Help.Get<TextBox>(dialog, "pass").Text = "wrong";
            Help.Call(dialog, "TryLogin");
            Help.Until(() => error.Text != "Logging in...");
            Assert.Equal("Wrong username or password.", error.Text);
            Assert.Null(Account.Key);
            Help.Get<TextBox>(dialog, "pass").Text = "leaf-and-bow";
            Help.Call(dialog, "TryLogin");
            Help.Until(() => dialog.Token != null);
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
        }
        Assert.Equal(64, Account.Key.Length);
        Assert.Equal("Mirabel", Account.Name);
    }

    [Fact]
    public void Sign_out_clears_the_key_here_and_ends_it_on_the_site()
    {
        Account.SignIn("Mirabel", "leaf-and-bow");
        string key = Account.Key;
        Help.Call(Help.Form(), "SignOut");
        Assert.Null(Account.Key);
        Assert.Equal("Mirabel", Account.Name);
        Help.Until(delegate
        {
            try { Account.Character(key, "v83"); return false; }
            catch (KeyRejectedException) { return true; }
        });
    }

    [Fact]
    public void Character_card_loads_the_shown_servers_character_and_a_rejected_key_signs_out()
    {
        Account.SignIn("Mirabel", "leaf-and-bow");
        LauncherForm form = Help.Form();
        System.Collections.IDictionary chars = Help.Get<System.Collections.IDictionary>(form, "chars");
        Help.Call(form, "LoadCharacterAsync", true);
        Help.Until(() => chars.Contains("v83"));
        object info = chars["v83"];
        Assert.Equal("MiraBow", Help.Get<string>(info, "Name"));
        Assert.Equal(87, Help.Get<int>(info, "Level"));
        Assert.Equal(5423, Help.Get<int>(info, "Minutes"));
        Assert.NotNull(Help.Get<System.Drawing.Image>(info, "Sprite"));

        Account.Save("Mirabel", new string('a', 64));
        Help.Call(form, "LoadCharacterAsync", true);
        Help.Until(() => Account.Key == null);
    }

    [Fact]
    public void Switching_server_selects_its_tab_and_is_remembered()
    {
        LauncherForm form = Help.Form();
        Help.Call(form, "SelectGame", Game.V95);
        Assert.Same(Game.V95, Help.Get<Game>(form, "game"));
        Dictionary<Game, RailTab> tabs = Help.Get<Dictionary<Game, RailTab>>(form, "tabs");
        Assert.True(tabs[Game.V95].Selected);
        Assert.False(tabs[Game.V83].Selected);
        Assert.Same(Game.V95, Help.Get<Game>(Help.Form(), "game"));
    }

    [Fact]
    public void Install_downloads_every_file_and_refuses_the_other_servers_folder()
    {
        string dir = Help.Install(Game.V83);
        foreach (string f in new[] { "DraraLio83.exe", "Client83.exe" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(Help.Stubs, "out/client.exe")), File.ReadAllBytes(Path.Combine(dir, f)));
        Assert.Equal(300000, new FileInfo(Path.Combine(dir, "Data/World.dat")).Length);
        Assert.Contains("data/world.dat|300000|", File.ReadAllText(Path.Combine(dir, ".aether-state")));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Game.V83.RegKey)) Assert.Equal("83.4", k.GetValue("Version"));

        Installer.InstallGame(Game.V95, dir);
        Help.Call(Help.Form(), "Run", Game.V95, false, true);
        Assert.False(File.Exists(Path.Combine(dir, "Client95.exe")));
    }

    [Fact]
    public void Update_waits_for_the_player_then_downloads_only_what_changed()
    {
        string dir = Help.Install(Game.V83);
        string world = Path.Combine(dir, "Data/World.dat"), exe = Path.Combine(dir, "Client83.exe");
        DateTime exeTime = File.GetLastWriteTimeUtc(exe);
        File.WriteAllBytes(world, new byte[300000]);
        LauncherForm form = Help.Form();
        Help.Call(form, "Run", Game.V83, false, false);
        Assert.Equal(0, File.ReadAllBytes(world)[0]);
        Help.Call(form, "Run", Game.V83, false, true);
        Assert.Equal((byte)'w', File.ReadAllBytes(world)[0]);
        Assert.Equal(exeTime, File.GetLastWriteTimeUtc(exe));
    }

    [Fact]
    public void Repair_reads_every_file_again_where_an_update_trusts_the_cache()
    {
        string dir = Help.Install(Game.V83);
        string world = Path.Combine(dir, "Data/World.dat");
        DateTime written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(world, written);
        LauncherForm form = Help.Form();
        Help.Call(form, "Run", Game.V83, false, true);
        File.WriteAllBytes(world, new byte[300000]);
        File.SetLastWriteTimeUtc(world, written);
        Help.Call(form, "Run", Game.V83, false, true);
        Assert.Equal(0, File.ReadAllBytes(world)[0]);
        Help.Call(form, "Run", Game.V83, true, true);
        Assert.Equal((byte)'w', File.ReadAllBytes(world)[0]);
    }

    [Fact]
    public void Play_starts_the_client_with_a_token_where_the_server_wants_one_and_names_a_missing_exe()
    {
        string v83 = Help.Install(Game.V83), v95 = Help.Install(Game.V95);
        Help.Call(Help.Form(), "StartGame", Game.V83);
        Help.Until(() => Started(v83).Length > 0);
        Assert.Equal(v83 + "\n\n", Started(v83));

        Account.SignIn("mirabel", "leaf-and-bow");
        Help.Call(Help.Form(), "StartGame", Game.V95);
        Help.Until(() => Started(v95).Length > 0);
        Assert.Matches("^" + Regex.Escape(v95) + "\nMirabel\n[0-9a-f]{32}\n$", Started(v95));

        File.Delete(Path.Combine(v83, "Client83.exe"));
        string said = Help.Answer(DialogResult.OK, () => Help.Call(Help.Form(), "StartGame", Game.V83));
        Assert.StartsWith("Client83.exe is missing. Windows Defender", said);
    }

    static string Started(string dir)
    {
        try { return File.ReadAllText(Path.Combine(dir, "started.txt")); } catch (IOException) { return ""; }
    }

    [Fact]
    public void Open_game_folder_hands_the_folder_to_the_shell()
    {
        string dir = Help.TempDir();
        Installer.InstallGame(Game.V83, dir);
        Func<string> opened = Help.Opened();
        Help.Get<ToolStripMenuItem>(Help.Form(), "miFolder").PerformClick();
        Help.Until(() => opened().Contains(dir));
    }

    [Fact]
    public void Uninstall_asks_then_deletes_the_folder_but_the_launcher_and_forgets_the_server()
    {
        string dir = Help.TempDir(), self = Path.Combine(dir, "ZallaRio.exe");
        Installer.InstallGame(Game.V83, dir);
        File.WriteAllText(self, "launcher");
        Directory.CreateDirectory(Path.Combine(dir, "Data"));
        File.WriteAllText(Path.Combine(dir, "Data/World.dat"), "data");
        bool done = true;
        Help.Answer(DialogResult.No, () => done = Installer.UninstallGame(self, Game.V83, false, null));
        Assert.False(done);
        Assert.True(File.Exists(Path.Combine(dir, "Data/World.dat")));

        Assert.True(Installer.UninstallGame(self, Game.V83, true, null));
        Assert.Equal(new[] { self }, Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
        Assert.Null(Game.V83.InstallDir);
    }

    [Fact]
    public void About_names_the_version_and_each_servers_folder()
    {
        string dir = Help.TempDir();
        Installer.InstallGame(Game.V95, dir);
        ContextMenuStrip menu = Help.Get<ContextMenuStrip>(Help.Form(), "menu");
        ToolStripItem about = menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "About");
        string said = Help.Answer(DialogResult.OK, () => about.PerformClick());
        Assert.StartsWith("DraraLio Launcher 2.0\n\nDraraLio v83: not installed\nDraraLio v95: " + dir + "\n", said);
    }

    [Fact]
    public void Self_update_swaps_in_the_sites_launcher_and_starts_it()
    {
        Account.SignIn("Mirabel", "leaf-and-bow");
        string dir = Help.TempDir(), exe = Path.Combine(dir, "ZallaRio.exe");
        string served = Path.Combine(Help.Stubs, "out/files/launcher/ZallaRio.exe");
        File.WriteAllBytes(exe, File.ReadAllBytes(served).Concat(new byte[] { 0 }).ToArray());
        Process old = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" /select:v95") { UseShellExecute = false });
        try
        {
            Help.Until(() => File.Exists(exe + ".old") && NewLauncher(exe) != null);
            Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(exe));
            Assert.EndsWith(" /updated /select:v95", NewLauncher(exe));
        }
        finally
        {
            foreach (string pid in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p.All(char.IsDigit)))
                if (Cmdline(pid).Contains(exe)) try { Process.GetProcessById(int.Parse(pid)).Kill(); } catch { }
            try { old.Kill(); } catch { }
        }
    }

    static string NewLauncher(string exe)
    {
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            string cmd = Cmdline(Path.GetFileName(dir));
            if (cmd.Contains(exe) && cmd.Contains("/updated")) return cmd;
        }
        return null;
    }

    static string Cmdline(string pid)
    {
        try { return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ').Trim(); } catch { return ""; }
    }

    [Fact]
    public void Links_open_the_sites_pages()
    {
        Func<string> opened = Help.Opened();
        NavLink rankings = Help.Get<List<NavLink>>(Help.Form(), "nav")[1];
        Help.Call(rankings, "OnClick", EventArgs.Empty);
        Help.Until(() => opened().Contains("https://www.game-site.example/rankings.html"));
    }

    [Fact]
    public void Window_drags_and_asks_before_closing_during_a_download()
    {
        LauncherForm form = Help.Form();
        Help.Call(form, "DragWindow", form, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        Help.Set(form, "busy", true);
        FormClosingEventArgs closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
        string said = Help.Answer(DialogResult.No, () => Help.Call(form, "OnFormClosing", closing));
        Assert.StartsWith("A download is still running.", said);
        Assert.True(closing.Cancel);
    }
}
