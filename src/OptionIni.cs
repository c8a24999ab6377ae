/*
 * Reads and rewrites only the StartupFullScreen line under [Video] in the game's
 * system/Option.ini. ReadFullscreen gives the first such value in that section, or null when the
 * file or line is absent. WriteFullscreen creates a minimal file when none exists; otherwise it
 * edits or inserts that one line, keeps the line ending and encoding, backs up the old file, and
 * swaps in the result.
 */
using System.Text;

namespace EvnoRia;

/// <summary>Reads and writes the game's [Video] StartupFullScreen setting in system/Option.ini.</summary>
public static class OptionIni
{
    // Latin-1 maps every byte to one character, so a round trip keeps every other setting byte for byte.
    static readonly Encoding Enc = Encoding.Latin1;

    public static string PathFor(string gameDir) => Path.Combine(gameDir, "system", "Option.ini");

    public static bool? ReadFullscreen(string gameDir)
    {
        var path = PathFor(gameDir);
        if (!File.Exists(path)) return null;
        var section = "";
        foreach (var raw in File.ReadAllLines(path, Enc))
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line; continue; }
            // Headers match case-insensitively, and a key outside [Video] is ignored; line[18..]
            // skips the 18-character "StartupFullScreen=" prefix, and any value other than True,
            // in any case, reads as false.
            if (section.Equals("[Video]", StringComparison.OrdinalIgnoreCase) &&
                line.StartsWith("StartupFullScreen=", StringComparison.OrdinalIgnoreCase))
                return line[18..].Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
        }
        return null;
    }

    public static void WriteFullscreen(string gameDir, bool fullscreen)
    {
        var path = PathFor(gameDir);
        var want = "StartupFullScreen=" + (fullscreen ? "True" : "False");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        if (!File.Exists(path))
        {
            // A new file gets only a [Video] section with a fixed 1280x720 viewport plus the
            // wanted line.
            File.WriteAllText(path, "[Video]\r\nGamePlayViewportX=1280\r\nGamePlayViewportY=720\r\n" + want + "\r\n", Enc);
            return;
        }

        // The reader follows a byte order mark when there is one; the file is written back in that
        // same encoding.
        string text; Encoding enc;
        using (var r = new StreamReader(path, Enc, true)) { text = r.ReadToEnd(); enc = r.CurrentEncoding; }
        // A file containing any CRLF is rejoined with CRLF throughout; otherwise LF is used.
        var eol = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Split(["\r\n", "\n"], StringSplitOptions.None).ToList();
        int videoIdx = -1, lineIdx = -1, videoEnd = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith("[") && t.EndsWith("]"))
            {
                // videoEnd marks the header after the first [Video], so the key is sought only
                // inside that section and a later duplicate [Video] is ignored.
                if (videoIdx >= 0 && videoEnd < 0) videoEnd = i;
                if (t.Equals("[Video]", StringComparison.OrdinalIgnoreCase) && videoIdx < 0) videoIdx = i;
            }
            else if (videoIdx >= 0 && videoEnd < 0 && lineIdx < 0 &&
                     t.StartsWith("StartupFullScreen=", StringComparison.OrdinalIgnoreCase))
                lineIdx = i;
        }

        if (lineIdx >= 0)
        {
            if (lines[lineIdx].Trim() == want) return; // already correct, leave the file alone
            lines[lineIdx] = want;
        }
        else if (videoIdx >= 0)
            lines.Insert(videoIdx + 1, want);
        else
        {
            // With no [Video] section, one is prepended and followed by a blank line before the
            // original content.
            lines.Insert(0, "[Video]");
            lines.Insert(1, want);
            lines.Insert(2, "");
        }

        // Writing to .tmp and then moving it over keeps a half-written file from replacing
        // Option.ini, and the previous file is copied to .bak first.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, string.Join(eol, lines), enc);
        File.Copy(path, path + ".bak", overwrite: true);
        File.Move(tmp, path, overwrite: true);
    }
}
