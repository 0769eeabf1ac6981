namespace Selralio.Launcher.Tests;

public class ClientSettingsTests : TempFolder
{
    private string Ini => Path.Combine(Dir, "Config.ini");

    [Fact]
    public void Save_RoundTripsTheLaunchersKeys_AndKeepsTheGamesLines()
    {
        File.WriteAllLines(Ini, ["[Jogo]", "Nick=Ana", "volsom=2", "Lang=Pt"]);
        var cs = ClientSettings.Load(Dir);
        cs.Language = "Eng";
        cs.Resolution = 3;
        cs.Display = ClientSettings.DisplayMode.Borderless;
        cs.Sound = false;
        cs.Music = true;
        cs.SoundLevel = 9;
        cs.MusicLevel = 0;
        cs.Save();

        var back = ClientSettings.Load(Dir);
        Assert.Equal(("Eng", 3, ClientSettings.DisplayMode.Borderless, false, true, 9, 0),
            (back.Language, back.Resolution, back.Display, back.Sound, back.Music, back.SoundLevel, back.MusicLevel));
        var lines = File.ReadAllLines(Ini);
        Assert.Equal(["[Jogo]", "Nick=Ana", "volsom=9", "Lang=Eng"], lines[..4]);
        Assert.Equal(9, lines.Length);
    }

    [Fact]
    public void MissingOrGarbledFile_GivesDefaults()
    {
        var missing = ClientSettings.Load(Dir);
        File.WriteAllLines(Ini, ["Lang=Klingon", "Resolucao=99", "Modo=7", "Som=talvez", "VolSom=x", "VolMusica=-1", "lixo sem igual"]);
        var garbled = ClientSettings.Load(Dir);

        foreach (var cs in new[] { missing, garbled })
            Assert.Equal(("Pt", 2, ClientSettings.DisplayMode.Windowed, true, 7, 7),
                (cs.Language, cs.Resolution, cs.Display, cs.Sound, cs.SoundLevel, cs.MusicLevel));
    }

    [Fact]
    public void CreateDefaultIfMissing_WritesDefaultsOnce()
    {
        ClientSettings.CreateDefaultIfMissing(Dir);
        Assert.Contains("Lang=Pt", File.ReadAllLines(Ini));
        File.WriteAllText(Ini, "Lang=Spn");
        ClientSettings.CreateDefaultIfMissing(Dir);
        Assert.Equal("Lang=Spn", File.ReadAllText(Ini));
    }

    [Fact]
    public void SaveLanguage_ChangesOnlyTheLanguage()
    {
        File.WriteAllLines(Ini, ["Nick=Ana", "LANG = Pt", "VolSom=x"]);
        ClientSettings.Load(Dir).SaveLanguage("Spn");
        Assert.Equal(["Nick=Ana", "LANG=Spn", "VolSom=x"], File.ReadAllLines(Ini));
    }
}
