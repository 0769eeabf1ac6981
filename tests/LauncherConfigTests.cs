namespace Selralio.Launcher.Tests;

public class LauncherConfigTests : TempFolder
{
    [Fact]
    public void Load_ReadsTheFile_AndFallsBackToDefaults()
    {
        var missing = LauncherConfig.Load(Dir);
        Assert.Equal(("", "", "Game.exe", 4), (missing.ManifestLocation, missing.SiteBase, missing.Game, missing.Parallel));

        Put(LauncherConfig.FileName, """{"manifestLocation": "http://h/m.json", "siteBase": "http://h", "parallel": 2}""");
        var read = LauncherConfig.Load(Dir);
        Assert.Equal(("http://h/m.json", "http://h", "Game.exe", 2), (read.ManifestLocation, read.SiteBase, read.Game, read.Parallel));

        Put(LauncherConfig.FileName, "{ garbled");
        Assert.Equal("", LauncherConfig.Load(Dir).ManifestLocation);
    }

    [Fact]
    public async Task Log_WritesEveryLineInTheClientFolder_FromParallelCallers()
    {
        Log.Init(Dir);
        await Task.WhenAll(Enumerable.Range(0, 50).Select(i => Task.Run(() => Log.Write("linha " + i))));

        var lines = File.ReadAllLines(Path.Combine(Dir, Log.FileName));
        Assert.Equal(50, lines.Length);
        Assert.Contains(lines, l => l.EndsWith(" linha 49"));
    }
}
