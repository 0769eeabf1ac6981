namespace Selralio.Launcher.Tests;

public class SiteApiTests : TempFolder
{
    [Fact]
    public async Task ReadsStatusAndNews()
    {
        Put("api/status", """{"online": true, "players": 12}""");
        Put("api/noticias", """[{"title": "Evento", "category": "eventos", "excerpt": "Sábado", "url": "http://x/1", "date": "2026-12-01"}, {"title": null}]""");
        using var server = new LocalServer(Dir);
        var site = new SiteApi(server.Url + "/");

        var status = await site.GetStatusAsync(CancellationToken.None);
        var news = await site.GetNewsAsync(CancellationToken.None);

        Assert.Equal((true, 12), (status!.Online, status.Players));
        Assert.Equal(("Evento", "eventos", "http://x/1", new DateTime(2026, 12, 1)), (news![0].Title, news[0].Category, news[0].Url, news[0].Date));
        Assert.Equal(("", "", null), (news[1].Title, news[1].Url, news[1].Date));
    }

    [Fact]
    public async Task AFailingSite_GivesNull()
    {
        Put("api/status", "<html>manutenção</html>");
        using var server = new LocalServer(Dir);

        Assert.Null(await new SiteApi(server.Url).GetStatusAsync(CancellationToken.None));   // bad JSON
        Assert.Null(await new SiteApi(server.Url).GetNewsAsync(CancellationToken.None));     // 404
        Assert.Null(await new SiteApi($"http://127.0.0.1:{LocalServer.FreePort()}").GetStatusAsync(CancellationToken.None));
        Assert.Null(await new SiteApi("").GetNewsAsync(CancellationToken.None));
    }
}
