// Stand-in for the launcher's update site, a host these machines lack. It serves a folder the way
// the launcher reads the site: a manifest signed with its own Ed25519 key, the files as objects
// named by SHA-256 (with Range for resume) and the news page, on http://127.0.0.1:<port>/launcher/.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvnoRia;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace UpdateServer;

public class Server
{
    public string Folder = "";
    public int Port = 8787;
    public string Version = "1.0";
    public string? KeyFile;
    public List<string> Once = new();
    public string? LauncherExe, LauncherVersion;

    HttpListener? listener;
    Ed25519PrivateKeyParameters key = null!;
    readonly Dictionary<string, (long size, long mtime, string sha)> hashes = new();

    public string BaseUrl => $"http://127.0.0.1:{Port}/launcher/";
    public string PublicKey => Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());

    public static int Main(string[] args)
    {
        if (args.Length == 0 || args[0].StartsWith("--"))
        {
            Console.Error.WriteLine("UpdateServer <folder> [--port 8787] [--version V] [--key FILE] [--once PATH]... [--launcher EXE --launcher-version V]");
            return 2;
        }
        var s = new Server { Folder = args[0] };
        for (int i = 1; i < args.Length; i++)
            switch (args[i])
            {
                case "--port": s.Port = int.Parse(args[++i]); break;
                case "--version": s.Version = args[++i]; break;
                case "--key": s.KeyFile = args[++i]; break;
                case "--once": s.Once.Add(args[++i]); break;
                case "--launcher": s.LauncherExe = args[++i]; break;
                case "--launcher-version": s.LauncherVersion = args[++i]; break;
                default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
            }
        s.Start();
        Console.WriteLine("EVNORIA_BASE_URL=" + s.BaseUrl);
        Console.WriteLine("EVNORIA_PUBLIC_KEY=" + s.PublicKey);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Start()
    {
        Folder = Path.GetFullPath(Folder);
        key = LoadKey();
        listener = new HttpListener();
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                try { var c = listener.GetContext(); Task.Run(() => Serve(c)); }
                catch (Exception) when (!listener.IsListening) { }
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop() => listener?.Close();

    // The key file keeps the private key, so the public key stays the same across restarts.
    Ed25519PrivateKeyParameters LoadKey()
    {
        if (KeyFile != null && File.Exists(KeyFile))
            return new Ed25519PrivateKeyParameters(Convert.FromBase64String(File.ReadAllText(KeyFile).Trim()), 0);
        var k = new Ed25519PrivateKeyParameters(new SecureRandom());
        if (KeyFile != null) File.WriteAllText(KeyFile, Convert.ToBase64String(k.GetEncoded()));
        return k;
    }

    void Serve(HttpListenerContext c)
    {
        var res = c.Response;
        try
        {
            var path = c.Request.Url.AbsolutePath.Substring("/launcher/".Length);
            var obj = path.Split('/');
            if (path == "manifest.json") Send(res, Encoding.UTF8.GetBytes(Envelope()), "application/json");
            else if (path == "launcher.html") Send(res, Encoding.UTF8.GetBytes(Page), "text/html; charset=utf-8");
            else if (obj.Length == 3 && obj[0] == "objects" && obj[1].Length == 2 && obj[2].StartsWith(obj[1]) && Find(obj[2]) is string file)
                SendFile(c, file);
            else res.StatusCode = 404;
        }
        catch (Exception e) { Console.Error.WriteLine(c.Request.Url + ": " + e.Message); }
        finally { try { res.Close(); } catch { } }
    }

    static void Send(HttpListenerResponse res, byte[] body, string type)
    {
        res.ContentType = type;
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body, 0, body.Length);
    }

    // "Range: bytes=N-" is answered with 206 and the rest of the file from N.
    static void SendFile(HttpListenerContext c, string file)
    {
        using var fs = File.OpenRead(file);
        var res = c.Response;
        var range = c.Request.Headers["Range"];
        if (range != null && range.StartsWith("bytes=") && range.EndsWith("-")
            && long.TryParse(range.Substring(6, range.Length - 7), out long from) && from > 0 && from < fs.Length)
        {
            res.StatusCode = 206;
            res.AddHeader("Content-Range", $"bytes {from}-{fs.Length - 1}/{fs.Length}");
            fs.Position = from;
        }
        res.ContentType = "application/octet-stream";
        res.ContentLength64 = fs.Length - fs.Position;
        fs.CopyTo(res.OutputStream);
    }

    // Every file under the folder, with its '/'-separated path, walked at each request.
    IEnumerable<(string path, string full)> Files() =>
        Directory.GetFiles(Folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => (f.Substring(Folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), f));

    string? Find(string sha) =>
        Files().Select(f => f.full).Concat(LauncherExe != null ? [LauncherExe] : []).FirstOrDefault(f => Sha(f) == sha);

    string Envelope()
    {
        var files = Files().Select(f => new ManifestFile
        {
            path = f.path, size = new FileInfo(f.full).Length, sha256 = Sha(f.full), once = Once.Contains(f.path)
        }).ToList();
        var m = new Manifest
        {
            schema = 1, version = Version, objects = "objects/", totalSize = files.Sum(f => f.size), files = files,
            launcher = LauncherExe == null ? null! : new ManifestLauncher
            {
                version = LauncherVersion, size = new FileInfo(LauncherExe).Length, sha256 = Sha(LauncherExe)
            },
        };
        var payload = JsonSerializer.SerializeToUtf8Bytes(m);
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(payload, 0, payload.Length);
        return JsonSerializer.Serialize(new
        {
            keyId = "stub", payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signer.GenerateSignature())
        });
    }

    // Lowercase SHA-256, kept while a file's size and write time stay the same.
    string Sha(string file)
    {
        var fi = new FileInfo(file);
        lock (hashes)
            if (hashes.TryGetValue(file, out var h) && h.size == fi.Length && h.mtime == fi.LastWriteTimeUtc.Ticks) return h.sha;
        using var fs = File.OpenRead(file);
        using var sha256 = SHA256.Create();
        var sha = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        lock (hashes) hashes[file] = (fi.Length, fi.LastWriteTimeUtc.Ticks, sha);
        return sha;
    }

    const string Page = "<!doctype html><html><body style='background:#0a0d13;color:#b6b7bf;font:15px sans-serif'>"
        + "<h1>ZendaRio</h1><p>News from the update site's stand-in.</p></body></html>";
}
