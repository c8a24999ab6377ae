/*
 * Runs the launcher's Updater end to end against an in-process update server that serves a
 * temporary site folder into a separate game folder. The constructor seeds the site with four
 * files of seeded random bytes. Serve starts the server on a free loopback port and publishes its
 * address and public key through the two environment variables, which Dispose clears. Update
 * repeats the launcher's fetch, check, download and save steps, and AssertSame compares game bytes
 * to site bytes. The tests cover first install, later updates, the state cache against a full
 * check, resuming part files, and rejected manifests.
 */
using System.Net;
using System.Net.Sockets;
using EvnoRia;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using UpdateServer;
using Xunit;

namespace EvnoRia.Tests;

// The update jobs through the launcher's Updater, against the update site's stand-in. They set
// EVNORIA_BASE_URL and EVNORIA_PUBLIC_KEY for the whole process, so they run one at a time.
[Collection("EVNORIA_ variables")]
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Both the site and the game folder live under this root, so Dispose removes everything with
    /// one delete.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "evnoria-up-" + Guid.NewGuid().ToString("N"));
    string Site => Path.Combine(root, "site");
    string Game => Path.Combine(root, "game");
    readonly Server server = new();
    readonly CancellationToken ct = CancellationToken.None;

    public UpdaterTests()
    {
        // big.pak at 900,000 bytes is large enough for the resume test to cut it at 400,000.
        Put(Site, "system/l2.exe", Bytes(70_000, 1));
        Put(Site, "system/Option.ini", "[Video]\r\nStartupFullScreen=True\r\n"u8.ToArray());
        Put(Site, "data/big.pak", Bytes(900_000, 2));
        Put(Site, "data/maps/one.map", Bytes(300, 3));
    }

    public void Dispose()
    {
        server.Stop();
        Environment.SetEnvironmentVariable("EVNORIA_BASE_URL", null);
        Environment.SetEnvironmentVariable("EVNORIA_PUBLIC_KEY", null);
        try { Directory.Delete(root, true); } catch { }
    }

    /// <summary>
    /// The same n and seed always give the same bytes: seed 2 again makes a duplicate of big.pak,
    /// while seeds 4 and 6 make changed content of the same size.
    /// </summary>
    static byte[] Bytes(int n, int seed)
    {
        var b = new byte[n];
        new Random(seed).NextBytes(b);
        return b;
    }

    static void Put(string dir, string path, byte[] data)
    {
        var p = Path.Combine(dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, data);
    }

    void Serve(params string[] once)
    {
        // Port 0 lets the system pick a free port; it is read and released so that HttpListener
        // can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        server.Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        server.Folder = Site;
        server.Once = once.ToList();
        server.Start();
        // These must follow Start, because PublicKey needs the key that Start loads.
        Environment.SetEnvironmentVariable("EVNORIA_BASE_URL", server.BaseUrl);
        Environment.SetEnvironmentVariable("EVNORIA_PUBLIC_KEY", server.PublicKey);
    }

    // As MainForm.RunUpdate joins the Updater; returns what Check found to do.
    async Task<List<string>> Update(bool full = false, Updater? up = null)
    {
        // The manifest must be fetched before Check; the version is taken from it before
        // SaveState, as a completed run records it.
        up ??= new Updater(Game);
        await up.FetchManifest(ct);
        var need = up.Check(full, ct);
        if (need.Count > 0) await up.Download(need, ct);
        up.State.version = up.Manifest!.version;
        up.SaveState();
        // Sorted so that tests can compare against ordered literal lists.
        return need.Select(f => f.path).OrderBy(p => p).ToList();
    }

    void AssertSame(string path) =>
        Assert.Equal(File.ReadAllBytes(Path.Combine(Site, path)), File.ReadAllBytes(Path.Combine(Game, path)));

    [Fact]
    public async Task FirstInstall_FillsAnEmptyFolder_AndThenFindsNothingToDo()
    {
        // Two entries with the same content share one object and one part file.
        Put(Site, "data/copy.pak", Bytes(900_000, 2));
        // The four seeded files plus copy.pak make five.
        Serve();
        Assert.Equal(5, (await Update()).Count);
        foreach (var p in new[] { "system/l2.exe", "system/Option.ini", "data/big.pak", "data/copy.pak", "data/maps/one.map" }) AssertSame(p);
        Assert.True(new Updater(Game).LooksInstalled);
        // A second run right after the install finds nothing to fetch.
        Assert.Empty(await Update());
    }

    [Fact]
    public async Task Update_FetchesChangedAndNewFiles_AndLeavesUserAndOnceFilesAlone()
    {
        // l2.ini is served as a once file: it is installed by the first update, then the player's
        // edit must survive.
        Put(Site, "system/l2.ini", "served once"u8.ToArray());
        Serve("system/l2.ini");
        await Update();
        Put(Game, "system/Option.ini", "[Video]\r\nStartupFullScreen=False\r\n"u8.ToArray());
        Put(Game, "system/l2.ini", "the player's own"u8.ToArray());
        Put(Site, "data/big.pak", Bytes(900_000, 4));
        Put(Site, "data/new.pak", Bytes(5_000, 5));

        // Only the changed and the new site files are fetched; the edited Option.ini and l2.ini
        // are not listed and keep the player's bytes.
        Assert.Equal(["data/big.pak", "data/new.pak"], await Update());
        AssertSame("data/big.pak");
        AssertSame("data/new.pak");
        Assert.Equal("the player's own", File.ReadAllText(Path.Combine(Game, "system/l2.ini")));
        Assert.Contains("False", File.ReadAllText(Path.Combine(Game, "system/Option.ini")));
    }

    [Fact]
    public async Task CheckFiles_RehashesWhatTheStateCacheTrusts()
    {
        Serve();
        await Update();
        Put(Game, "data/big.pak", Bytes(900_000, 6));
        Assert.Equal(["data/big.pak"], await Update(full: false));
        // Mono sets write times to the microsecond only, so the cached time is a whole second.
        var p = Path.Combine(Game, "data/big.pak");
        // A fixed whole-second time, so the time cached under Mono still equals the file's time.
        var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(p, written);
        // The bytes still match the site, so nothing is fetched; the state saved by this run pairs
        // these bytes with this time.
        Assert.Empty(await Update());
        // Different bytes with the same size and the same time: the quick check trusts the cache,
        // and only a full check rehashes and finds the file.
        Put(Game, "data/big.pak", Bytes(900_000, 6));
        File.SetLastWriteTimeUtc(p, written);

        Assert.Empty(await Update(full: false));
        Assert.Equal(["data/big.pak"], await Update(full: true));
        AssertSame("data/big.pak");
    }

    [Fact]
    public async Task Resume_CompletesAPartThroughRange_AndDropsAPartWithWrongBytes()
    {
        Serve();
        var up = new Updater(Game);
        var m = await up.FetchManifest(ct);
        var big = m.files.Single(f => f.path == "data/big.pak");
        // Parts are named by the object hash under .zendario/parts, so a part can be picked up by
        // any entry with that content.
        var part = Path.Combine(Game, ".zendario", "parts", big.sha256 + ".part");
        // The first 400,000 correct bytes stand for an interrupted download; the rest should come
        // through Range as a 206.
        Put(Game, ".zendario/parts/" + big.sha256 + ".part", File.ReadAllBytes(Path.Combine(Site, "data/big.pak")).Take(400_000).ToArray());
        // A server answering 200 instead of 206 would take the part's bytes back out of progress.
        var least = long.MaxValue;
        // Progress can be reported concurrently, hence the lock; least keeps the lowest done value
        // ever seen.
        up.Progress = (done, _) => { lock (up) least = Math.Min(least, done); };
        await up.Download([big], ct);
        AssertSame("data/big.pak");
        Assert.True(least >= 400_000, "resumed from " + least);
        Assert.False(File.Exists(part));

        File.Delete(Path.Combine(Game, "data/big.pak"));
        // A part of wrong bytes completes to a file whose hash does not match; the download throws
        // and the part is deleted so that the next try starts over.
        Put(Game, ".zendario/parts/" + big.sha256 + ".part", Bytes(400_000, 7));
        var e = await Assert.ThrowsAsync<IOException>(() => up.Download([big], ct));
        Assert.Equal("Hash mismatch data/big.pak", e.Message);
        Assert.False(File.Exists(part));
    }

    [Fact]
    public async Task Manifests_SignedWithAnotherKeyOrNamingDotDot_AreRejected()
    {
        Serve();
        // A key from a fresh pair that never signed anything, so verification must fail.
        Environment.SetEnvironmentVariable("EVNORIA_PUBLIC_KEY",
            Convert.ToBase64String(new Ed25519PrivateKeyParameters(new SecureRandom()).GeneratePublicKey().GetEncoded()));
        var e = await Assert.ThrowsAsync<Exception>(() => new Updater(Game).FetchManifest(ct));
        Assert.Equal("The update manifest signature is invalid.", e.Message);

        // The right key is restored, so the path is the only thing left to reject.
        Environment.SetEnvironmentVariable("EVNORIA_PUBLIC_KEY", server.PublicKey);
        // Even ".." inside a single name, not only as a whole path segment, gets the manifest
        // rejected.
        Put(Site, "data/a..b.pak", Bytes(10, 8));
        e = await Assert.ThrowsAsync<Exception>(() => new Updater(Game).FetchManifest(ct));
        Assert.Equal("Invalid file path in the update manifest.", e.Message);
    }
}
