using System.Net.Http;
using System.Net.Http.Json;

namespace Selralio.Launcher.Core;

/// <summary>The site's JSON API: {SiteBase}/api/status and {SiteBase}/api/noticias.</summary>
public sealed class SiteApi
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _base;

    public SiteApi(string siteBase) => _base = siteBase.TrimEnd('/');

    public Task<ServerStatus?> GetStatusAsync(CancellationToken ct) => GetAsync<ServerStatus>("api/status", ct);

    public Task<List<NewsItem>?> GetNewsAsync(CancellationToken ct) => GetAsync<List<NewsItem>>("api/noticias", ct);

    // Qualquer falha (rede, HTTP, JSON, cancelamento) vira null e fica no log.
    private async Task<T?> GetAsync<T>(string path, CancellationToken ct) where T : class
    {
        try { return await Http.GetFromJsonAsync<T>($"{_base}/{path}", Updater.Json, ct); }
        catch (Exception x)
        {
            Log.Write($"site {_base}/{path}: {x.Message}");
            return null;
        }
    }
}

public sealed class ServerStatus
{
    /// <summary>Null when the site does not know.</summary>
    public bool? Online { get; set; }
    public int Players { get; set; }
}

public sealed class NewsItem
{
    public string Title { get; set => field = value ?? ""; } = "";
    public string Category { get; set => field = value ?? ""; } = "";
    public string Excerpt { get; set => field = value ?? ""; } = "";
    public string Url { get; set => field = value ?? ""; } = "";
    public DateTime? Date { get; set; }
}
