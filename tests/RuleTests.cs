// The rules and error paths that the jobs rest on: checksums, the update list, paths from the
// site, the file-state cache, the site's answers, the install folder and the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so Help.CleanRegistry runs before each one.
    /// </summary>
    public RuleTests() { Help.CleanRegistry(); }

    [Fact]
    public void Crc32_matches_the_standard_vector_and_OfFile_matches_Update_over_the_same_bytes()
    {
        Crc32 sum = new Crc32();
        // A fresh sum reads 0 before any bytes are added.
        Assert.Equal(0u, sum.Value);
        byte[] check = Encoding.ASCII.GetBytes("123456789");
        sum.Update(check, 0, check.Length);
        // 0xCBF43926 is the standard CRC-32 check value for the nine ASCII digits "123456789".
        Assert.Equal(0xCBF43926u, sum.Value);

        // That is 1,048,576 + 12,345 = 1,060,921 bytes, so any block size that divides 1 MiB
        // leaves a partial last block.
        byte[] data = new byte[(1 << 20) + 12345];
        // The fixed seed 7 gives the same bytes on every run.
        new Random(7).NextBytes(data);
        string file = Path.Combine(Help.TempDir(), "data.bin");
        File.WriteAllBytes(file, data);
        Crc32 whole = new Crc32();
        whole.Update(data, 0, data.Length);
        Assert.Equal(whole.Value, Crc32.OfFile(file));
    }

    static List<ManifestEntry> Parse(string text, out string version)
    {
        // The out parameter comes back through the args array, so args[1] holds the version only
        // after the call returns.
        object[] args = { text, null };
        List<ManifestEntry> list = (List<ManifestEntry>)Help.Call(typeof(LauncherForm), "ParseManifest", args);
        version = (string)args[1];
        return list;
    }

    [Fact]
    public void The_update_list_reads_version_keep_and_file_lines_and_refuses_a_bad_line_or_no_files()
    {
        string version;
        // The lines mix CRLF and LF and include a "# note" line and a blank line, none of which
        // become entries. The #keep line marks Data/Settings.ini, and the second path keeps its
        // spaces, so the path is everything after the size.
        List<ManifestEntry> list = Parse("#version 83.4\r\n#keep Data/Settings.ini\n# note\n\n0000ABCD 12 Data/Settings.ini\nCBF43926 9 My Game/a b.txt\n", out version);
        Assert.Equal("83.4", version);
        Assert.Equal(2, list.Count);
        Assert.True(list[0].Keep);
        Assert.False(list[1].Keep);
        Assert.Equal(0xCBF43926u, list[1].Crc);
        Assert.Equal(9, list[1].Size);
        Assert.Equal("My Game/a b.txt", list[1].Path);

        // A file line with a checksum and size but no path is refused.
        Assert.Throws<InvalidDataException>(() => Parse("#version 1\nCBF43926 9\n", out version));
        // A #keep line without any file lines still counts as an empty list.
        Exception empty = Assert.Throws<InvalidDataException>(() => Parse("#version 1\n#keep a\n", out version));
        Assert.Equal("The update list is empty.", empty.Message);
    }

    [Fact]
    public void A_path_from_the_site_stays_inside_the_game_folder()
    {
        string dir = Help.TempDir();
        Assert.Equal(Path.Combine(dir, "Data", "World.dat"), Help.Call(typeof(LauncherForm), "FullPath", dir, "Data/World.dat"));
        // The sibling folder's name starts with the game folder's name plus "x", so a bare
        // string-prefix test would pass it; the call must refuse it.
        Assert.Throws<InvalidDataException>(() => Help.Call(typeof(LauncherForm), "FullPath", dir, "../" + Path.GetFileName(dir) + "x/evil.exe"));
        // The path climbs out of the folder through ".." after first entering Data.
        Assert.Throws<InvalidDataException>(() => Help.Call(typeof(LauncherForm), "FullPath", dir, "Data/../../evil.exe"));
    }

    [Fact]
    public void A_keep_file_only_has_to_exist()
    {
        string dir = Help.TempDir();
        File.WriteAllText(Path.Combine(dir, "Settings.ini"), "mine");
        Dictionary<string, string[]> state = new Dictionary<string, string[]>();
        ManifestEntry kept = new ManifestEntry { Crc = 1, Size = 99, Path = "Settings.ini", Keep = true };
        // The file holds 4 bytes, not 99, and its checksum is not 1, yet a keep entry counts as
        // current because the file exists.
        Assert.Equal(true, Help.Call(typeof(LauncherForm), "UpToDate", dir, kept, state, true));
        kept.Keep = false;
        // With Keep cleared, the same file fails on size or checksum.
        Assert.Equal(false, Help.Call(typeof(LauncherForm), "UpToDate", dir, kept, state, true));
        ManifestEntry missing = new ManifestEntry { Crc = 1, Size = 99, Path = "Gone.ini", Keep = true };
        // A keep entry whose file is missing is not up to date.
        Assert.Equal(false, Help.Call(typeof(LauncherForm), "UpToDate", dir, missing, state, true));
    }

    [Fact]
    public void The_site_answers_become_the_right_errors()
    {
        Assert.Throws<KeyRejectedException>(() => Account.TokenWithKey(new string('b', 64), "v95"));
        Assert.Throws<KeyRejectedException>(() => Account.Character(new string('b', 64), "v83"));
        // Assert.Throws matches the exact type, so these failures must be plain Exception and not
        // KeyRejectedException.
        Exception wrong = Assert.Throws<Exception>(() => Account.SignIn("Mirabel", "nope"));
        Assert.Equal("Wrong username or password.", wrong.Message);
        string newKey = "unset";
        Exception token = Assert.Throws<Exception>(() => Account.TokenWithPassword("Torvald", "nope", "v95", true, out newKey));
        Assert.Equal("Wrong username or password.", token.Message);
        // newKey starts non-null, so this shows the call sets it to null when it fails.
        Assert.Null(newKey);
        // The 70000-character password gets an answer the code treats as unexpected, reported with
        // the generic message.
        Exception html = Assert.Throws<Exception>(() => Account.SignIn("Mirabel", new string('x', 70000)));
        Assert.Equal("The website sent an unexpected answer. Try again in a moment.", html.Message);

        // Save keeps the name but leaves Key null for this value.
        Account.Save("Mirabel", "too short");
        Assert.Null(Account.Key);
        Assert.Equal("Mirabel", Account.Name);
    }

    [Fact]
    public void The_install_folder_gets_a_folder_of_its_own_inside_a_folder_in_use()
    {
        string empty = Help.TempDir(), used = Help.TempDir(), own = Help.TempDir();
        File.WriteAllText(Path.Combine(used, "notes.txt"), "");
        File.WriteAllText(Path.Combine(own, Game.V83.StartExe), "");
        // An empty folder is used as it is.
        Assert.Equal(empty, Installer.ResolveTarget(Game.V83, empty));
        // A folder holding other files gets a subfolder named for the version.
        Assert.Equal(Path.Combine(used, "DraraLio v83"), Installer.ResolveTarget(Game.V83, used));
        // A folder that already holds this version's start file is reused.
        Assert.Equal(own, Installer.ResolveTarget(Game.V83, own));
        // Another version in that same folder still gets its own subfolder.
        Assert.Equal(Path.Combine(own, "DraraLio v95"), Installer.ResolveTarget(Game.V95, own));
    }

    [Fact]
    public void Arg_takes_the_first_switch_with_the_prefix_in_any_case()
    {
        string[] args = { "/updated", "/Install:v83=/games/a", "/install:v83=/games/b" };
        // The prefix match ignores case and the first match wins, so "/Install:v83=" supplies
        // "/games/a", the text after the prefix.
        Assert.Equal("/games/a", Program.Arg(args, "/install:v83="));
        // With no matching switch the result is null.
        Assert.Null(Program.Arg(args, "/select:"));
    }
}
