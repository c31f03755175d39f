// Stand-in for the game's server, not the real one: a small HTTP server on 127.0.0.1 that builds a
// release from a folder of client files, signs it with its own key, and serves it together with a
// signed, short-lived server address.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public class GameServer
{
    private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
    private readonly Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
    private readonly string address;
    private readonly HttpListener listener = new HttpListener();
    public readonly string Latest;

    public static void Main(string[] args)
    {
        if (args.Length < 6) { Console.Error.WriteLine("GameServer.exe <port> <release folder> <sequence> <version> <part size in bytes> <server address> [note ...]"); Environment.Exit(2); }
        new GameServer(Environment.CurrentDirectory, args[1], long.Parse(args[2]), args[3], args.Skip(6).ToArray(), long.Parse(args[4]), args[5]).Start(int.Parse(args[0]));
        Console.WriteLine("http://127.0.0.1:" + args[0] + " serves release " + args[2] + "; public key in " + Path.Combine(Environment.CurrentDirectory, "server-public.xml"));
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// The key is made on first start and kept in keyFolder, so a release installed earlier still
    /// verifies after a restart.
    /// </summary>
    public GameServer(string keyFolder, string release, long sequence, string version, string[] notes, long partSize, string address)
    {
        string keyFile = Path.Combine(keyFolder, "server-key.xml");
        if (File.Exists(keyFile)) key.FromXmlString(File.ReadAllText(keyFile)); else File.WriteAllText(keyFile, key.ToXmlString(true));
        File.WriteAllText(Path.Combine(keyFolder, "server-public.xml"), key.ToXmlString(false));
        this.address = address;
        string root = Path.GetFullPath(release).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Entry[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => new Entry { path = f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'), size = new FileInfo(f).Length, sha256 = Engine.Hash(f) }).ToArray();
        byte[] package;
        using (MemoryStream ms = new MemoryStream())
        {
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (Entry e in files) using (Stream to = zip.CreateEntry(e.path).Open(), from = File.OpenRead(root + e.path)) from.CopyTo(to);
            package = ms.ToArray();
        }
        List<Entry> chunks = new List<Entry>();
        for (long at = 0; at < package.Length; at += partSize)
        {
            byte[] part = new byte[Math.Min(partSize, package.Length - at)]; Buffer.BlockCopy(package, (int)at, part, 0, part.Length);
            Entry c = new Entry { path = "updates/release-" + sequence + "/part-" + chunks.Count + ".bin", size = part.Length, sha256 = Sha256(part) };
            parts["/" + c.path] = part; chunks.Add(c);
        }
        Latest = Sign(new Manifest { schema = 1, sequence = sequence, clientBuild = 18414, locale = "enUS", minLauncher = 4, version = version, notes = notes, packageSize = package.Length, packageSha256 = Sha256(package), files = files, chunks = chunks.ToArray() });
    }

    private static string Sha256(byte[] data) { using (SHA256 h = SHA256.Create()) return Engine.Hex(h.ComputeHash(data)); }

    public string Sign(object payload) { return Sign(key, payload); }

    public static string Sign(RSACryptoServiceProvider key, object payload)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(Engine.Json.Serialize(payload));
        return Engine.Json.Serialize(new Envelope { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))) });
    }

    public void Start(int port)
    {
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
            string path = context.Request.Url.AbsolutePath;
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            byte[] body = null;
            if (path == "/updates/latest.json") body = Encoding.UTF8.GetBytes(Latest);
            else if (path == "/api/connection") body = Encoding.UTF8.GetBytes(Sign(new GameConnection { schema = 1, kind = "nackens-world-connection", address = address, authPort = 3724, worldPort = 8085, issuedAt = now, expiresAt = now + 300 }));
            else parts.TryGetValue(path, out body);
            try
            {
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) { context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); }
                context.Response.Close();
            }
            catch (Exception) { context.Response.Abort(); }
        }
    }

    public void Stop() { listener.Close(); }
}
