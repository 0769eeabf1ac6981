using System.IO;
using System.Text.Json;

namespace Selralio.Launcher.Core;

/// <summary>
/// The launcher's own settings, read from <see cref="FileName"/> in the client folder:
/// {"manifestLocation": …, "siteBase": …, "game": …, "parallel": …}.
/// </summary>
public sealed class LauncherConfig
{
    public const string FileName = "Selralio.config.json";

    /// <summary>http(s) URL or local path of the manifest. Empty: no manifest.</summary>
    public string ManifestLocation { get; set => field = value ?? ""; } = "";
    /// <summary>The site's root URL, for server status, news and links.</summary>
    public string SiteBase { get; set => field = value ?? ""; } = "";
    /// <summary>The game's executable, relative to the client folder.</summary>
    public string Game { get; set => field = value ?? DefaultGame; } = DefaultGame;
    /// <summary>Downloads at once.</summary>
    public int Parallel { get; set; } = 4;

    private const string DefaultGame = "Game.exe";

    // Arquivo ausente ou ilegível: fica com os padrões, só registra no log.
    public static LauncherConfig Load(string root)
    {
        var path = Path.Combine(root, FileName);
        var config = new LauncherConfig();
        try
        {
            if (File.Exists(path))
                config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), Updater.Json) ?? config;
            else
                Log.Write($"{FileName} não encontrado, usando padrões");
        }
        catch (Exception x) { Log.Write($"{FileName} ilegível, usando padrões: {x.Message}"); }
        // Keys left out of the file show here with their defaults.
        Log.Write($"config: manifesto='{config.ManifestLocation}' site='{config.SiteBase}' jogo='{config.Game}' paralelo={config.Parallel}");
        return config;
    }
}
