namespace Selralio.Launcher.Tests;

public class StringsTests
{
    [Fact]
    public void Texts_FallBackToPortuguese_AndUnknownKeysShowAsThemselves()
    {
        try
        {
            Strings.Current = "Eng";
            Assert.Equal("Version 1.2", Strings.F("version", "1.2"));
            Strings.Current = "Xx";
            Assert.Equal("JOGAR", Strings.T("play"));
            Assert.Equal("nao.existe", Strings.T("nao.existe"));
        }
        finally { Strings.Current = "Pt"; }
    }

    [Fact]
    public void Normalize_TakesAnyLetterCase_AndRefusesOthers()
    {
        Assert.Equal("Eng", Strings.Normalize("eNG"));
        Assert.Equal("Spn", Strings.Normalize(" SPN "));
        Assert.Null(Strings.Normalize("en"));
    }
}
