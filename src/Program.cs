using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace EvnoRia;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        using var mutex = new System.Threading.Mutex(true, @"EvnoRia.Single", out bool firstInstance);
        // The updated copy is allowed past the mutex check because the old process may not have
        // exited yet.
        if (!firstInstance && !args.Contains("--updated"))
        {
            MessageBox.Show("EvnoRia is already running.", "ZendaRio");
            return;
        }

        // After a self-update the old binary leaves a .old file behind
        string? old = Environment.ProcessPath + ".old";
        // The old process may still hold the file, so deletion is retried up to ten times, 300 ms
        // apart.
        for (int i = 0; i < 10 && File.Exists(old); i++)
        {
            try { File.Delete(old); } catch { Thread.Sleep(300); }
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
public class ManifestFile
{
    public string path { get; set; }
    public long size { get; set; }
    public string sha256 { get; set; }
    public bool critical { get; set; }
    public bool once { get; set; }
}

public class ManifestLauncher
{
    public string? version { get; set; }
    public long size { get; set; }
    public string? sha256 { get; set; }
}

public class Manifest
{
    public int schema { get; set; }
    public string version { get; set; }
    public string? objects { get; set; }
    public long totalSize { get; set; }
    public ManifestLauncher launcher { get; set; }
    public List<ManifestFile> files { get; set; }
}

class Envelope
{
    public string keyId { get; set; }
    public string payload { get; set; }
    public string signature { get; set; }
}

/// <summary>Local state file: what is installed and its content hashes.</summary>
public class StateEntry
{
    public long size { get; set; }
    public long mtime { get; set; }
    public string? sha256 { get; set; }
}

public class LocalState
{
    public string? version { get; set; }
    public Dictionary<string, StateEntry> files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
public static class Config
{
    // Base URL of the files for the launcher (HTTPS); EVNORIA_BASE_URL points it elsewhere.
    public static string BaseUrl => Environment.GetEnvironmentVariable("EVNORIA_BASE_URL") ?? "https://zendario.example/launcher/";
    public static string PanelUrl => BaseUrl + "launcher.html";
    public const string BasePath = "/launcher/";

    // Public key that signs the manifest; EVNORIA_PUBLIC_KEY goes with EVNORIA_BASE_URL.
    public static string PublicKey => Environment.GetEnvironmentVariable("EVNORIA_PUBLIC_KEY") ?? "I04bkki79Cira5VjNr1qqjJdPKFdKEn9fAkWbHhus+Y=";

    public static readonly string AppData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvnoRia");

    // Launcher version, taken from the assembly so there is a single place to bump
    public static Version Current => typeof(Config).Assembly.GetName().Version ?? new Version(1, 0);
}

public class Updater
{
    public string GameDir;
    public Manifest? Manifest;
    public Action<string>? Phase;

    // One reused client with proper timeouts.
    public static readonly HttpClient Http = CreateHttp();

    static HttpClient CreateHttp()
    {
        // Decompression stays off so the bytes written to disk are exactly the bytes that were
        // hashed.
        var h = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.None
        });
        // No overall timeout because large downloads can take long; stalls are handled per read
        // instead.
        h.Timeout = Timeout.InfiniteTimeSpan;
        h.DefaultRequestHeaders.UserAgent.ParseAdd("EvnoRia/" + Config.Current.ToString(3));
        return h;
    }

    // Local state (<game dir>\.zendario\state.json): avoids re-hashing
    // every file on every launch when the files have not changed.
    string StateDir => Path.Combine(GameDir, ".zendario");
    string StatePath => Path.Combine(StateDir, "state.json");
    public LocalState State = new();
    readonly object stateLock = new();

    public Action<string, string> Status = (_, _) => { };
    public Action<long, long> Progress = (_, _) => { };

    public Updater(string gameDir) { GameDir = gameDir; LoadState(); }

    void LoadState()
    {
        try
        {
            if (File.Exists(StatePath))
                State = JsonSerializer.Deserialize<LocalState>(File.ReadAllText(StatePath)) ?? new();
        }
        catch { State = new(); }
        // Rebuilt with a case-insensitive comparer because the deserialized dictionary uses the
        // default comparer, and a null files value becomes empty.
        State.files = new(State.files ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    public void SaveState()
    {
        lock (stateLock)
        {
            Directory.CreateDirectory(StateDir);
            // Written to a temporary file and then moved over the real one, so an interrupted save
            // leaves the previous state intact.
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(State));
            File.Move(tmp, StatePath, true);
        }
    }

    /// <summary>There is a state and the game exists: it is a real installation.</summary>
    public bool LooksInstalled => State.version != null
        && File.Exists(Path.Combine(GameDir, "system", "l2.exe"));

    public async Task<Manifest> FetchManifest(CancellationToken ct)
    {
        // The tick count in the query keeps caches from serving an older manifest.
        var txt = await Http.GetStringAsync(Config.BaseUrl + "manifest.json?t=" + DateTime.UtcNow.Ticks, ct);
        var env = JsonSerializer.Deserialize<Envelope>(txt)!;
        var payload = Convert.FromBase64String(env.payload);
        var sig = Convert.FromBase64String(env.signature);
        var v = new Ed25519Signer();
        v.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(Config.PublicKey), 0));
        v.BlockUpdate(payload, 0, payload.Length);
        // Nothing from the payload is parsed or used until the Ed25519 signature over its raw
        // bytes has been verified.
        if (!v.VerifySignature(sig)) throw new Exception("The update manifest signature is invalid.");
        Manifest = JsonSerializer.Deserialize<Manifest>(Encoding.UTF8.GetString(payload))!;
        if (Manifest.schema != 1 || Manifest.files == null) throw new Exception("Unknown update manifest format.");
        // Paths with "..", rooted paths or hashes that are not 64 hex characters are rejected,
        // since paths are combined with the game directory and hashes name the object URL and part
        // file.
        foreach (var f in Manifest.files)
            if (f.path.Contains("..") || Path.IsPathRooted(f.path) || f.sha256.Length != 64)
                throw new Exception("Invalid file path in the update manifest.");
        return Manifest;
    }

    public static string Sha(string file, Action<long>? onBytes = null)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1 << 20]; int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) { h.AppendData(buf, 0, n); onBytes?.Invoke(n); }
        return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
    }

    public string Full(ManifestFile f) => Path.Combine(GameDir, f.path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Objects are stored by hash with the first two characters as a folder, so "ab12…" becomes
    /// objects/ab/ab12….
    /// </summary>
    string ObjUrl(string sha) => Config.BaseUrl + (Manifest.objects ?? "objects/") + sha[..2] + "/" + sha;

    /// <summary>Compares the local files with the manifest. full=true rehashes everything.</summary>
    public List<ManifestFile> Check(bool full, CancellationToken ct)
    {
        var need = new List<ManifestFile>();
        long totalHash = Manifest.files.Sum(f => f.size), done = 0;
        int i = 0;
        foreach (var f in Manifest.files)
        {
            ct.ThrowIfCancellationRequested();
            i++;
            string p = Full(f);
            var fi = new FileInfo(p);
            // A missing file still adds its size to done so the hashing progress bar reaches the
            // total.
            if (!fi.Exists) { need.Add(f); done += f.size; continue; }
            // Files marked once and user-editable files count as done as soon as they exist,
            // whatever their size or content.
            if (f.once || UserFiles.Contains(f.path)) { done += f.size; continue; }
            if (fi.Length != f.size) { need.Add(f); done += f.size; continue; }
            long mt = fi.LastWriteTimeUtc.Ticks;
            string sha;
            // The cached hash is trusted only when both size and last-write ticks match what was
            // recorded; any touch to the file forces a rehash.
            if (!full && State.files.TryGetValue(f.path, out var se) && se.size == fi.Length && se.mtime == mt)
            {
                sha = se.sha256!; done += f.size;
            }
            else
            {
                Status("Checking files...", $"{i}/{Manifest.files.Count}  {f.path}");
                sha = Sha(p, n => { done += n; Progress(done, totalHash); });
                lock (stateLock) State.files[f.path] = new StateEntry { size = fi.Length, mtime = mt, sha256 = sha };
            }
            if (sha != f.sha256) need.Add(f);
            if (i % 50 == 0) Progress(done, totalHash);
        }
        // Saved once after the loop instead of per file, so hashes computed during this check
        // persist even when nothing needs downloading.
        SaveState();
        return need;
    }

    /// <summary>Downloads all the files in parallel with resume.</summary>
    public async Task Download(List<ManifestFile> need, CancellationToken ct)
    {
        string parts = Path.Combine(StateDir, "parts");
        Directory.CreateDirectory(parts);
        long total = need.Sum(f => f.size), done = 0;
        // Count the progress that already exists in the .part files, so a
        // resumed download does not look like it restarted from zero.
        foreach (var f in need.DistinctBy(f => f.sha256))
        {
            string pp = Path.Combine(parts, f.sha256 + ".part");
            // Capped at the file size so an oversized part cannot push progress above the total.
            // Entries with the same content share one part, so it is counted once.
            if (File.Exists(pp)) done += Math.Min(new FileInfo(pp).Length, f.size);
        }
        // Largest files are queued first so the four workers are less likely to end with one big
        // file running alone. Entries with the same content share one part file, so one worker
        // takes them one after the other.
        var queue = new ConcurrentQueue<IGrouping<string, ManifestFile>>(need.GroupBy(f => f.sha256).OrderByDescending(g => g.First().size));
        int finished = 0;
        var lastSave = Stopwatch.StartNew();

        void Add(long n) => Progress(Interlocked.Add(ref done, n), total);

        async Task Worker()
        {
            while (queue.TryDequeue(out var same))
                foreach (var f in same)
                {
                    await One(f, parts, Add, ct);
                    int fin = Interlocked.Increment(ref finished);

                    // Save the state about once a minute during long downloads. If
                    // the process dies in the middle, the files already done are
                    // verified by hash on the next run instead of being downloaded
                    // again.
                    if (lastSave.Elapsed.TotalSeconds >= 60)
                    {
                        lastSave.Restart();
                        SaveState();
                    }

                    Status("Downloading...", $"My Island\r\n{fin}/{need.Count} files");
                }
        }

        try
        {
            await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(Worker, ct)));
        }
        finally
        {
            // Also save when the download stops (cancelled or failed), so the
            // files that were already done are not lost on the next run.
            SaveState();
        }
    }

    async Task One(ManifestFile f, string parts, Action<long> add, CancellationToken ct)
    {
        string part = Path.Combine(parts, f.sha256 + ".part");
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A part longer than the expected size cannot be a prefix of the object, so it is
        // discarded rather than resumed; progress counted it only up to the size.
        if (have > f.size) { File.Delete(part); add(-f.size); have = 0; }
        if (have < f.size)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ObjUrl(f.sha256));
            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // A server that ignores Range answers 200 with the full body; the part is then
            // recreated from scratch and the progress already counted for it is subtracted.
            if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) { add(-have); have = 0; }
            using var src = await resp.Content.ReadAsStreamAsync(ct);
            using var dst = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 1 << 20);
            var buf = new byte[256 * 1024];
            // A read that stalls for a minute aborts the download
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            while (true)
            {
                // The one-minute window restarts before every read, so only a single stalled read
                // cancels, not a long but steady download.
                idle.CancelAfter(TimeSpan.FromSeconds(60));
                int n = await src.ReadAsync(buf, idle.Token);
                if (n == 0) break;
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                add(n);
            }
        }
        // The hash is always recomputed from the whole .part file, so bytes appended after a
        // resume or a prior partial run are checked together; on a mismatch the part is deleted
        // and its bytes taken back out of progress, so the next attempt starts from zero.
        string got = Sha(part);
        if (got != f.sha256)
        {
            long fn = new FileInfo(part).Length;
            File.Delete(part); add(-fn);
            throw new IOException("Hash mismatch " + f.path);
        }
        string dest = Full(f);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // Clearing attributes lets the move replace a read-only destination.
        if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
        File.Move(part, dest, true);
        var fi = new FileInfo(dest);
        // The entry records the file's size and time after the move, so the next check can skip
        // rehashing it.
        lock (stateLock) State.files[f.path] = new StateEntry { size = fi.Length, mtime = fi.LastWriteTimeUtc.Ticks, sha256 = got };
    }

    /// <summary>Updates the launcher itself. Returns true if it is restarting.</summary>
    public async Task<bool> SelfUpdate(CancellationToken ct)
    {
        var l = Manifest.launcher;
        string? exe = Environment.ProcessPath;
        if (l == null || exe == null || !Version.TryParse(l.version, out var nv) || nv <= Config.Current)
            return false;
        // Same hash means the running binary already is the new version, so no download or restart
        // happens.
        if (Sha(exe) == l.sha256) return false;
        string tmp = exe + ".new";
        Status("Updating the launcher...", "v" + l.version);
        Phase?.Invoke("UPDATING LAUNCHER");
        using (var resp = await Http.GetAsync(ObjUrl(l.sha256!), HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            using var s = await resp.Content.ReadAsStreamAsync(ct);
            using var d = File.Create(tmp);
            await s.CopyToAsync(d, ct);
        }
        if (Sha(tmp) != l.sha256) { File.Delete(tmp); throw new Exception("The launcher update file is corrupted."); }
        // A running executable can be renamed but not overwritten, so it is moved aside to .old
        // and the new file takes its name; the next start deletes .old.
        File.Move(exe, exe + ".old", true);
        File.Move(tmp, exe);
        // The --updated flag lets the new process start while this one still holds the
        // single-instance mutex.
        Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = false });
        return true;
    }

    // User-editable files: downloaded only when missing, never checked or overwritten
    static readonly HashSet<string> UserFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "system/Option.ini", "system/user.ini", "system/WindowsInfo.ini"
    };

    public static bool GameRunning() => Process.GetProcessesByName("l2").Length > 0;
}
