using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// Starts the stand-in server on a free loopback port and points the launcher at it before any
/// test of the collection reads the release settings.
/// </summary>
public class ServerFixture : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "nw-test-" + Guid.NewGuid().ToString("N"));
    public readonly GameServer Server;

    public ServerFixture()
    {
        string release = Path.Combine(Folder, "release");
        Write(release, "Wow.exe", 700, 1);
        Write(release, "Data/wow-update-base-18413.MPQ", 2500, 2);
        Write(release, "Data/enUS/wow-update-enUS-18413.MPQ", 1500, 3);
        Write(release, "Interface/AddOns/LocalMoPBots/Bots.lua", 300, 4);
        Server = new GameServer(Folder, release, 7, "7.0", new[] { "Neue Bots." }, 1024, "198.51.101.20");
        TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        Server.Start(port);
        Environment.SetEnvironmentVariable("NACKENSWORLD_ORIGIN", "http://127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("NACKENSWORLD_PUBLIC_KEY", File.ReadAllText(Path.Combine(Folder, "server-public.xml")));
    }

    public static byte[] Write(string root, string path, int size, int seed)
    {
        byte[] data = new byte[size]; new Random(seed).NextBytes(data);
        string full = Path.Combine(root, path); Directory.CreateDirectory(Path.GetDirectoryName(full)); File.WriteAllBytes(full, data);
        return data;
    }

    /// <summary>
    /// A client folder as a player has it: the release's Wow.exe, an older enUS file and no
    /// add-on.
    /// </summary>
    public string Client()
    {
        string root = Path.Combine(Folder, "client-" + Guid.NewGuid().ToString("N"));
        Write(root, "Wow.exe", 700, 1);
        Write(root, "Data/enUS/wow-update-enUS-18413.MPQ", 900, 9);
        return root;
    }

    public void Dispose()
    {
        string cache = Path.Combine(Engine.Home, "cache", Engine.Verify(Server.Latest).packageSha256);
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
        Server.Stop(); Directory.Delete(Folder, true);
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }
