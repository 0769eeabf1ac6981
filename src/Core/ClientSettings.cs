using System.IO;

namespace Selralio.Launcher.Core;

/// <summary>
/// The game's Config.ini in the client folder, as "Key=Value" lines. Only the launcher's keys are
/// read and written; every other line belongs to the game and is kept as it was.
/// </summary>
public sealed class ClientSettings
{
    public const string FileName = "Config.ini";

    public enum DisplayMode { Fullscreen = 0, Windowed = 1, Borderless = 2 }

    public static readonly string[] Resolutions = ["800x600", "1024x768", "1280x720", "1366x768", "1600x900", "1920x1080"];

    private readonly string _path;

    public string Language { get; set; } = "Pt";
    /// <summary>Index into <see cref="Resolutions"/>.</summary>
    public int Resolution { get; set; } = 2;
    public DisplayMode Display { get; set; } = DisplayMode.Windowed;
    public bool Sound { get; set; } = true;
    public bool Music { get; set; } = true;
    /// <summary>0 to 9.</summary>
    public int SoundLevel { get; set; } = 7;
    public int MusicLevel { get; set; } = 7;

    private ClientSettings(string root) => _path = Path.Combine(root, FileName);

    public static void CreateDefaultIfMissing(string root)
    {
        var cs = new ClientSettings(root);
        if (!File.Exists(cs._path)) cs.Save();
    }

    // Arquivo ausente, ilegível ou com valor estranho: fica o padrão daquela chave, nunca lança.
    public static ClientSettings Load(string root)
    {
        var cs = new ClientSettings(root);
        try
        {
            if (!File.Exists(cs._path)) return cs;
            foreach (var line in File.ReadAllLines(cs._path))
            {
                var par = line.Split('=', 2);
                if (par.Length < 2) continue;
                var v = par[1].Trim();
                var num = int.TryParse(v, out var n);
                switch (par[0].Trim().ToLowerInvariant())
                {
                    case "lang": cs.Language = Strings.Normalize(v) ?? cs.Language; break;
                    case "resolucao": if (num && n >= 0 && n < Resolutions.Length) cs.Resolution = n; break;
                    case "modo": if (num && Enum.IsDefined((DisplayMode)n)) cs.Display = (DisplayMode)n; break;
                    case "som": if (v is "0" or "1") cs.Sound = v == "1"; break;
                    case "musica": if (v is "0" or "1") cs.Music = v == "1"; break;
                    case "volsom": if (num && n is >= 0 and <= 9) cs.SoundLevel = n; break;
                    case "volmusica": if (num && n is >= 0 and <= 9) cs.MusicLevel = n; break;
                }
            }
        }
        catch (Exception x) { Log.Write($"{FileName} ilegível, usando padrões: {x.Message}"); }
        return cs;
    }

    /// <summary>Writes the launcher's keys; throws when the file can't be written.</summary>
    public void Save() => Write(new()
    {
        ["Lang"] = Language,
        ["Resolucao"] = Resolution.ToString(),
        ["Modo"] = ((int)Display).ToString(),
        ["Som"] = Sound ? "1" : "0",
        ["Musica"] = Music ? "1" : "0",
        ["VolSom"] = SoundLevel.ToString(),
        ["VolMusica"] = MusicLevel.ToString(),
    });

    /// <summary>Writes the language alone, leaving every other line as it is.</summary>
    public void SaveLanguage(string code)
    {
        Language = code;
        Write(new() { ["Lang"] = code });
    }

    // Replaces the lines of the given keys where they stand and adds those the file lacks.
    private void Write(Dictionary<string, string> values)
    {
        var map = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
        var left = new HashSet<string>(map.Keys, StringComparer.OrdinalIgnoreCase);
        var lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
        for (int i = 0; i < lines.Count; i++)
        {
            var key = lines[i].Split('=', 2)[0].Trim();
            if (lines[i].Contains('=') && map.TryGetValue(key, out var v))
            {
                lines[i] = $"{key}={v}";
                left.Remove(key);
            }
        }
        lines.AddRange(left.Select(k => $"{k}={map[k]}"));
        File.WriteAllLines(_path, lines);
    }
}
