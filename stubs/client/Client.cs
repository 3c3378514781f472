/*
 * Stand-in for a game client: it starts no game, it writes the folder it was started in and the
 * arguments it was given to started.txt beside itself, one per line, and exits.
 */
using System;
using System.IO;

static class Client
{
    static void Main(string[] args)
    {
        string here = Path.GetDirectoryName(Path.GetFullPath(typeof(Client).Assembly.Location));
        File.WriteAllText(Path.Combine(here, "started.txt"),
            Environment.CurrentDirectory + "\n" + string.Join("\n", args) + "\n");
    }
}
