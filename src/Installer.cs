/*
 * Picks, records and removes a server's install folder. ResolveTarget makes a folder of its own
 * inside a folder that holds other things, InstallGame records the folder under the server's
 * RegKey, SetInstalledInfo adds size and version after an update run, and UninstallGame deletes
 * the files and the server's registry values.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

static class Installer
{
    public static string ResolveTarget(Game g, string dir)
    {
        string full = Path.GetFullPath(dir);
        if (Directory.Exists(full) && Directory.GetFileSystemEntries(full).Length > 0 && !g.HasExe(full))
            full = Path.Combine(full, Path.GetFileName(g.DefaultDir));
        return full;
    }

    public static void InstallGame(Game g, string dir)
    {
        Directory.CreateDirectory(dir);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(g.RegKey)) k.SetValue("InstallDir", dir);
    }

    public static void SetInstalledInfo(Game g, long bytes, string version)
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(g.RegKey))
            {
                k.SetValue("InstalledBytes", bytes, RegistryValueKind.QWord);
                if (version != null) k.SetValue("Version", version);
            }
        }
        catch { }
    }

    public static bool UninstallGame(string self, Game g, bool quiet, IWin32Window owner)
    {
        string dir = g.Installed;
        if (!quiet && MessageBox.Show(owner, "Uninstall " + g.Name + "? Every file in " + (dir ?? g.DefaultDir) + " is deleted.",
            "DraraLio Launcher", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        try
        {
            if (dir != null) Delete(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(self));
            Registry.CurrentUser.DeleteSubKeyTree(g.RegKey, false);
            return true;
        }
        catch (Exception e)
        {
            MessageBox.Show(owner, "Could not uninstall " + g.Name + ": " + e.Message + "\n\nClose the game and try again.",
                "DraraLio Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    // Deletes dir, but where the launcher itself lies inside it, everything else only.
    static void Delete(string dir, string self)
    {
        if (!self.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { Directory.Delete(dir, true); return; }
        foreach (string f in Directory.GetFiles(dir))
            if (!string.Equals(f, self, StringComparison.OrdinalIgnoreCase)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
        foreach (string d in Directory.GetDirectories(dir)) Delete(d, self);
    }
}
