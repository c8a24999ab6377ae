// Stand-in for the game client (system/l2.exe), a host program these machines lack. When started,
// it appends one line to l2.log in its working folder: that folder and the StartupFullScreen value
// it finds under [Video] in Option.ini there. Then it exits.
var dir = Environment.CurrentDirectory;
var ini = Path.Combine(dir, "Option.ini");
string section = "", value = "(none)";
foreach (var raw in File.Exists(ini) ? File.ReadAllLines(ini) : [])
{
    var line = raw.Trim();
    if (line.StartsWith("[")) section = line;
    else if (section.Equals("[Video]", StringComparison.OrdinalIgnoreCase)
             && line.StartsWith("StartupFullScreen=", StringComparison.OrdinalIgnoreCase))
    {
        value = line.Substring("StartupFullScreen=".Length);
        break;
    }
}
File.AppendAllText(Path.Combine(dir, "l2.log"), $"{DateTime.Now:s} started in {dir}, StartupFullScreen={value}{Environment.NewLine}");
