/*
 * Runs the launcher window, with a WebView2 news view filling it and a bottom panel holding the
 * status text, progress bar, folder link, check-files link, windowed-mode box and one main button.
 * Once the form is shown, RunUpdate drives an Updater through these steps: fetch the manifest,
 * self-update, check files, download. The Updater reports back through its Status, Progress and
 * Phase callbacks. A half-second timer reads the shared pDone, pTotal and phase fields to redraw
 * the bar, the button text and the download speed. The button's Mode decides whether a click
 * starts the game, retries the update or is ignored. Settings persist as a JSON dictionary under
 * the app data folder.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace EvnoRia;

/// <summary>Updater UI: news filling the window (WebView2), update panel at the bottom.</summary>
public class MainForm : Form
{
    static readonly Color Bg = Color.FromArgb(0x0a, 0x0d, 0x13), PanelBg = Color.FromArgb(0x0e, 0x13, 0x1b),
        Gold = Color.FromArgb(0xd9, 0xbb, 0x7d), Muted = Color.FromArgb(0xb6, 0xb7, 0xbf);

    readonly Microsoft.Web.WebView2.WinForms.WebView2 web;
    readonly Label status, detail;
    readonly ProgressBar bar;
    readonly Button play;
    readonly LinkLabel folder, verify;
    readonly CheckBox windowed;
    /// <summary>
    /// Tick runs on this timer and turns the values the Progress and Phase callbacks stored into
    /// bar, button and speed text, so those callbacks never touch controls themselves.
    /// </summary>
    readonly System.Windows.Forms.Timer ticker = new() { Interval = 500 };

    /// <summary>
    /// Only FormClosing cancels this source, and every RunUpdate takes its token from it, so
    /// closing the window stops any check or download in progress.
    /// </summary>
    CancellationTokenSource cts = new();
    Updater up;
    /// <summary>
    /// busy keeps RunUpdate from running twice at once and makes play, check-files and folder
    /// clicks do nothing while set; restarting is set when a self-update closes the form, so the
    /// finally block skips Install.Ensure.
    /// </summary>
    bool busy, restarting;
    /// <summary>
    /// pDone and pTotal are written by the Updater's Progress callback and read by Tick; lastDone
    /// is the byte count at the previous speed sample.
    /// </summary>
    long pDone, pTotal, lastDone;
    DateTime lastTick = DateTime.UtcNow;
    double speed;
    string phase = "CHECKING";
    /// <summary>
    /// Play starts the game, Retry reruns the update check, and Busy makes OnPlay ignore clicks
    /// while the button shows progress.
    /// </summary>
    enum Mode { Play, Retry, Busy }
    Mode mode = Mode.Busy;

    static string SettingsPath => Path.Combine(Config.AppData, "settings.json");

    public MainForm()
    {
        Text = "ZendaRio";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        ClientSize = new Size(1040, 690);
        MinimumSize = new Size(860, 600);
        BackColor = Bg;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 120, BackColor = PanelBg, Padding = new Padding(20, 14, 20, 14) };

        web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Bg };

        status = new Label { AutoSize = false, ForeColor = Color.FromArgb(0xf4, 0xef, 0xe5), Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        detail = new Label { AutoSize = false, ForeColor = Muted, Font = new Font("Segoe UI", 9), AutoEllipsis = true };
        bar = new ProgressBar { Style = ProgressBarStyle.Continuous, Maximum = 1000 };
        play = new Button { Text = "PLAY", Enabled = false, FlatStyle = FlatStyle.Flat, BackColor = Gold, ForeColor = Color.FromArgb(0x14, 0x10, 0x08), Font = new Font("Georgia", 20, FontStyle.Bold), Cursor = Cursors.Hand };
        play.FlatAppearance.BorderColor = Color.FromArgb(240, 214, 160);
        play.FlatAppearance.BorderSize = 1;
        play.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        // This placement uses the panel width at construction; the Resize handler below moves the
        // button to its real position.
        play.SetBounds(bottom.Width - 260, 22, 240, 76);
        status.SetBounds(20, 14, 700, 24);
        detail.SetBounds(20, 40, 700, 20);
        bar.SetBounds(20, 64, 700, 16);
        folder = new LinkLabel { AutoSize = false, LinkColor = Gold, ActiveLinkColor = Color.White, ForeColor = Muted, Font = new Font("Segoe UI", 8.5f), AutoEllipsis = true };
        folder.SetBounds(20, 88, 560, 20);
        verify = new LinkLabel { AutoSize = true, Text = "Check files", LinkColor = Gold, ActiveLinkColor = Color.White, Font = new Font("Segoe UI", 8.5f), Location = new Point(600, 88) };
        windowed = new CheckBox { AutoSize = true, Text = "Windowed mode", ForeColor = Muted, Font = new Font("Segoe UI", 8.5f), Cursor = Cursors.Hand };
        foreach (var c in new Control[] { status, detail, bar, folder }) c.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        verify.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        windowed.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        windowed.Location = new Point(700, 86);
        bottom.Controls.AddRange(new Control[] { status, detail, bar, folder, verify, windowed, play });
        // Pins the button 20 px from the right edge and stretches status, detail and bar to end 40
        // px before it; the windowed box and check-files link are placed right to left from the
        // button, and the folder link gets the remaining width.
        bottom.Resize += (_, _) =>
        {
            play.Left = bottom.ClientSize.Width - play.Width - 20;
            var w = play.Left - 40;
            detail.Width = bar.Width = status.Width = w;
            windowed.Left = play.Left - windowed.Width - 16;
            verify.Left = windowed.Left - verify.Width - 18;
            folder.Width = verify.Left - 30;
        };

        Controls.Add(web);
        Controls.Add(bottom);

        play.Click += (_, _) => OnPlay();
        verify.LinkClicked += async (_, _) => { if (!busy) await RunUpdate(full: true); };
        folder.LinkClicked += async (_, _) => await ChangeFolder();
        ticker.Tick += (_, _) => Tick();
        ticker.Start();
        FormClosing += (_, _) =>
        {
            cts.Cancel();
            // Errors are swallowed so a failed state save cannot stop the window from closing.
            try { up?.SaveState(); } catch { }
        };

        // Status posts its text change to the UI thread with BeginInvoke, while Progress and Phase
        // only store values for the timer to pick up.
        up = new Updater(LoadGameDir())
        {
            Status = (a, b) => BeginInvoke(new Action(() => { status.Text = a; detail.Text = b; })),
            Progress = (d, t) => { pDone = d; pTotal = t; },
            Phase = p => phase = p,
        };
        // On first run the resolved default folder is written out, so later starts read it from
        // settings instead of working it out again from the exe location.
        if (!File.Exists(SettingsPath)) try { SaveGameDir(up.GameDir); } catch { }
        ShowFolder();
        LoadWindowed();
        windowed.CheckedChanged += (_, _) => SaveSetting("Windowed", windowed.Checked ? "true" : "false");

        // Web setup and the first quick update start only once the window is on screen.
        Shown += async (_, _) =>
        {
            InitWeb();
            await RunUpdate(full: false);
        };
    }

    // ---------- game folder ----------
    static string DefaultDir()
    {
        // standalone layout: launcher exe sits in the game folder beside system/l2.exe
        var exe = Path.GetDirectoryName(Environment.ProcessPath!)!;
        // Without that layout, the fallback is a folder under the user's local application data.
        return File.Exists(Path.Combine(exe, "system", "l2.exe"))
            ? exe
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZendaRio");
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or JSON null, yields an empty dictionary, so
    /// callers fall back to their defaults.
    /// </summary>
    static Dictionary<string, string> LoadSettings()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath)) ?? new(); } catch { return new(); }
    }

    /// <summary>
    /// Reads the whole file, changes one key and writes it back, so other keys survive; any error
    /// is ignored and the setting is then not saved.
    /// </summary>
    static void SaveSetting(string key, string value)
    {
        try
        {
            var d = LoadSettings();
            d[key] = value;
            Directory.CreateDirectory(Config.AppData);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(d));
        }
        catch { }
    }

    /// <summary>
    /// A blank or whitespace-only GameDir counts as unset.
    /// </summary>
    static string LoadGameDir() =>
        LoadSettings().TryGetValue("GameDir", out var p) && !string.IsNullOrWhiteSpace(p) ? p : DefaultDir();

    static void SaveGameDir(string dir) => SaveSetting("GameDir", dir);

    /// <summary>
    /// A StartupFullScreen value in Option.ini wins over the saved preference. The saved Windowed
    /// key is used only when that value is absent or the read throws, and then anything but an
    /// explicit "false" means windowed.
    /// </summary>
    void LoadWindowed()
    {
        bool? full = null;
        try { full = OptionIni.ReadFullscreen(up.GameDir); } catch { }
        windowed.Checked = full.HasValue
            ? !full.Value
            : !(LoadSettings().TryGetValue("Windowed", out var v) && v == "false");
    }

    void ShowFolder()
    {
        var text = "Game folder: " + up.GameDir + "   (change)";
        folder.Text = text;
        // The link area is the last 8 characters, "(change)", so clicking the path text itself
        // does nothing.
        folder.LinkArea = new LinkArea(text.Length - 8, 8);
    }

    async Task InitWeb()
    {
        try
        {
            // Browser user data is kept in a WebView2 folder under the app data folder.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Config.AppData, "WebView2"));
            await web.EnsureCoreWebView2Async(env);
            var s = web.CoreWebView2.Settings;
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            // A page outside the allowed host and path is cancelled and opened in the default
            // browser instead; new-window requests always go to the browser.
            web.CoreWebView2.NavigationStarting += (_, e) => { if (!Allowed(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); } };
            web.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
            // A navigation cancelled above also completes without success; it is not an outage.
            web.CoreWebView2.NavigationCompleted += (_, e) => { if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) web.CoreWebView2.NavigateToString(Offline()); };
            // The query string carries the first three components of Config.Current.
            web.CoreWebView2.Navigate("https://zendario.example/launcher/launcher.html?v=" + Config.Current.ToString(3));
        }
        catch (Exception)
        {
            // WebView2 runtime missing: show the link in that area instead.
            var tip = new LinkLabel
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Muted,
                LinkColor = Gold, BackColor = Bg, Font = new Font("Segoe UI", 11),
                Text = "The news panel needs Microsoft WebView2. Download: https://go.microsoft.com/fwlink/p/?LinkId=2124703\n\nVote for us: https://zendario.example",
            };
            // The link starts at the first "https", which is the runtime download address, so only
            // that address is clickable and the second address stays plain text.
            tip.LinkArea = new LinkArea(tip.Text.IndexOf("https"), "https://go.microsoft.com/fwlink/p/?LinkId=2124703".Length);
            tip.LinkClicked += (_, _) => OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            web.Visible = false;
            Controls.Add(tip);
            tip.BringToFront();
        }
    }

    static string Offline() => "<html><body style='background:#0a0d13;color:#b6b7bf;font:15px Segoe UI;display:flex;align-items:center;justify-content:center;height:90vh'>Could not load the news. Please check your internet connection.</body></html>";

    /// <summary>
    /// about: and data: URIs always pass; anything else must be absolute https on one of the two
    /// listed host names with a path under Config.BasePath.
    /// </summary>
    static bool Allowed(string uri) =>
        uri.StartsWith("about:") || uri.StartsWith("data:") ||
        (Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == "https" &&
        (u.Host == "zendario.example" || u.Host == "www.zendario.example") && u.AbsolutePath.StartsWith(Config.BasePath));

    /// <summary>
    /// Only absolute http or https addresses go to the shell; other schemes are dropped, and launch
    /// errors are ignored.
    /// </summary>
    static void OpenExternal(string uri)
    {
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http"))
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
    }

    // ---------- update flow ----------
    void SetMode(Mode m, string? text = null)
    {
        mode = m;
        play.Text = text ?? (m == Mode.Busy ? "..." : m == Mode.Retry ? "RETRY" : "PLAY");
        play.Font = new Font("Georgia", m == Mode.Play ? 20 : m == Mode.Retry ? 14 : 12, FontStyle.Bold);
        play.BackColor = m == Mode.Busy ? Color.FromArgb(150, 128, 84) : Gold;
        play.Cursor = m == Mode.Busy ? Cursors.Default : Cursors.Hand;
        // The button stays enabled in every mode; OnPlay, not the Enabled flag, ignores clicks
        // while Busy.
        play.Enabled = true;
        verify.Enabled = folder.Enabled = m != Mode.Busy;
    }

    /// <summary>
    /// Order matters: refuse while the game runs, fetch the manifest, possibly self-update and
    /// close, list the files needing work (full re-verifies all), check disk space, download, then
    /// record the manifest version. On an existing install, a failure before the manifest arrives
    /// still lets the player start the current version; other errors offer Retry. Unless the form
    /// is closing for a self-update, every run ends by starting Install.Ensure in the background.
    /// </summary>
    async Task RunUpdate(bool full)
    {
        if (busy) return;
        busy = true;
        SetMode(Mode.Busy);
        // With the totals at zero, Tick shows only the phase name with "..." until real totals
        // arrive.
        pDone = pTotal = 0;
        lastDone = 0;
        var ct = cts.Token;
        try
        {
            if (Updater.GameRunning())
            {
                status.Text = "The game is already running."; detail.Text = "Close the game so the launcher can check for updates.";
                SetMode(Mode.Retry); return;
            }
            phase = "CHECKING";
            status.Text = "Checking for updates..."; detail.Text = "";
            await up.FetchManifest(ct);

            // When a self-update happens the form closes at once, and restarting stops the finally
            // block from starting Install.Ensure.
            if (await up.SelfUpdate(ct)) { restarting = true; Close(); return; }

            phase = "CHECKING FILES";
            // The file check runs on a pool thread so the window keeps responding while files are
            // examined.
            var files = await Task.Run(() => up.Check(full, ct), ct);
            if (files.Count > 0)
            {
                long bytes = files.Sum(f => f.size);
                Directory.CreateDirectory(up.GameDir);
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(up.GameDir))!);
                // Requires 256 MB of headroom beyond the download: 3 GB of files needs at least
                // 3.25 GB free on the drive holding the game folder.
                if (drive.AvailableFreeSpace < bytes + 256L * 1024 * 1024)
                    throw new Exception($"Not enough disk space: {Gb(bytes)} needed, {Gb(drive.AvailableFreeSpace)} free.");
                status.Text = up.LooksInstalled ? "Downloading updates..." : "Downloading the game...";
                detail.Text = $"{files.Count} files, {Gb(bytes)}";
                phase = up.LooksInstalled ? "UPDATING" : "DOWNLOADING";
                pDone = 0; pTotal = bytes; lastDone = 0;
                await up.Download(files, ct);
            }
            up.State.version = up.Manifest!.version;
            up.SaveState();
            // Setting both to 1 fills the bar (1 * 1000 / 1 = 1000), and Tick treats total <= 1 as
            // no transfer, so speed and ETA updates stop.
            pDone = pTotal = 1;
            status.Text = "Ready to play.";
            detail.Text = "Version " + up.Manifest.version + (full ? " · all files verified" : "");
            SetMode(Mode.Play);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A still-null manifest on an installed game means the failure came before the
            // manifest arrived.
            bool network = up.LooksInstalled && up.Manifest == null;
            status.Text = network ? "Could not check for updates." : "Error: " + ex.Message;
            detail.Text = network ? "You can play with the current version or try again." : "Click RETRY. The download will resume where it stopped.";
            SetMode(network ? Mode.Play : Mode.Retry);
        }
        finally
        {
            busy = false;
            // The folder is captured first, so the background task uses this run's directory even
            // if the folder changes afterwards.
            if (!restarting) { var d = up.GameDir; _ = Task.Run(() => Install.Ensure(d)); }
        }
    }

    void Tick()
    {
        // Both fields are read once so the bar and the percentage use the same pair; the bar has
        // 1000 steps, so 250 MB of 1000 MB gives 250.
        long done = pDone, total = pTotal;
        bar.Value = total > 0 ? (int)Math.Clamp(done * 1000 / total, 0, 1000) : 0;

        // Busy button doubles as a progress display so the bar is visible without watching the status text.
        if (busy && mode == Mode.Busy)
            play.Text = total <= 1 ? phase + "..." : $"{phase} {Math.Clamp(done * 100 / total, 0, 100)}%";

        if (!busy || total <= 1) return;
        var now = DateTime.UtcNow;
        double dt = (now - lastTick).TotalSeconds;
        // Speed is sampled at most once a second. The first sample is taken as is, and later ones
        // blend 70% old with 30% new: 10 MB/s followed by a 20 MB/s sample gives 13 MB/s.
        if (dt >= 1) { speed = speed == 0 ? (done - lastDone) / dt : speed * 0.7 + 0.3 * (done - lastDone) / dt; lastDone = done; lastTick = now; }
        // The speed and ETA text replaces the detail line only while the status reads
        // "Downloading".
        if (status.Text.StartsWith("Downloading") && speed > 0)
        {
            // Speed is floored at 1 B/s so the division never hits zero. An ETA under an hour is
            // rounded up to whole minutes, with a minimum of 1.
            var eta = TimeSpan.FromSeconds(Math.Max(0, total - done) / Math.Max(speed, 1));
            detail.Text = $"{Gb(done)} / {Gb(total)} · {speed / 1048576:0.0} MB/s · about {(eta.TotalHours >= 1 ? $"{(int)eta.TotalHours} h {eta.Minutes} min" : $"{Math.Max(1, (int)Math.Ceiling(eta.TotalMinutes))} min")} left";
        }
    }

    /// <summary>
    /// Sizes from 1 GiB up show in GB with two decimals, smaller ones in whole MB: 1610612736 bytes
    /// gives 1.50 GB.
    /// </summary>
    static string Gb(long b) => b >= 1 << 30 ? $"{b / 1073741824.0:0.00} GB" : $"{b / 1048576.0:0} MB";

    // ---------- play / folder ----------
    async void OnPlay()
    {
        if (mode == Mode.Busy || busy) return;
        // Retry reruns a quick update, and a missing game exe triggers a full verification instead
        // of a launch.
        if (mode == Mode.Retry) { await RunUpdate(full: false); return; }

        var exe = Path.Combine(up.GameDir, "system", "l2.exe");
        if (!File.Exists(exe)) { await RunUpdate(full: true); return; }

        // Apply the launcher's display choice to Option.ini, leaving the rest of the settings untouched.
        try { OptionIni.WriteFullscreen(up.GameDir, fullscreen: !windowed.Checked); }
        catch (Exception ex) { MessageBox.Show("Could not save the display mode in Option.ini: " + ex.Message + "\nThe game will start with its previous setting.", "ZendaRio"); }

        try
        {
            // The game starts with its own system folder as its working directory, and the
            // launcher window then minimizes.
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = true });
            WindowState = FormWindowState.Minimized;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not start the game: " + ex.Message, "ZendaRio");
        }
    }

    async Task ChangeFolder()
    {
        if (busy) return;
        using var dlg = new FolderBrowserDialog
        {
            Description = "Choose the folder for ZendaRio (new or existing installation)",
            SelectedPath = up.GameDir,
            ShowNewFolderButton = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        SaveGameDir(dlg.SelectedPath);
        // A fresh Updater is built for the chosen folder, reusing the current callbacks so the UI
        // wiring carries over.
        up = new Updater(dlg.SelectedPath) { Status = up.Status, Progress = up.Progress, Phase = up.Phase };
        ShowFolder();
        LoadWindowed();
        await RunUpdate(full: false);
    }
}
