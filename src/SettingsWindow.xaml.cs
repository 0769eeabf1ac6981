using System.Windows;
using Selralio.Launcher.Core;

namespace Selralio.Launcher;

// Diálogo das opções do Config.ini. OK grava e troca o idioma; Cancelar (IsCancel) fecha sem gravar.
public partial class SettingsWindow
{
    private readonly ClientSettings _cs = ClientSettings.Load(App.Root);

    public SettingsWindow()
    {
        InitializeComponent();
        Title = Strings.T("settings");
        LanguageLabel.Text = Strings.T("settings.language");
        ResolutionLabel.Text = Strings.T("settings.resolution");
        DisplayLabel.Text = Strings.T("settings.display");
        SoundCheck.Content = Strings.T("settings.sound");
        MusicCheck.Content = Strings.T("settings.music");
        OkButton.Content = Strings.T("ok");
        CancelButton.Content = Strings.T("cancel");

        // Each language is named in its own language, in the order of Strings.Languages.
        LanguageBox.ItemsSource = new[] { "Português", "English", "Español" };
        LanguageBox.SelectedIndex = Math.Max(0, Array.IndexOf(Strings.Languages, _cs.Language));
        ResolutionBox.ItemsSource = ClientSettings.Resolutions;
        ResolutionBox.SelectedIndex = _cs.Resolution;
        // In DisplayMode's order: Fullscreen = 0, Windowed = 1, Borderless = 2.
        DisplayBox.ItemsSource = new[] { Strings.T("display.fullscreen"), Strings.T("display.windowed"), Strings.T("display.borderless") };
        DisplayBox.SelectedIndex = (int)_cs.Display;
        SoundCheck.IsChecked = _cs.Sound;
        SoundLevel.Value = _cs.SoundLevel;
        MusicCheck.IsChecked = _cs.Music;
        MusicLevel.Value = _cs.MusicLevel;
    }

    private void Ok_Click(object _, RoutedEventArgs __)
    {
        _cs.Language = Strings.Languages[LanguageBox.SelectedIndex];
        _cs.Resolution = ResolutionBox.SelectedIndex;
        _cs.Display = (ClientSettings.DisplayMode)DisplayBox.SelectedIndex;
        _cs.Sound = SoundCheck.IsChecked == true;
        _cs.SoundLevel = (int)SoundLevel.Value;
        _cs.Music = MusicCheck.IsChecked == true;
        _cs.MusicLevel = (int)MusicLevel.Value;

        try { _cs.Save(); }
        catch (Exception x)
        {
            // The dialog stays open, so the choice can be saved again or cancelled.
            Log.Write("Config.ini não gravado: " + x.Message);
            ErrorText.Text = Strings.F("err.save", x.Message);
            return;
        }
        Strings.Current = _cs.Language;
        DialogResult = true;
    }
}
