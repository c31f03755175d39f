/*
 * Checks, downloads and installs signed updates for a local game client folder, and points the
 * client's connection config at a server address. A signed envelope from the origin goes through
 * Verify, which returns a Manifest. Download fetches the manifest's chunks into a cache keyed by
 * package hash and joins them into one zip. Install verifies the envelope again, extracts and
 * hashes every zip entry into staging, backs up each file it will replace, writes a journal, then
 * swaps the files in; if that fails, Recover restores from the journal's backup. Paths from the
 * manifest or journal pass through SafePath, and Allowed limits which relative paths may be
 * written. ConfigureServer rewrites the config through RealmConfig and checks its backup before
 * swapping the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class Engine {
    /// <summary>
    /// The 4 MiB MaxJsonLength equals the size caps in Verify and FetchManifest, so those explicit
    /// checks reject an oversized envelope before the serializer would.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
    /// <summary>
    /// Per-user root for the download cache used by Download; separate from the BackupName folder
    /// inside the client directory.
    /// </summary>
    public static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NackensWorld");
    public static readonly string BackupName = "NackensWorld-Backups";
    /// <summary>
    /// Streams the file through SHA-256 and returns lowercase hex, the same form ValidHash
    /// requires, so manifest hashes compare with plain string equality.
    /// </summary>
    public static string Hash(string path) { using (FileStream s = File.OpenRead(path)) using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(s)); }
    /// <summary>
    /// BitConverter yields "AB-01"; dashes are removed and the text is lowercased, e.g. {0xAB,
    /// 0x01} becomes "ab01".
    /// </summary>
    public static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Single guard used throughout: a false condition throws InvalidOperationException carrying
    /// the user-facing message.
    /// </summary>
    public static void Need(bool yes, string message) { if (!yes) throw new InvalidOperationException(message); }
    /// <summary>
    /// Writes UTF-8 without BOM to a uniquely named temp file in the same folder, then replaces or
    /// moves it, so the target never holds a partly written file.
    /// </summary>
    public static void Atomic(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); string tmp = path + ".new-" + Guid.NewGuid().ToString("N"); File.WriteAllText(tmp, text, new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
    /// <summary>
    /// Maps a forward-slash relative path to an absolute path under root, or throws.
    /// </summary>
    public static string SafePath(string root, string relative) {
        // Rejects empty paths, backslashes, colons (drive letters, NTFS stream names) and absolute
        // paths starting with a slash.
        Need(!String.IsNullOrEmpty(relative) && relative.IndexOf('\\') < 0 && relative.IndexOf(':') < 0 && !relative.StartsWith("/"), "Ungültiger Dateipfad im Update.");
        string[] parts = relative.Split('/');
        // Each segment must be non-empty, not "." or "..", carry no trailing space or dot (Windows
        // strips them, so "a." would alias "a"), contain no invalid filename characters and not be
        // a reserved device name, even with an extension such as "nul.txt".
        Need(parts.All(p => p.Length > 0 && p != "." && p != ".." && p.TrimEnd(' ', '.') == p && p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase)), "Unsicherer Dateipfad im Update.");
        // The trailing separator stops the prefix check below from accepting a sibling such as
        // "C:\Game2" when root is "C:\Game".
        string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string result = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        Need(result.StartsWith(full, StringComparison.OrdinalIgnoreCase), "Datei liegt außerhalb des Clientordners.");
        string prefix = Path.GetPathRoot(result);
        // Walks every existing ancestor from the drive root down to the result and throws on any
        // reparse point, so a junction or symlink cannot redirect writes; this also covers folders
        // above root.
        foreach (string p in result.Substring(prefix.Length).Split(Path.DirectorySeparatorChar)) { prefix = Path.Combine(prefix, p); if ((Directory.Exists(prefix) || File.Exists(prefix)) && ((File.GetAttributes(prefix) & FileAttributes.ReparsePoint) != 0)) throw new InvalidOperationException("Verknüpfte Ordner werden nicht verändert: " + prefix); }
        return result;
    }
    /// <summary>
    /// Whitelist: three exact base files, or files with one of the listed extensions under the
    /// add-on folder. The path match is case-sensitive; the extension match is not.
    /// </summary>
    public static bool Allowed(string path) {
        if (path == "Wow.exe" || path == "Data/wow-update-base-18413.MPQ" || path == "Data/enUS/wow-update-enUS-18413.MPQ") return true;
        return path.StartsWith("Interface/AddOns/LocalMoPBots/", StringComparison.Ordinal) && new[] { ".lua", ".toc", ".xml", ".blp", ".tga" }.Contains(Path.GetExtension(path).ToLowerInvariant());
    }
    public static Manifest Verify(string envelope) {
        Need(envelope.Length <= 4 * 1024 * 1024, "Updatebeschreibung ist zu groß.");
        Envelope e = Json.Deserialize<Envelope>(envelope);
        Need(e != null && e.payload != null && e.signature != null, "Keine gültige Updatebeschreibung.");
        byte[] payload = Convert.FromBase64String(e.payload), signature = Convert.FromBase64String(e.signature);
        // The signature is checked against the embedded public key before the payload is parsed as
        // a Manifest; PersistKeyInCsp false keeps the imported key out of a stored key container.
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(ReleaseSettings.PublicKey); Need(rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature), "Signatur ungültig. Das Update wurde nicht installiert."); }
        Manifest m = Json.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
        // Requires schema 1, a positive sequence for the rollback check, the fixed client build
        // and locale, and a minLauncher no newer than this launcher.
        Need(m != null && m.schema == 1 && m.sequence > 0 && m.clientBuild == 18414 && m.locale == "enUS" && m.minLauncher <= ReleaseSettings.LauncherVersion, "Diese Version benötigt einen neueren Launcher oder einen anderen Client.");
        Need(m.files != null && m.files.Length > 0 && m.files.Length <= 5000 && m.chunks != null && m.chunks.Length > 0 && m.chunks.Length <= 512, "Unvollständiges Update.");
        Need(m.packageSize > 0 && m.packageSize <= 2L * 1024 * 1024 * 1024 && ValidHash(m.packageSha256), "Ungültiges Paket.");
        // Compared case-insensitively because Windows paths are: "Wow.exe" and "WOW.EXE" would
        // name the same file.
        Need(m.files.Select(f => f.path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == m.files.Length, "Doppelte Dateipfade.");
        Need(m.chunks.Select(f => f.path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == m.chunks.Length, "Doppelte Downloads.");
        // SafePath against the temp folder only validates path syntax; its result is discarded.
        foreach (Entry f in m.files) { SafePath(Path.GetTempPath(), f.path); Need(Allowed(f.path) && f.size >= 0 && f.size <= 512L * 1024 * 1024 && ValidHash(f.sha256), "Nicht erlaubter Updateinhalt: " + f.path); }
        // Each chunk must match the release/part path pattern and be 1 byte to 8 MiB.
        foreach (Entry f in m.chunks) { SafePath(Path.GetTempPath(), f.path); Need(Regex.IsMatch(f.path, "^updates/release-[0-9]+/part-[0-9]+\\.bin$") && f.size > 0 && f.size <= 8L * 1024 * 1024 && ValidHash(f.sha256), "Ungültiger Downloadteil."); }
        // Chunk sizes must add up to packageSize, e.g. 8 + 8 + 2 MiB chunks for an 18 MiB package;
        // unpacked files may total at most 4 GiB.
        Need(m.chunks.Sum(x => x.size) == m.packageSize && m.files.Sum(x => x.size) <= 4L * 1024 * 1024 * 1024, "Paketgröße stimmt nicht.");
        Need(m.files.Any(x => x.path == "Wow.exe") && m.files.Any(x => x.path == "Data/wow-update-base-18413.MPQ") && m.files.Any(x => x.path == "Data/enUS/wow-update-enUS-18413.MPQ"), "Die Basisdateien fehlen im Update.");
        return m;
    }
    private static bool ValidHash(string h) { return h != null && Regex.IsMatch(h, "^[a-f0-9]{64}$"); }
    /// <summary>
    /// Redirects are disabled so every request stays on Origin; callers may shorten the 5-minute
    /// timeout.
    /// </summary>
    private static HttpClient Client() { HttpClient c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) }; c.DefaultRequestHeaders.UserAgent.ParseAdd("NackensWorld-Launcher/" + ReleaseSettings.DisplayVersion); return c; }
    /// <summary>
    /// Reads at most 8 KiB and passes the text, with the current Unix time in seconds, to
    /// ServerConnection.Verify; returns only the verified address.
    /// </summary>
    public static async Task<string> FetchServerAddress() {
        using (HttpClient c = Client()) {
            c.Timeout = TimeSpan.FromSeconds(15);
            using (HttpResponseMessage r = await c.GetAsync(ReleaseSettings.Origin + "/api/connection", HttpCompletionOption.ResponseHeadersRead)) {
                Need(r.IsSuccessStatusCode, "Der Spielserver ist gerade nicht bereit. Bitte später erneut versuchen.");
                // A declared Content-Length rejects early; without the header, CopyBounded still
                // enforces the 8 KiB limit.
                Need(r.Content.Headers.ContentLength == null || r.Content.Headers.ContentLength <= 8192, "Die Serverantwort ist zu groß.");
                using (Stream s = await r.Content.ReadAsStreamAsync()) using (MemoryStream ms = new MemoryStream()) {
                    await CopyBounded(s, ms, 8192, null, CancellationToken.None);
                    return ServerConnection.Verify(Encoding.UTF8.GetString(ms.ToArray()), ReleaseSettings.PublicKey, (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).address;
                }
            }
        }
    }

    /// <summary>
    /// Returns the raw envelope text unverified; callers must pass it through Verify or Install. A
    /// non-success status throws from EnsureSuccessStatusCode.
    /// </summary>
    public static async Task<string> FetchManifest() {
        using (HttpClient c = Client()) {
            using (HttpResponseMessage r = await c.GetAsync(ReleaseSettings.Origin + "/updates/latest.json", HttpCompletionOption.ResponseHeadersRead)) {
                r.EnsureSuccessStatusCode();
                Need(r.Content.Headers.ContentLength == null || r.Content.Headers.ContentLength <= 4 * 1024 * 1024, "Updatebeschreibung ist zu groß.");
                using (Stream s = await r.Content.ReadAsStreamAsync()) using (MemoryStream ms = new MemoryStream()) {
                    await CopyBounded(s, ms, 4 * 1024 * 1024, null, CancellationToken.None);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }
    }
    /// <summary>
    /// Copies in 64 KiB blocks and throws as soon as the running total exceeds limit, before that
    /// block is written. It reports the cumulative count and returns the total; a short copy is not
    /// an error here, so callers compare it themselves.
    /// </summary>
    private static async Task<long> CopyBounded(Stream from, Stream to, long limit, Action<long> progress, CancellationToken token) {
        byte[] b = new byte[65536]; long n = 0; int x;
        while ((x = await from.ReadAsync(b, 0, b.Length, token)) > 0) { n += x; Need(n <= limit, "Download ist größer als angekündigt."); await to.WriteAsync(b, 0, x, token); if (progress != null) progress(n); }
        return n;
    }
    /// <summary>
    /// The testing flag skips only the file version check; Wow.exe and Data/enUS must exist either
    /// way.
    /// </summary>
    public static void ValidateClient(string root, bool testing = false) {
        string exe = SafePath(root, "Wow.exe");
        Need(File.Exists(exe) && Directory.Exists(Path.Combine(root, "Data", "enUS")), "Bitte einen englischen MoP-Client 5.4.8 (Build 18414) mit Wow.exe und Data/enUS auswählen.");
        if (!testing) { FileVersionInfo v = FileVersionInfo.GetVersionInfo(exe); Need(v.FileMajorPart == 5 && v.FileMinorPart == 4 && v.FileBuildPart == 8 && v.FilePrivatePart == 18414, "Dieser Client hat nicht die unterstützte Version 5.4.8.18414."); }
    }
    public static bool WowRunning() { return Process.GetProcessesByName("Wow").Length > 0 || Process.GetProcessesByName("Wow-64").Length > 0; }
    /// <summary>
    /// Returns false when the config already holds identical bytes, true after rewriting it. A
    /// missing config is always created.
    /// </summary>
    public static bool ConfigureServer(string root, string address, bool testing = false) {
        ValidateClient(root, testing);
        Need(!WowRunning(), "Bitte WoW zuerst vollständig schließen.");
        string config = SafePath(root, "WTF/Config.wtf");
        bool existed = File.Exists(config);
        byte[] before = new byte[0];
        // FileShare.None makes the read fail if another process holds the file open; files over 1
        // MiB are refused.
        if (existed) using (FileStream s = new FileStream(config, FileMode.Open, FileAccess.Read, FileShare.None)) { Need(s.Length <= 1024 * 1024, "Die Verbindungsdatei ist ungewöhnlich groß. Bitte den Betreiber kontaktieren."); using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); before = m.ToArray(); } }
        byte[] after = RealmConfig.Rewrite(before, address);
        if (existed && before.SequenceEqual(after)) return false;
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // The backup is read back and compared byte for byte before the live file is touched.
        if (existed) { string copy = SafePath(root, BackupName + "/connection-" + stamp + "/Config.wtf"); Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.WriteAllBytes(copy, before); Need(File.ReadAllBytes(copy).SequenceEqual(before), "Die Sicherung der Verbindungsdatei konnte nicht geprüft werden."); }
        Directory.CreateDirectory(Path.GetDirectoryName(config)); string tmp = SafePath(root, "WTF/Config.wtf.nw-" + stamp);
        // CreateNew fails if the temp name already exists; Flush(true) forces the bytes to disk
        // before the swap.
        try { using (FileStream f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(after, 0, after.Length); f.Flush(true); }
            // Checks again just before the swap that the game is not running and the config is
            // exactly as read, so changes made in the meantime are not overwritten.
            Need(!WowRunning(), "WoW wurde inzwischen gestartet. Bitte schließen."); Need((File.Exists(config) == existed) && (!existed || File.ReadAllBytes(config).SequenceEqual(before)), "Die Verbindungsdatei wurde inzwischen geändert. Bitte erneut auf Spielen klicken.");
            if (existed) File.Replace(tmp, config, null); else File.Move(tmp, config);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        return true;
    }
    /// <summary>
    /// A file counts as changed if it is missing, differs in size or differs in hash; the size
    /// check avoids hashing large files that plainly differ.
    /// </summary>
    public static List<Entry> Changed(Manifest m, string root) { return m.files.Where(f => { string p = SafePath(root, f.path); return !File.Exists(p) || new FileInfo(p).Length != f.size || Hash(p) != f.sha256; }).ToList(); }
    /// <summary>
    /// installed.json holds the last installed envelope and is verified again here. A lower
    /// sequence is refused; an equal one is allowed, which permits a repair.
    /// </summary>
    public static void CheckRollback(Manifest m, string root) {
        string p = SafePath(root, BackupName + "/installed.json");
        if (File.Exists(p)) { Manifest current = Verify(File.ReadAllText(p)); Need(m.sequence >= current.sequence, "Der Server bietet eine ältere Version an. Bitte den Betreiber kontaktieren."); }
    }

    /// <summary>
    /// Reuses a cached zip whose size and hash match. Otherwise each chunk is cached under its own
    /// hash, reused when valid, and downloaded to a .partial file that is hash-checked before being
    /// moved into place.
    /// </summary>
    public static async Task<string> Download(Manifest m, Action<int, string> progress, CancellationToken token) {
        string cache = Path.Combine(Home, "cache", m.packageSha256); Directory.CreateDirectory(cache);
        string full = Path.Combine(cache, "package.zip");
        if (File.Exists(full) && new FileInfo(full).Length == m.packageSize && Hash(full) == m.packageSha256) return full;
        long before = 0;
        using (HttpClient client = Client())
        {
            foreach (Entry c in m.chunks)
            {
                token.ThrowIfCancellationRequested();
                string part = Path.Combine(cache, c.sha256 + ".bin");
                if (!File.Exists(part) || new FileInfo(part).Length != c.size || Hash(part) != c.sha256) {
                long start = before;
                // Download progress covers 0–65%: start 16 MiB, x 4 MiB and packageSize 40 MiB
                // give 20 × 65 / 40 = 32.
                Action<long> report = x => progress((int)((start + x) * 65 / m.packageSize), "Update laden · " + ((start + x) / 1048576.0).ToString("0.0") + " / " + (m.packageSize / 1048576.0).ToString("0.0") + " MB");
                string tmp = part + ".partial";
                using (HttpResponseMessage r = await client.GetAsync(ReleaseSettings.Origin + "/" + c.path, HttpCompletionOption.ResponseHeadersRead, token)) {
                    r.EnsureSuccessStatusCode(); Need(r.Content.Headers.ContentLength == null || r.Content.Headers.ContentLength == c.size, "Downloadgröße stimmt nicht.");
                    using (Stream s = await r.Content.ReadAsStreamAsync()) using (FileStream f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        long got = await CopyBounded(s, f, c.size, report, token); Need(got == c.size, "Download wurde unterbrochen.");
                    }
                }
                Need(Hash(tmp) == c.sha256, "Download beschädigt. Bitte erneut versuchen.");
                if (File.Exists(part)) File.Delete(part);
                File.Move(tmp, part);
                }
                // Advances for cached chunks too, so later progress offsets stay correct.
                before += c.size;
            }
        }
        string tmpFull = full + ".partial";
        // Chunks are joined in manifest order; the whole-package size and hash check below catches
        // a wrong order or a bad part.
        using (FileStream joined = File.Create(tmpFull))
            foreach (Entry c in m.chunks) using (FileStream part = File.OpenRead(Path.Combine(cache, c.sha256 + ".bin"))) part.CopyTo(joined);
        Need(new FileInfo(tmpFull).Length == m.packageSize && Hash(tmpFull) == m.packageSha256, "Gesamtprüfung des Pakets fehlgeschlagen.");
        if (File.Exists(full)) File.Delete(full); File.Move(tmpFull, full);
        return full;
    }
    public static string JournalPath(string root) { return SafePath(root, "NackensWorld-Backups/pending.json"); }
    /// <summary>
    /// No journal means nothing to do. A "committed" journal is only deleted. For an "applying"
    /// journal, each entry is restored from its hash-checked backup, or deleted if it did not exist
    /// before. The journal is removed last, so an interrupted recovery can run again.
    /// </summary>
    public static void Recover(string root) {
        string p = JournalPath(root); if (!File.Exists(p)) return; Need(!WowRunning(), "Bitte WoW für die Wiederherstellung schließen.");
        // The backup tag must match the stamp format Install creates, so it cannot name another
        // folder.
        Journal j = Json.Deserialize<Journal>(File.ReadAllText(p)); Need(j != null && Regex.IsMatch(j.backup ?? "", "^[0-9]{8}-[0-9]{6}-[a-f0-9]{8}$") && j.entries != null, "Wiederherstellungsprotokoll ist beschädigt. Bitte den Betreiber kontaktieren.");
        if (j.status == "committed") { File.Delete(p); return; }
        Need(j.status == "applying", "Unbekannter Wiederherstellungsstand.");
        // The journal on disk is unsigned, so every path is checked against the whitelist again
        // before use.
        foreach (JournalEntry e in j.entries) { Need(Allowed(e.path) || e.path == "NackensWorld-Backups/installed.json", "Unzulässiger Wiederherstellungspfad."); string target = SafePath(root, e.path), backup = SafePath(root, BackupName + "/" + j.backup + "/" + e.path);
            if (e.existed) { Need(File.Exists(backup) && Hash(backup) == e.oldHash, "Sicherung beschädigt: " + e.path); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(backup, target, true); } else if (File.Exists(target)) File.Delete(target);
        }
        File.Delete(p);
    }
    /// <summary>
    /// Order: verify, check the client, refuse rollback, require the game closed and no pending
    /// journal, then check the archive's size and hash.
    /// </summary>
    public static void Install(string root, string envelope, string archive, Action<int, string> progress, int failAfter = -1, bool testing = false) {
        Manifest m = Verify(envelope); ValidateClient(root, testing); CheckRollback(m, root); Need(!WowRunning(), "Bitte WoW zuerst vollständig schließen."); Need(!File.Exists(JournalPath(root)), "Ein früheres Update muss zuerst wiederhergestellt werden.");
        Need(new FileInfo(archive).Length == m.packageSize && Hash(archive) == m.packageSha256, "Ungültiges Updatepaket.");
        // With nothing changed, only the envelope is recorded as installed.
        List<Entry> changed = Changed(m, root); if (changed.Count == 0) { Atomic(SafePath(root, "NackensWorld-Backups/installed.json"), envelope); return; }
        string tag = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string backup = SafePath(root, BackupName + "/" + tag), staging = SafePath(root, BackupName + "/" + tag + "/staging"); Directory.CreateDirectory(staging);
        // Needs more than three times the unpacked size plus 128 MiB, e.g. over 3.125 GiB for 1
        // GiB of files.
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))); Need(drive.AvailableFreeSpace > m.files.Sum(f => f.size) * 3 + 128L * 1024 * 1024, "Nicht genug freier Platz für Update und Sicherung.");
        // The counts are equal, names are unique and each entry maps to exactly one manifest path,
        // so the zip holds exactly the manifest's files. All of them are extracted with bounded,
        // hashed copies, not only the changed ones.
        using (ZipArchive z = ZipFile.OpenRead(archive)) { Need(z.Entries.Count == m.files.Length, "Das Paket enthält unerwartete Dateien."); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry ze in z.Entries) { Need(seen.Add(ze.FullName), "Doppelte Datei im Paket."); Entry e = m.files.FirstOrDefault(x => x.path == ze.FullName); Need(e != null && ze.Length == e.size, "Unerwartete Datei im Paket."); string dest = SafePath(staging, ze.FullName); Directory.CreateDirectory(Path.GetDirectoryName(dest)); using (Stream inz = ze.Open(), outz = File.Create(dest)) { byte[] buf = new byte[65536]; long n = 0; int x; while ((x = inz.Read(buf, 0, buf.Length)) > 0) { n += x; Need(n <= e.size, "Datei ist zu groß."); outz.Write(buf, 0, x); } Need(n == e.size, "Unvollständige Datei."); } Need(Hash(dest) == e.sha256, "Inhaltsprüfung fehlgeschlagen: " + e.path); }
        }
        progress(75, "Sicherung vorbereiten …");
        Journal j = new Journal { backup = tag, status = "applying" };
        // installed.json is journaled too, so a failed install also restores the previous record.
        foreach (string rel in changed.Select(x => x.path).Concat(new[] { "NackensWorld-Backups/installed.json" })) {
            string file = SafePath(root, rel); JournalEntry je = new JournalEntry { path = rel, existed = File.Exists(file) };
            // The ReadWrite, FileShare.None probe fails early on a locked or read-only file before
            // any file is replaced. oldHash lets Recover verify the backup.
            if (je.existed) { using (FileStream probe = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } string bf = SafePath(backup, rel); Directory.CreateDirectory(Path.GetDirectoryName(bf)); File.Copy(file, bf, false); je.oldHash = Hash(file); Need(Hash(bf) == je.oldHash, "Sicherung konnte nicht geprüft werden."); }
            j.entries.Add(je);
        }
        Need(!WowRunning(), "WoW wurde inzwischen gestartet. Bitte schließen.");
        // The journal is written before the first target is touched, so after a crash Recover can
        // roll back, and Install refuses to run until it does.
        Atomic(JournalPath(root), Json.Serialize(j));
        int count = 0;
        try {
            foreach (Entry e in changed) { string dest = SafePath(root, e.path); Directory.CreateDirectory(Path.GetDirectoryName(dest)); string tmp = dest + ".nw-" + tag;
                // Install progress covers 75–99%: file 3 of 4 gives 75 + 72 / 4 = 93.
                File.Copy(SafePath(staging, e.path), tmp, false); if (File.Exists(dest)) File.Replace(tmp, dest, null); else File.Move(tmp, dest); Need(Hash(dest) == e.sha256, "Prüfung nach dem Austausch fehlgeschlagen."); count++; progress(75 + count * 24 / changed.Count, "Installieren · " + count + " / " + changed.Count);
                // Test hook: a non-negative failAfter throws after that many files to exercise
                // rollback.
                if (failAfter >= 0 && count >= failAfter) throw new IOException("Absichtlich ausgelöster Testfehler."); }
            // Records the envelope, marks the journal committed, then deletes it; a crash between
            // those steps leaves a committed journal that Recover only deletes.
            Atomic(SafePath(root, "NackensWorld-Backups/installed.json"), envelope); j.status = "committed"; Atomic(JournalPath(root), Json.Serialize(j)); File.Delete(JournalPath(root));
        } catch { Recover(root); throw; }
        // Confirms staging lies under the client's backup folder before deleting it recursively;
        // the backup copies stay.
        Need(staging.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + BackupName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Ungültiger temporärer Ordner."); Directory.Delete(staging, true); progress(100, "Fertig. Dein Client ist aktuell.");
    }
}
