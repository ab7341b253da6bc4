/*
 * Downloads a release manifest, rebuilds each listed game file from SHA-256-named chunks that are
 * either cached on disk or fetched over HTTP, verifies the result and starts the game from a small
 * Windows Forms window. UpdateAndPlay runs when the form is shown or the button is clicked, and it
 * runs Install on a worker thread. Install holds an exclusive lock file, assembles the release in
 * a staging folder, moves that folder into versions and records the version name in current.txt.
 * If an update fails, CurrentGame reads that record back to offer the last installed build. The
 * fetched and reused byte counters are written by the worker and shown by ShowStatus on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// Install accepts this manifest only when schema is 1, the version name passes the same pattern
/// CurrentGame uses, and files is non-null with at most 20000 entries.
/// </summary>
[DataContract] public class Release { [DataMember] public int schema; [DataMember] public string version; [DataMember] public Entry[] files; }
/// <summary>
/// The path is slash-separated and relative to the version folder. Writing the chunks in order must
/// give exactly bytes bytes whose lowercase hex SHA-256 equals sha256.
/// </summary>
[DataContract] public class Entry { [DataMember] public string path; [DataMember] public long bytes; [DataMember] public string sha256; [DataMember] public Chunk[] chunks; }
/// <summary>
/// The hash names both the local cache file and the remote object. The bytes value is the
/// decompressed size, which Install caps at 1048576.
/// </summary>
[DataContract] public class Chunk { [DataMember] public string hash; [DataMember] public int bytes; }

public class Launcher : Form {
    const string Origin = "https://updates.game.example/";
    readonly string root;
    /// <summary>
    /// This is true unless the UI culture's two-letter language code is "cs".
    /// </summary>
    readonly bool en;
    Label info = new Label(), detail = new Label();
    ProgressBar progress = new ProgressBar();
    Button play = new Button();
    /// <summary>
    /// Set while an update runs. It makes repeated calls to UpdateAndPlay return at once, and it
    /// cancels attempts to close the window.
    /// </summary>
    bool running;
    /// <summary>
    /// These are byte totals that the worker thread adds to and ShowStatus converts to MB for
    /// display.
    /// </summary>
    internal long fetched, reused;

    /// <summary>
    /// Returns the first argument for a Czech UI and the second for any other language.
    /// </summary>
    string L(string cs, string english) { return en ? english : cs; }

    [STAThread] public static void Main(string[] args) {
        // TLS 1.2 is set before the first request is created.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Launcher());
    }
    public Launcher() {
        root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cerwars", "install");
        en = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "cs";
        Text = "Čerwars"; Size = new Size(650, 330); MinimumSize = MaximumSize = Size; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(17, 22, 32); ForeColor = Color.White; Font = new Font("Segoe UI", 11);
        var title = new Label { Text = "ČERWARS", Font = new Font("Segoe UI", 29, FontStyle.Bold), AutoSize = true, Location = new Point(28, 22) };
        Controls.Add(title);
        info.SetBounds(30, 100, 575, 45);
        info.Text = L("Připravuji aktualizaci…", "Preparing update…"); Controls.Add(info);
        progress.SetBounds(32, 157, 570, 12); Controls.Add(progress);
        detail.SetBounds(30, 182, 575, 35); detail.ForeColor = Color.FromArgb(160, 182, 165); Controls.Add(detail);
        play.SetBounds(32, 225, 570, 40); play.Text = L("Aktualizovat a hrát", "Update and play"); play.FlatStyle = FlatStyle.Flat; play.BackColor = Color.FromArgb(58, 83, 49);
        play.Click += async (s, e) => await UpdateAndPlay();
        Controls.Add(play);
        // The update starts by itself on first display. If the button is clicked during that run,
        // the running flag makes the second call a no-op.
        Shown += async (s, e) => await UpdateAndPlay();
        FormClosing += (sender, e) => { if (running) e.Cancel = true; };
    }

    void ShowStatus(string s, int pct) {
        // Called from the worker thread, so the UI update is posted with BeginInvoke. The
        // percentage is clamped to 0..100, and 3145728 bytes shows as 3.00 MB.
        if (IsDisposed) return;
        BeginInvoke(new Action(() => {
            info.Text = s; progress.Value = Math.Min(100, Math.Max(0, pct));
            detail.Text = string.Format(L("Staženo: {0:F2} MB · použito z disku: {1:F2} MB", "Downloaded: {0:F2} MB · reused from disk: {1:F2} MB"), fetched / 1048576.0, reused / 1048576.0);
        }));
    }

    async Task UpdateAndPlay() {
        if (running) return; running = true; play.Enabled = false;
        try {
            // Install runs off the UI thread. The code after the await resumes on the UI thread,
            // which is why info can be set directly in the catch block.
            string exe = await Task.Run<string>(() => Install());
            // The game starts with its own folder as the working directory.
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
            running = false; Close();
        } catch (Exception e) {
            info.Text = L("Aktualizace se nezdařila: ", "Update failed: ") + e.Message;
            // On any failure, the last version named in current.txt can still be offered, but only
            // if its executable exists.
            string old = CurrentGame();
            if (old != null) {
                DialogResult r = MessageBox.Show(L("Spustit dříve ověřenou verzi bez aktualizace?", "Launch the previously verified version without updating?"), "Čerwars", MessageBoxButtons.YesNo);
                if (r == DialogResult.Yes) { Process.Start(new ProcessStartInfo(old) { WorkingDirectory = Path.GetDirectoryName(old) }); running = false; Close(); }
            }
        } finally { running = false; play.Enabled = true; }
    }

    internal string CurrentGame() {
        try {
            string cid = File.ReadAllText(Path.Combine(root, "current.txt")).Trim();
            // The name must be 1 to 80 characters, start with a letter or digit and contain no
            // separators, so it stays a single folder name under versions. A missing file or a
            // read error goes to the catch and yields null.
            if (!Regex.IsMatch(cid, "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,79}$")) return null;
            string path = Path.Combine(root, "versions", cid, "Cerwars.exe");
            return File.Exists(path) ? path : null;
        } catch { return null; }
    }
    /// <summary>
    /// Produces 64 lowercase hex characters with no dashes, which is the form ValidHash and the
    /// manifest use.
    /// </summary>
    static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    static string FileHash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream f = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Makes up to three attempts and returns the body of the first one that succeeds. If all three
    /// fail, it rethrows the last exception.
    /// </summary>
    byte[] Download(string relative, int limit) {
        Exception last = null;
        for (int a = 0; a < 3; a++) {
            try {
                // The origin can be overridden by an environment variable. The relative path is
                // resolved against the origin, and any result on another scheme or host is
                // refused.
                Uri origin = new Uri(Environment.GetEnvironmentVariable("CERWARS_UPDATE_ORIGIN") ?? Origin), uri = new Uri(origin, relative);
                if (uri.Scheme != origin.Scheme || uri.Host != origin.Host) throw new IOException("Invalid update origin");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                // Connecting and each read time out after 15 seconds. Redirects are not followed
                // automatically.
                request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.AllowAutoRedirect = false; request.UserAgent = "CerwarsLauncher/1";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream ms = new MemoryStream()) {
                    byte[] buffer = new byte[32768]; int n;
                    // The size is checked before each write, so a body larger than limit fails
                    // without buffering more than limit plus one read.
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { if (ms.Length + n > limit) throw new IOException("Download size limit"); ms.Write(buffer, 0, n); }
                    // Only completed downloads are added to fetched.
                    byte[] bytes = ms.ToArray(); fetched += bytes.Length; return bytes;
                }
            } catch (Exception e) { last = e; }
        }
        throw last;
    }
    internal static string SafePath(string baseDir, string relative) {
        // Rejects empty paths, colons, backslashes, a leading slash and more than 24 segments.
        if (string.IsNullOrEmpty(relative) || relative.IndexOf(':') >= 0 || relative.IndexOf('\\') >= 0 || relative.StartsWith("/") || relative.Split('/').Length > 24) throw new IOException("Invalid release path");
        // Rejects empty segments (such as "a//b" or a trailing slash), "." and "..", and segments
        // ending in a dot or a space.
        foreach (string part in relative.Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")) throw new IOException("Invalid path segment");
        string full = Path.GetFullPath(Path.Combine(baseDir, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The base directory gets a trailing separator before the comparison, so a sibling folder
        // whose name starts with the same text does not pass. The comparison ignores case.
        if (!full.StartsWith(Path.GetFullPath(baseDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Path escapes installation");
        return full;
    }
    internal string Install() {
        Directory.CreateDirectory(root);
        // The lock file is held with FileShare.None for the whole install. A second concurrent
        // instance fails to open it, and that IOException surfaces as an update failure.
        using (FileStream locked = new FileStream(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
        // Appending the current ticks makes every manifest URL different. The manifest is limited
        // to 8 MiB.
        byte[] manifestBytes = Download("channel/stable.json?t=" + DateTime.UtcNow.Ticks, 8 * 1024 * 1024);
        Release release; using (MemoryStream ms = new MemoryStream(manifestBytes)) release = (Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(ms);
        if (release.schema != 1 || !Regex.IsMatch(release.version ?? "", "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,79}$") || release.files == null || release.files.Length > 20000) throw new IOException("Invalid release manifest");
        string chunks = Path.Combine(root, "chunks"), versions = Path.Combine(root, "versions");
        string staging = Path.Combine(versions, release.version + ".partial"), final = Path.Combine(versions, release.version);
        Directory.CreateDirectory(chunks); Directory.CreateDirectory(versions); Directory.CreateDirectory(staging);
        long total = 0, done = 0; HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This first pass validates every entry before anything is downloaded. SafePath is called
        // only for its checks. Paths must be unique ignoring case, and each file may be at most 2
        // GiB.
        foreach (Entry entry in release.files) { SafePath(staging, entry.path); if (!paths.Add(entry.path) || entry.bytes < 0 || entry.bytes > 2147483648 || !ValidHash(entry.sha256) || entry.chunks == null) throw new IOException("Invalid file manifest"); total += entry.bytes; }
        if (!paths.Contains("Cerwars.exe")) throw new IOException("Missing game executable");
        // Releases larger than 8 GiB in total are refused.
        if (total > 8589934592) throw new IOException("Release size limit");
        bool completeExisting = true;
        foreach (Entry entry in release.files) {
            string existing = SafePath(final, entry.path);
            if (!File.Exists(existing) || new FileInfo(existing).Length != entry.bytes || FileHash(existing) != entry.sha256) { completeExisting = false; break; }
        }
        // If every file in the existing version folder already matches, that folder is used as it
        // is, and current.txt is not rewritten.
        if (completeExisting) return Path.Combine(final, "Cerwars.exe");
        foreach (Entry entry in release.files) {
            string target = SafePath(staging, entry.path); Directory.CreateDirectory(Path.GetDirectoryName(target));
            string unchanged = SafePath(final, entry.path);
            // A file that is already correct in the existing folder of the same version is copied
            // instead of being rebuilt from chunks.
            if (File.Exists(unchanged) && new FileInfo(unchanged).Length == entry.bytes && FileHash(unchanged) == entry.sha256) {
                File.Copy(unchanged, target, true);
                reused += entry.bytes; done += entry.bytes;
                continue;
            }
            using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write)) {
                foreach (Chunk chunk in entry.chunks) {
                    if (!ValidHash(chunk.hash) || chunk.bytes < 0 || chunk.bytes > 1048576) throw new IOException("Invalid chunk");
                    string local = Path.Combine(chunks, chunk.hash); byte[] data = null;
                    // A cached chunk is used only when both its length and its hash match.
                    // Otherwise it is downloaded again.
                    if (File.Exists(local)) { byte[] existing = File.ReadAllBytes(local); if (existing.Length == chunk.bytes && Hash(existing) == chunk.hash) { data = existing; reused += chunk.bytes; } }
                    if (data == null) {
                        // A compressed chunk may be at most 1200000 bytes.
                        byte[] compressed = Download("chunks/" + chunk.hash + ".gz", 1200000);
                        using (GZipStream gz = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress)) using (MemoryStream ms = new MemoryStream()) {
                            byte[] b = new byte[32768]; int n;
                            // Decompression stops with an error as soon as the output would exceed
                            // the declared chunk size.
                            while ((n = gz.Read(b, 0, b.Length)) > 0) { if (ms.Length + n > chunk.bytes) throw new IOException("Chunk size limit"); ms.Write(b, 0, n); }
                            data = ms.ToArray();
                        }
                        if (data.Length != chunk.bytes || Hash(data) != chunk.hash) throw new IOException("Chunk SHA256 mismatch");
                        // The chunk is written to a temporary file and then moved, so no partially
                        // written chunk ever appears under its hash name.
                        string tmp = local + ".tmp"; File.WriteAllBytes(tmp, data);
                        if (File.Exists(local)) File.Delete(local);
                        File.Move(tmp, local);
                    }
                    output.Write(data, 0, data.Length); done += data.Length;
                    // done includes reused bytes. For example, 50 MiB done out of 200 MiB shows
                    // 25. Math.Max avoids division by zero when every file is empty.
                    ShowStatus(L("Ověřuji a aktualizuji: ", "Verifying and updating: ") + entry.path, (int)(done * 100 / Math.Max(1, total)));
                }
            }
            // The whole file is checked again after its chunks are concatenated.
            if (new FileInfo(target).Length != entry.bytes || FileHash(target) != entry.sha256) throw new IOException("File SHA256 mismatch: " + entry.path);
        }
        // An older, incomplete copy of this version is renamed aside with a ticks suffix rather
        // than deleted.
        if (Directory.Exists(final)) Directory.Move(final, final + "-" + DateTime.UtcNow.Ticks);
        Directory.Move(staging, final);
        string cf = Path.Combine(root, "current.txt"), tmp2 = cf + ".tmp";
        // The new version name is written to a temporary file first. File.Replace then swaps it in
        // and keeps the former contents as current.txt.previous.
        File.WriteAllText(tmp2, release.version); if (File.Exists(cf)) File.Replace(tmp2, cf, cf + ".previous"); else File.Move(tmp2, cf);
        return Path.Combine(final, "Cerwars.exe");
        }
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex digits.
    /// </summary>
    static bool ValidHash(string s) { return s != null && Regex.IsMatch(s, "^[0-9a-f]{64}$"); }
}
