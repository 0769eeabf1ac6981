using System.Text;
using System.Text.Json;

namespace Selralio.Launcher.Tests;

public class UpdaterTests : TempFolder
{
    private string Client => Path.Combine(Dir, "cliente");

    private static object Entry(string path, string text) => new { path, size = Encoding.UTF8.GetByteCount(text), sha256 = Sha(text) };

    // Serves the files under site/files/ and lists them in site/manifest.json.
    private string Publish((string Path, string Text)[] files, string[]? remove = null)
    {
        foreach (var f in files) Put("site/files/" + f.Path, f.Text);
        return Manifest(files.Select(f => Entry(f.Path, f.Text)).ToArray(), remove);
    }

    private string Manifest(object[] entries, string[]? remove = null) =>
        Put("site/manifest.json", JsonSerializer.Serialize(new { version = "1.2", files = entries, remove }));

    private Updater Updater(string manifest) => new(Client, new LauncherConfig { ManifestLocation = manifest });

    private Task<UpdateResult> Run(string manifest, bool repair = false) =>
        Updater(manifest).RunAsync(repair, new Progress<UpdateProgress>(), CancellationToken.None);

    [Fact]
    public async Task UpdateOverHttp_DownloadsOnlyWhatDiffers_AndRecordsVersion()
    {
        Publish([("a.txt", "alfa"), ("dados/b.txt", "beta")]);
        Put("cliente/a.txt", "alfa");
        using var site = new LocalServer(Path.Combine(Dir, "site"));

        var res = await Run(site.Url + "/manifest.json");

        Assert.True(res.ManifestAvailable);
        Assert.Null(res.Error);
        Assert.Equal(1, res.Downloaded);
        Assert.Equal("beta", File.ReadAllText(Path.Combine(Client, "dados", "b.txt")));
        Assert.Empty(Directory.GetFiles(Client, "*.part", SearchOption.AllDirectories));
        Assert.Equal("1.2", Updater(site.Url + "/manifest.json").InstalledVersion);
    }

    [Fact]
    public async Task Repair_RehashesAFileThatTheCacheWronglyCallsGood()
    {
        var manifest = Publish([("a.txt", "alfa")]);
        await Run(manifest);
        var local = Path.Combine(Client, "a.txt");
        var stamp = File.GetLastWriteTimeUtc(local);
        File.WriteAllText(local, "ALFA");   // same size and time: the cache still vouches for it
        File.SetLastWriteTimeUtc(local, stamp);

        Assert.Equal(0, (await Run(manifest)).Downloaded);
        var res = await Run(manifest, repair: true);

        Assert.Equal(1, res.Downloaded);
        Assert.Equal("alfa", File.ReadAllText(local));
    }

    [Fact]
    public async Task ServedFileWithWrongHash_IsAnError_AndTheOldFileStays()
    {
        Put("site/files/a.txt", "estragado");
        var manifest = Manifest([Entry("a.txt", "novo")]);
        Put("cliente/a.txt", "velho");

        var res = await Run(manifest);

        Assert.Equal(Strings.F("err.hash", "a.txt"), res.Error);
        Assert.Equal("velho", File.ReadAllText(Path.Combine(Client, "a.txt")));
        Assert.Null(Updater(manifest).InstalledVersion);
    }

    [Fact]
    public async Task MissingManifest_IsReportedAsUnavailable()
    {
        var res = await Run(Path.Combine(Dir, "nada.json"));
        Assert.False(res.ManifestAvailable);
    }

    [Fact]
    public async Task RemoveList_DeletesOnlyTheListedFiles()
    {
        Put("cliente/velho.txt", "x");
        Put("cliente/fica.txt", "x");

        var res = await Run(Publish([("a.txt", "alfa")], remove: ["velho.txt", "nunca-existiu.txt"]));

        Assert.Equal(1, res.Removed);
        Assert.False(File.Exists(Path.Combine(Client, "velho.txt")));
        Assert.True(File.Exists(Path.Combine(Client, "fica.txt")));
    }

    [Fact]
    public async Task PathsThatClimbOutOfTheFolder_AreRefused()
    {
        Put("site/files/fora.txt", "x");
        Put("fora.txt", "fica");
        await Assert.ThrowsAsync<InvalidDataException>(() => Run(Manifest([Entry("../fora.txt", "x")])));
        await Run(Publish([("a.txt", "alfa")], remove: ["../fora.txt"]));
        Assert.Equal("fica", File.ReadAllText(Path.Combine(Dir, "fora.txt")));
    }
}
