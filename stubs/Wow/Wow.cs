// Stand-in for the game client's Wow.exe, not the game: it carries the client's file version and,
// when started, prints the realmlist line of WTF/Config.wtf in its working folder.
using System;
using System.IO;
using System.Linq;

public static class Wow
{
    public static void Main()
    {
        string config = Path.Combine("WTF", "Config.wtf");
        string line = File.Exists(config) ? File.ReadAllLines(config).FirstOrDefault(l => l.TrimStart().StartsWith("SET realmlist", StringComparison.OrdinalIgnoreCase)) : null;
        Console.WriteLine(line ?? "WTF/Config.wtf has no realmlist.");
    }
}
