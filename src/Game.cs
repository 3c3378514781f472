/*
 * The two servers the launcher serves. Each knows its names, where its files come from, where it
 * installs by default, which of its programs to start, and how it logs in. InstallDir is the folder
 * that Installer.InstallGame recorded under RegKey, and Installed is that folder while it exists.
 */
using System;
using System.IO;
using Microsoft.Win32;

sealed class Game
{
    public static readonly Game V83 = new Game
    {
        Key = "v83", Name = "DraraLio v83", Subtitle = "The classic world, rates and all.", SizeHint = "about 1.2 GB",
        StartExe = "DraraLio83.exe", GameExe = "Client83.exe"
    };
    public static readonly Game V95 = new Game
    {
        Key = "v95", Name = "DraraLio v95", Subtitle = "The new world, open for testing.", SizeHint = "about 2.5 GB", Beta = true,
        StartExe = "DraraLio95.exe", GameExe = "Client95.exe", TokenLogin = true, TokenArgs = "{0} {1}"
    };
    public static readonly Game[] All = { V83, V95 };

    public string Key, Name, Subtitle, SizeHint, StartExe, GameExe, TokenArgs;
    public bool Beta, TokenLogin;

    public string DefaultDir { get { return "C:\\Games\\" + Name; } }
    public string RegKey { get { return "Software\\DraraLio\\" + Key; } }
    public string BaseUrl { get { return "https://www.game-site.example/files/" + Key + "/"; } }
    public string StatusField { get { return Key; } }

    public static Game ByKey(string key)
    {
        foreach (Game g in All) if (string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase)) return g;
        return null;
    }

    public string InstallDir
    {
        get
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey)) return k == null ? null : k.GetValue("InstallDir") as string; }
            catch { return null; }
        }
    }

    public string Installed
    {
        get { string d = InstallDir; return d != null && Directory.Exists(d) ? d : null; }
    }

    // Whether dir holds one of this server's programs.
    public bool HasExe(string dir)
    {
        try { return File.Exists(Path.Combine(dir, StartExe)) || File.Exists(Path.Combine(dir, GameExe)); }
        catch { return false; }
    }
}
