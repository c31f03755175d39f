/*
 * Runs a launcher window that keeps a client folder up to date and then starts it. The chosen
 * folder is kept in settings.json under Engine.Home. Once the window is shown, Check fetches an
 * update envelope and verifies it into a Manifest, then compares the client files against it. The
 * non-null `manifest` field means an update is pending. The update button dispatches on that field
 * to Check or Apply. Play only starts the client once the envelope stored in installed.json still
 * matches the files on disk. `busy` disables the action buttons and blocks closing while any of
 * these steps runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public class MainForm : Form
{
    private readonly Color bg = Color.FromArgb(13, 24, 28);
    private readonly Color panelColor = Color.FromArgb(23, 39, 43);
    private readonly Color accent = Color.FromArgb(142, 221, 176);
    private readonly Color muted = Color.FromArgb(158, 180, 179);
    private Label status, version, folder;
    private Button update, play, choose, web, cancel;
    private ProgressBar progress;
    private TextBox notes;
    private LocalSettings settings;
    /// <summary>
    /// `envelope` is the raw text from the last Check; Apply hands it to Install, and Check stores
    /// it as installed.json, so it must stay paired with the `manifest` verified from it.
    /// </summary>
    private string envelope; private Manifest manifest; private bool busy;
    /// <summary>
    /// Exists only while Apply runs; SetBusy enables the cancel button only when it is non-null, so
    /// Check and Play cannot be cancelled.
    /// </summary>
    private CancellationTokenSource cts;

    /// <summary>
    /// With preview set, the automatic check on Shown is skipped.
    /// </summary>
    public MainForm(bool preview = false)
    {
        Text = "Mists of Selveto";
        ClientSize = new Size(760, 540);
        MinimumSize = new Size(776, 579);
        BackColor = bg; ForeColor = Color.White; Font = new Font("Segoe UI", 10F); StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Controls.Add(new Label { Text = "MISTS OF SELVETO", Font = new Font("Segoe UI Semibold", 27F), ForeColor = Color.White, AutoSize = true, Location = new Point(32, 26) });
        Controls.Add(new Label { Text = "DEIN TOR NACH PANDARIA", ForeColor = accent, Font = new Font("Segoe UI", 9F, FontStyle.Bold), AutoSize = true, Location = new Point(36, 79) });
        version = new Label { Text = "MoP 5.4.8 · Build 18414", ForeColor = muted, AutoSize = true, Location = new Point(36, 111) };
        Controls.Add(version);
        notes = new TextBox { Text = "Willkommen in Mists of Selveto.\r\n\r\nWähle deinen vorhandenen englischen MoP-Client. Der Launcher lädt die gemeinsamen Client-Erweiterungen und startet anschließend WoW.\r\n\r\nDie Serveradresse wird beim Klick auf Spielen automatisch eingetragen. Für den normalen Zugang brauchst du kein Tailscale. Updates funktionieren direkt über das Internet.",
            Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = panelColor, ForeColor = Color.FromArgb(217, 232, 227),
            Location = new Point(36, 150), Size = new Size(688, 156), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ScrollBars = ScrollBars.Vertical };
        Controls.Add(notes);
        folder = new Label { Text = "Noch kein Clientordner ausgewählt", ForeColor = muted, AutoEllipsis = true, Location = new Point(36, 322), Size = new Size(510, 26), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        Controls.Add(folder);
        choose = ButtonAt("Ordner wählen", 566, 315, 158); choose.Anchor = AnchorStyles.Top | AnchorStyles.Right; choose.Click += delegate { Choose(); };
        status = new Label { Text = "Bereit", ForeColor = accent, Location = new Point(36, 363), Size = new Size(688, 36), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        Controls.Add(status);
        progress = new ProgressBar { Location = new Point(36, 407), Size = new Size(688, 7), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        Controls.Add(progress);
        // The same button checks when nothing is pending and installs when a verified manifest is
        // waiting.
        update = ButtonAt("Updates prüfen", 36, 433, 220); update.Click += async delegate { if (manifest == null) await Check(); else await Apply(); };
        play = ButtonAt("Spielen", 274, 433, 178); play.BackColor = accent; play.ForeColor = bg; play.Click += async delegate { await Play(); };
        // The null test matters because Apply disposes and clears the source in its finally block.
        cancel = ButtonAt("Abbrechen", 470, 433, 110); cancel.Enabled = false; cancel.Click += delegate { if (cts != null) cts.Cancel(); };
        web = ButtonAt("Homepage ↗", 594, 433, 130); web.Anchor = AnchorStyles.Top | AnchorStyles.Right; web.Click += delegate {
            // Mono's shell execute cannot open a web address on Linux, so there the desktop's own
            // opener is handed the page.
            try { System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new System.Diagnostics.ProcessStartInfo("xdg-open", "https://community.example") : new System.Diagnostics.ProcessStartInfo("https://community.example") { UseShellExecute = true }); } catch (Exception e) { Error(e); } };
        Controls.Add(new Label { Text = "Launcher " + ReleaseSettings.DisplayVersion + " · Serveradresse automatisch · Updates mit Signaturprüfung", ForeColor = muted, AutoSize = true, Location = new Point(36, 493), Font = new Font("Segoe UI", 8F) });
        Directory.CreateDirectory(Engine.Home);
        // Any missing, unreadable or malformed settings file falls back to defaults instead of
        // stopping the launcher.
        try { settings = Engine.Json.Deserialize<LocalSettings>(File.ReadAllText(Path.Combine(Engine.Home, "settings.json"))); } catch { settings = new LocalSettings(); }
        if (settings == null) settings = new LocalSettings();
        // An empty client path stands for "no folder chosen yet" throughout the form.
        folder.Text = settings.client.Length > 0 ? settings.client : "Noch kein Clientordner ausgewählt";
        // Keeping focus and the caret away from the notes box stops its text from opening
        // selected.
        notes.TabStop = false;
        ActiveControl = choose;
        notes.Select(0, 0);
        if (!preview) Shown += async delegate { await Check(); };
        // Closing is refused while busy, so a running download or install is not cut off by the
        // window closing.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) { e.Cancel = true; status.Text = "Bitte das laufende Update abwarten oder den Download abbrechen."; } };
    }
    private Button ButtonAt(string text, int x, int y, int width) { Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 44), BackColor = panelColor, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand }; b.FlatAppearance.BorderColor = Color.FromArgb(55, 79, 79); Controls.Add(b); return b; }
    /// <summary>
    /// The homepage button is left out, so it stays usable during long operations.
    /// </summary>
    private void SetBusy(bool value) { busy = value; choose.Enabled = update.Enabled = play.Enabled = !value; cancel.Enabled = value && cts != null; }
    /// <summary>
    /// Download and Install call this from background tasks, so updates are posted to the UI
    /// thread. The value is clamped, e.g. 130 shows as 100 and -5 as 0.
    /// </summary>
    private void Report(int value, string message) { if (InvokeRequired) { BeginInvoke(new Action(delegate { Report(value, message); })); return; } progress.Value = Math.Max(0, Math.Min(100, value)); status.Text = message; }
    /// <summary>
    /// Cancellation gets a fixed message. Every other error shows its own message, and the full
    /// exception text goes to the log.
    /// </summary>
    private void Error(Exception e) { status.Text = e is OperationCanceledException ? "Download abgebrochen. Bereits geprüfte Teile bleiben erhalten." : e.Message; Log(e.ToString()); }
    /// <summary>
    /// Logging failures are swallowed, so writing the log can never raise a second error inside a
    /// catch block.
    /// </summary>
    private void Log(string value) { try { File.AppendAllText(Path.Combine(Engine.Home, "launcher.log"), DateTime.Now.ToString("s") + " " + value + "\r\n"); } catch { } }
    private void Choose()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "MoP 5.4.8 (18414), englischer Client: Ordner mit Wow.exe auswählen", SelectedPath = settings.client })
        {
            if (dialog.ShowDialog() != DialogResult.OK) return;
            // The folder is validated before it is saved. A new folder discards any pending
            // manifest, because that manifest was compared against the old files.
            try { Engine.ValidateClient(dialog.SelectedPath, false); settings.client = dialog.SelectedPath; Engine.Atomic(Path.Combine(Engine.Home, "settings.json"), Engine.Json.Serialize(settings)); folder.Text = settings.client; manifest = null; update.Text = "Updates prüfen"; status.Text = "Client ausgewählt. Bitte Updates prüfen."; }
            catch (Exception e) { Error(e); }
        }
    }
    private async Task Check()
    {
        // Clearing the manifest first means a failed check leaves the button in check mode.
        SetBusy(true); manifest = null; update.Text = "Updates prüfen"; Report(0, "Update-Server wird geprüft …");
        // Verification runs off the UI thread. Without a client folder it returns early, and
        // finally still clears busy. An existing journal file means an earlier install stopped
        // midway, so it is recovered, or the check aborts if the user declines. When no file
        // differs, the envelope is stored as installed.json and the manifest is dropped, so Play
        // can start. Otherwise the size is shown in MiB, e.g. 52428800 bytes / 1048576 = 50.0 MB.
        try { envelope = await Engine.FetchManifest(); Manifest found = await Task.Run(() => Engine.Verify(envelope)); notes.Text = "NEU · VERSION " + found.version + "\r\n\r\n" + string.Join("\r\n\r\n", found.notes.Select(n => "• " + n).ToArray()); version.Text = "MoP 5.4.8 · Update " + found.version + " · Server automatisch"; if (settings.client.Length == 0) { status.Text = "Update bereit. Wähle zuerst deinen Clientordner."; return; } Engine.ValidateClient(settings.client, false); if (File.Exists(Engine.JournalPath(settings.client))) { DialogResult recover = MessageBox.Show("Ein vorheriges Update wurde unterbrochen. Die gesicherten Dateien jetzt wiederherstellen?", "Wiederherstellen", MessageBoxButtons.YesNo, MessageBoxIcon.Question); if (recover != DialogResult.Yes) throw new InvalidOperationException("Bitte zuerst das unterbrochene Update wiederherstellen."); await Task.Run(delegate { Engine.Recover(settings.client); }); } Engine.CheckRollback(found, settings.client); List<Entry> items = await Task.Run(delegate { return Engine.Changed(found, settings.client); }); manifest = found; update.Text = items.Count == 0 ? "Erneut prüfen" : "Update installieren"; if (items.Count == 0) { Engine.Atomic(Engine.SafePath(settings.client, "NackensWorld-Backups/installed.json"), envelope); manifest = null; Report(100, "Alles aktuell. Bereit zum Spielen."); } else Report(0, items.Count + " Dateien werden aktualisiert · Download " + (found.packageSize / 1048576.0).ToString("0.0") + " MB"); }
        catch (Exception e) { Error(e); } finally { SetBusy(false); }
    }
    private async Task Apply()
    {
        // Reached only by a direct call without a pending manifest; it checks instead of
        // installing nothing.
        if (manifest == null) { await Check(); return; }
        cts = new CancellationTokenSource(); SetBusy(true);
        // Cancellation is tested once more after the download. The cancel button is then disabled
        // because the Install call is given no token. The manifest is cleared only after Install
        // returns, so a failed install leaves the button in install mode.
        try { Engine.ValidateClient(settings.client, false); Engine.Need(!Engine.WowRunning(), "Bitte WoW zuerst vollständig schließen."); string path = await Engine.Download(manifest, Report, cts.Token); cts.Token.ThrowIfCancellationRequested(); cancel.Enabled = false; await Task.Run(delegate { Engine.Install(settings.client, envelope, path, Report, -1, false); }); manifest = null; update.Text = "Erneut prüfen"; }
        catch (Exception e) { Error(e); } finally { cts.Dispose(); cts = null; SetBusy(false); }
    }
    private async Task Play()
    {
        SetBusy(true);
        try { Engine.ValidateClient(settings.client, false); Engine.Need(!File.Exists(Engine.JournalPath(settings.client)), "Bitte zuerst das unterbrochene Update wiederherstellen."); Engine.Need(manifest == null, "Bitte das verfügbare Update zuerst installieren."); string known = Engine.SafePath(settings.client, "NackensWorld-Backups/installed.json"); Engine.Need(File.Exists(known), "Bitte den Client zuerst auf Updates prüfen."); Manifest stored = Engine.Verify(File.ReadAllText(known)); List<Entry> changed = await Task.Run(delegate { return Engine.Changed(stored, settings.client); }); Engine.Need(changed.Count == 0, "Clientdateien wurden geändert. Bitte Updates prüfen und reparieren."); Engine.Need(!Engine.WowRunning(), "WoW läuft bereits."); Report(100, "Aktuelle Serveradresse wird geprüft …"); string server = settings.serverOnThisComputer ? "127.0.0.1:3725" : await Engine.FetchServerAddress(); Engine.ConfigureServer(settings.client, server, false); var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(settings.client, "Wow.exe")) { WorkingDirectory = settings.client, UseShellExecute = true }; System.Diagnostics.Process.Start(psi); status.Text = "WoW gestartet. Viel Spaß in Mists of Selveto!"; }
        catch (Exception e) { Error(e); } finally { SetBusy(false); }
    }
}
