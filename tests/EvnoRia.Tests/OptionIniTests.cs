/*
 * Checks OptionIni against a real Option.ini under a fresh temporary game folder. Each test writes
 * a starting text, calls ReadFullscreen or WriteFullscreen, and compares the file afterwards byte
 * for byte. The cases are: a file that does not exist, an existing key, a key in another section,
 * and a file with no [Video] section. Dispose deletes the folder.
 */
using System.Text;
using EvnoRia;
using Xunit;

namespace EvnoRia.Tests;

// Windowed mode kept in system/Option.ini, as PLAY writes it.
public class OptionIniTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own random folder, and
    /// nothing exists there until Write creates the directory.
    /// </summary>
    readonly string game = Path.Combine(Path.GetTempPath(), "evnoria-ini-" + Guid.NewGuid().ToString("N"));
    string Ini => OptionIni.PathFor(game);
    /// <summary>
    /// Latin-1 maps each byte 0–255 to exactly one char and back, so Write and Read round-trip raw
    /// bytes and string equality below means byte equality.
    /// </summary>
    static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

    void Write(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Ini)!);
        File.WriteAllBytes(Ini, Latin1.GetBytes(text));
    }

    string Read() => Latin1.GetString(File.ReadAllBytes(Ini));

    public void Dispose() { try { Directory.Delete(game, true); } catch { } }

    [Fact]
    public void NoFileYet_IsCreatedWithAVideoSection()
    {
        // With no file, the read gives null rather than false, and the write creates the file
        // starting with a CRLF [Video] header.
        Assert.Null(OptionIni.ReadFullscreen(game));
        OptionIni.WriteFullscreen(game, fullscreen: false);
        Assert.StartsWith("[Video]\r\n", Read());
        Assert.False(OptionIni.ReadFullscreen(game));
    }

    [Fact]
    public void ExistingKey_IsReplaced_KeepingEveryOtherByte_AndTheSameValueLeavesTheFileAlone()
    {
        // LF endings, spaces around Gamma and the é and ÿ bytes make the next assertion fail
        // unless only True becomes False; the .bak must hold the old bytes.
        var before = "; caf\u00e9 \u00ff\n[Video]\nGamePlayViewportX=1920\nStartupFullScreen=True\n  Gamma = 0.8 \n[Sound]\nVolume=3\n";
        Write(before);
        OptionIni.WriteFullscreen(game, fullscreen: false);
        Assert.Equal(before.Replace("StartupFullScreen=True", "StartupFullScreen=False"), Read());
        Assert.Equal(before, Latin1.GetString(File.ReadAllBytes(Ini + ".bak")));
        Assert.False(OptionIni.ReadFullscreen(game));

        // An unchanged write time after writing the same value shows that the file was not
        // rewritten.
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Ini, old);
        OptionIni.WriteFullscreen(game, fullscreen: false);
        Assert.Equal(old, File.GetLastWriteTimeUtc(Ini));
    }

    [Fact]
    public void KeyInALaterSection_IsLeftAlone_AndOneIsInsertedUnderVideo()
    {
        // The key under [Other] is not read (null) and stays; the new one goes directly below
        // [Video], ahead of GamePlayViewportX.
        Write("[Video]\r\nGamePlayViewportX=1280\r\n[Other]\r\nStartupFullScreen=True\r\n");
        Assert.Null(OptionIni.ReadFullscreen(game));
        OptionIni.WriteFullscreen(game, fullscreen: true);
        Assert.Equal("[Video]\r\nStartupFullScreen=True\r\nGamePlayViewportX=1280\r\n[Other]\r\nStartupFullScreen=True\r\n", Read());
        Assert.True(OptionIni.ReadFullscreen(game));
    }

    [Fact]
    public void NoVideoSection_IsAddedAtTheTop()
    {
        // The file's LF endings are kept, and a blank line separates the new section from [Sound].
        Write("[Sound]\nVolume=3\n");
        OptionIni.WriteFullscreen(game, fullscreen: false);
        Assert.Equal("[Video]\nStartupFullScreen=False\n\n[Sound]\nVolume=3\n", Read());
    }
}
