using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvnoRia;

/// <summary>
/// Plants a copy of the launcher in the game folder and a Start-Menu shortcut, so the app
/// lives itself in the game folder instead of being a file the user has to keep putting there.
///
/// Everything here is best-effort and never throws.
/// </summary>
public static class Install
{
    public const string ExeName = "EvnoRia.exe";
    public const string ShortcutName = "ZendaRio.lnk";

    public static string InstalledExe(string gameDir) => Path.Combine(gameDir, ExeName);

    public static void Ensure(string gameDir)
    {
        string self = Environment.ProcessPath!;
        string target = InstalledExe(gameDir);

        try
        {
            Directory.CreateDirectory(gameDir);
            // Comparing full paths case-insensitively stops the running exe from copying onto
            // itself when it was launched from the game folder.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)
                && NeedsCopy(self, target))
            {
                // Write then swap, so a half-copied exe is never the one a shortcut points at.
                string tmp = target + ".tmp";
                File.Copy(self, tmp, overwrite: true);
                // The running target exe can be renamed but not overwritten, so it moves aside to
                // ".old" and the new copy takes its name.
                if (File.Exists(target)) File.Move(target, target + ".old", overwrite: true);
                File.Move(tmp, target, overwrite: true);
            }
        }
        catch
        {
            /* a locked file, a read-only drive — the in-place shortcuts still work */
        }

        // Shortcuts are made only when an installed copy exists, whether copied now or earlier.
        if (!File.Exists(target)) return; // copy failed

        string[] homes =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        ];
        foreach (string home in homes)
        {
            try
            {
                // GetFolderPath returns an empty string when a folder is unavailable, which would
                // put the shortcut in the current directory.
                if (string.IsNullOrEmpty(home)) continue;
                Shortcut(Path.Combine(home, ShortcutName), target, gameDir);
            }
            catch { }
        }
    }

    /// <summary>Copy when the target is missing, older, or the same version with a different size.</summary>
    private static bool NeedsCopy(string self, string target)
    {
        if (!File.Exists(target)) return true;

        // A self FileVersion that fails to parse throws, and the catch above then skips the copy;
        // an unparsable target version just forces a copy.
        Version v = Version.Parse(FileVersionInfo.GetVersionInfo(self).FileVersion ?? "0.0");
        _ = Version.TryParse(FileVersionInfo.GetVersionInfo(target).FileVersion ?? "0.0", out Version? existing);

        if (existing is null || v > existing) return true;
        // Equal versions with equal sizes count as the same build, so a rebuild that keeps both is
        // not copied.
        return v == existing && new FileInfo(self).Length != new FileInfo(target).Length;
    }

    /// <summary>
    /// One legacy COM object, driven by late binding so no interop assembly is needed.
    /// The shortcut only exists on Windows, so silence the platform-unsupported warnings.
    /// </summary>
#pragma warning disable CA1416                 // Type.GetTypeFromProgID: Windows, branch is Windows-only
    private static void Shortcut(string lnk, string target, string workDir)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null) return;

        dynamic shell = Activator.CreateInstance(shellType)!;

        try
        {
            dynamic s = shell.CreateShortcut(lnk);

            // leave a shortcut alone that already points at the installed copy
            bool exists = File.Exists(lnk);
            // Opening a missing .lnk still returns an object with empty fields, so File.Exists is
            // checked first.
            bool same = exists
                && string.Equals((string)s.TargetPath, target, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string)s.WorkingDirectory, workDir, StringComparison.OrdinalIgnoreCase);
            if (same) return;

            s.TargetPath = target;
            s.WorkingDirectory = workDir;
            s.IconLocation = target + ",0";          // the exe's own icon — one asset, no .ico mirrored anywhere
            s.Description = "EvnoRia";
            s.Save();
        }
        finally
        {
            // Releasing the shell in finally also covers the early return when the shortcut
            // already matches.
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
