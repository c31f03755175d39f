/*
 * Runs the update path against the fixture's local server: verify the signed manifest, find what a
 * client lacks, download the package parts into a cache folder under Engine.Home named by the
 * package hash, and install with a backup and a journal. Edited manifests are re-signed with the
 * server's own key through Sign, so only the rule under test can fail. A second key is used to
 * fail the signature. Cache empties the shared folder, so each download starts fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[Collection("server")]
public class UpdateTests
{
    private readonly ServerFixture fixture;
    public UpdateTests(ServerFixture fixture) { this.fixture = fixture; }

    [Fact]
    public async Task CheckFindsTheServedReleaseAndTheFilesThatDiffer()
    {
        Manifest m = Engine.Verify(await Engine.FetchManifest());
        Assert.Equal(7, m.sequence);
        Assert.Equal(new[] { "Neue Bots." }, m.notes);
        // The client has the same executable bytes (same seed and size), an enUS file of 900 bytes
        // instead of 1500, and neither the base file nor the add-on, so three entries differ, in
        // the manifest's ordinal order.
        Assert.Equal(new[] { "Data/enUS/wow-update-enUS-18413.MPQ", "Data/wow-update-base-18413.MPQ", "Interface/AddOns/LocalMoPBots/Bots.lua" }, Engine.Changed(m, fixture.Client()).Select(e => e.path));
    }

    [Fact]
    public void VerifyRefusesAManifestSignedWithAnotherKey()
    {
        using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
        {
            string forged = GameServer.Sign(other, Engine.Verify(fixture.Server.Latest));
            Assert.Equal("Signatur ungültig. Das Update wurde nicht installiert.", Assert.Throws<InvalidOperationException>(() => Engine.Verify(forged)).Message);
        }
    }

    private static string Cache(Manifest m) { string cache = Path.Combine(Engine.Home, "cache", m.packageSha256); if (Directory.Exists(cache)) Directory.Delete(cache, true); return cache; }

    [Fact]
    public async Task InstallReplacesTheFilesAndKeepsABackup()
    {
        string client = fixture.Client(); byte[] old = File.ReadAllBytes(Path.Combine(client, "Data/enUS/wow-update-enUS-18413.MPQ"));
        Manifest m = Engine.Verify(fixture.Server.Latest); Cache(m);
        var reports = new List<Tuple<int, string>>(); Action<int, string> progress = (v, s) => reports.Add(Tuple.Create(v, s));
        // One callback collects progress from both download and install; successful installs pass
        // -1, while passing 2 in the rollback test makes Install throw.
        Engine.Install(client, fixture.Server.Latest, await Engine.Download(m, progress, CancellationToken.None), progress, -1, true);
        Assert.Empty(Engine.Changed(m, client));
        // installed.json holds the signed manifest text exactly as served; CheckRollback compares
        // against it.
        Assert.Equal(fixture.Server.Latest, File.ReadAllText(Path.Combine(client, "NackensWorld-Backups/installed.json")));
        // Exactly one backup folder is made; it holds the replaced enUS file's old bytes and no
        // leftover staging folder.
        string backup = Directory.GetDirectories(Path.Combine(client, "NackensWorld-Backups")).Single();
        Assert.Equal(old, File.ReadAllBytes(Path.Combine(backup, "Data/enUS/wow-update-enUS-18413.MPQ")));
        Assert.False(Directory.Exists(Path.Combine(backup, "staging")));
        // Download progress stays within 1..65 under an "Update laden" label, and the last report
        // is 100.
        Assert.Contains(reports, r => r.Item1 > 0 && r.Item1 <= 65 && r.Item2.StartsWith("Update laden"));
        Assert.Equal(Tuple.Create(100, "Fertig. Dein Client ist aktuell."), reports.Last());
    }

    [Fact]
    public async Task ACancelledDownloadKeepsItsFirstPartAndResumesFromIt()
    {
        // Parts are cached as <sha256>.bin. The fixture's 5000 bytes of random file data plus zip
        // headers, cut at 1024 bytes, give at least five parts, so cancelling after the first
        // still leaves work to resume.
        Manifest m = Engine.Verify(fixture.Server.Latest); string cache = Cache(m), first = Path.Combine(cache, m.chunks[0].sha256 + ".bin");
        using (CancellationTokenSource cts = new CancellationTokenSource())
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Engine.Download(m, (v, s) => { if (File.Exists(first)) cts.Cancel(); }, cts.Token));
        Assert.False(File.Exists(Path.Combine(cache, "package.zip")));
        // Backdating the kept part means an unchanged time after resuming proves the part was
        // reused and not written again.
        DateTime kept = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc); File.SetLastWriteTimeUtc(first, kept);
        Assert.Equal(m.packageSha256, Engine.Hash(await Engine.Download(m, (v, s) => { }, CancellationToken.None)));
        Assert.Equal(kept, File.GetLastWriteTimeUtc(first));
    }

    [Fact]
    public async Task AFailedInstallIsRolledBackAndALeftJournalBlocksUntilRecovered()
    {
        string client = fixture.Client(); byte[] old = File.ReadAllBytes(Path.Combine(client, "Data/enUS/wow-update-enUS-18413.MPQ"));
        Manifest m = Engine.Verify(fixture.Server.Latest); Cache(m);
        string package = await Engine.Download(m, (v, s) => { }, CancellationToken.None);
        // The failed install must restore the old enUS file, remove the base file it added and
        // delete its journal.
        Assert.Throws<IOException>(() => Engine.Install(client, fixture.Server.Latest, package, (v, s) => { }, 2, true));
        Assert.Equal(old, File.ReadAllBytes(Path.Combine(client, "Data/enUS/wow-update-enUS-18413.MPQ")));
        Assert.False(File.Exists(Path.Combine(client, "Data/wow-update-base-18413.MPQ")));
        Assert.False(File.Exists(Engine.JournalPath(client)));
        // A journal left in status applying must block Install until Recover has run.
        File.WriteAllText(Engine.JournalPath(client), Engine.Json.Serialize(new Journal { backup = "20260101-000000-0123abcd", status = "applying" }));
        Assert.Equal("Ein früheres Update muss zuerst wiederhergestellt werden.", Assert.Throws<InvalidOperationException>(() => Engine.Install(client, fixture.Server.Latest, package, (v, s) => { }, -1, true)).Message);
        Engine.Recover(client);
        Engine.Install(client, fixture.Server.Latest, package, (v, s) => { }, -1, true);
        Assert.Empty(Engine.Changed(m, client));
    }

    [Fact]
    public void VerifyRefusesManifestsThatBreakTheRules()
    {
        // Each edit breaks one rule: an unexpected client build, a file outside the allowed names,
        // a chunk path that is not a part path, a package size off by one, or the executable
        // dropped from the files.
        var cases = new Dictionary<string, Action<Manifest>> {
            { "Diese Version benötigt einen neueren Launcher oder einen anderen Client.", m => m.clientBuild = 18413 },
            { "Nicht erlaubter Updateinhalt: Interface/AddOns/Other/x.lua", m => m.files = m.files.Concat(new[] { new Entry { path = "Interface/AddOns/Other/x.lua", size = 1, sha256 = m.packageSha256 } }).ToArray() },
            { "Ungültiger Downloadteil.", m => m.chunks[0].path = "updates/latest.json" },
            { "Paketgröße stimmt nicht.", m => m.packageSize++ },
            { "Die Basisdateien fehlen im Update.", m => m.files = m.files.Where(f => f.path != "Wow.exe").ToArray() },
        };
        foreach (var c in cases)
        {
            Manifest m = Engine.Verify(fixture.Server.Latest); c.Value(m);
            Assert.Equal(c.Key, Assert.Throws<InvalidOperationException>(() => Engine.Verify(fixture.Server.Sign(m))).Message);
        }
    }

    [Fact]
    public void CheckRollbackRefusesALowerSequenceAndTakesAnEqualOne()
    {
        string client = fixture.Client(); Manifest m = Engine.Verify(fixture.Server.Latest);
        // Writes installed.json as if release 7 were installed; the same sequence passes and
        // sequence 6 is refused.
        Engine.Atomic(Path.Combine(client, "NackensWorld-Backups/installed.json"), fixture.Server.Latest);
        Engine.CheckRollback(m, client);
        m.sequence = 6;
        Assert.Equal("Der Server bietet eine ältere Version an. Bitte den Betreiber kontaktieren.", Assert.Throws<InvalidOperationException>(() => Engine.CheckRollback(m, client)).Message);
    }

    [Fact]
    public void InstallRefusesAnArchiveThatDoesNotMatchTheManifest()
    {
        string client = fixture.Client(), archive = Path.Combine(fixture.Folder, "other-" + Guid.NewGuid().ToString("N") + ".zip");
        using (ZipArchive z = ZipFile.Open(archive, ZipArchiveMode.Create)) using (Stream s = z.CreateEntry("Wow.exe").Open()) s.WriteByte(1);
        // A one-entry archive whose hash and size differ from the served manifest fails the
        // package check.
        Assert.Equal("Ungültiges Updatepaket.", Assert.Throws<InvalidOperationException>(() => Engine.Install(client, fixture.Server.Latest, archive, (v, s) => { }, -1, true)).Message);
        Manifest m = Engine.Verify(fixture.Server.Latest);
        // A manifest re-signed to match this archive's size, hash and single part passes the
        // package check, so the contents check must reject the archive.
        m.packageSize = new FileInfo(archive).Length; m.packageSha256 = Engine.Hash(archive); m.chunks = new[] { new Entry { path = "updates/release-7/part-0.bin", size = m.packageSize, sha256 = m.packageSha256 } };
        Assert.Equal("Das Paket enthält unerwartete Dateien.", Assert.Throws<InvalidOperationException>(() => Engine.Install(client, fixture.Server.Sign(m), archive, (v, s) => { }, -1, true)).Message);
    }

    [Fact]
    public async Task DownloadRefusesAPartWhoseBytesDoNotMatchAndDoesNotKeepIt()
    {
        // When a part's expected hash does not match the served bytes, Download must refuse the
        // part and leave no file under that hash name.
        Manifest m = Engine.Verify(fixture.Server.Latest); m.chunks[0].sha256 = new string('0', 64); string cache = Cache(m);
        Assert.Equal("Download beschädigt. Bitte erneut versuchen.", (await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.Download(m, (v, s) => { }, CancellationToken.None))).Message);
        Assert.False(File.Exists(Path.Combine(cache, m.chunks[0].sha256 + ".bin")));
    }
}
