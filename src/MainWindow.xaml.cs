/*
 * The launcher's main window checks and downloads game files when it loads, polls the server
 * status every 30 seconds, fetches news, and lets the player repair the install, change settings,
 * open site links or start the game. The last stage message, server status and news list are kept
 * in fields so that ApplyTexts can redraw all of them in a new language without fetching again. A
 * single cancellation source is shared by the update and the site requests, and closing the window
 * cancels it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selralio.Launcher.Core;

namespace Selralio.Launcher;

public partial class MainWindow
{
    /// <summary>
    /// Field initializers read App.Root and App.Config, so the window must only be built after
    /// App.OnStartup has set them.
    /// </summary>
    private readonly Updater _updater = new(App.Root, App.Config);
    private readonly SiteApi _site = new(App.Config.SiteBase);
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer =
        new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Cancelled in the Closed handler, which stops any running update or request.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// _busy keeps a second RunUpdateAsync from starting while one is running; _stageError keeps
    /// the colour of the last stage message.
    /// </summary>
    private bool _busy, _stageError;
    private string _stageKey = "";            // última mensagem montada, pra
    private object[] _stageArgs = [];         //  remontar quando o idioma muda
    private ServerStatus? _status;
    private List<NewsItem>? _news;
    /// <summary>
    /// Tells "not fetched yet" apart from "fetch failed", because a failed fetch also leaves _news
    /// null.
    /// </summary>
    private bool _newsLoaded;

    public MainWindow()
    {
        InitializeComponent();
        ApplyTexts();

        Loaded += async (_, _) =>
        {
            // The timer is started only once the window has loaded, and it keeps firing until the
            // process ends.
            _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
            _statusTimer.Start();
            _ = RefreshStatusAsync();  // busca o server e o jogo em paralelo
            _ = LoadNewsAsync();
            // Status and news run alongside the update without being awaited; only the update is
            // awaited.
            await RunUpdateAsync(repair: false);
        };
        Closed += (_, _) => _cts.Cancel();
    }

    private void ApplyTexts()
    {
        PlayText.Text = Strings.T("play");
        RepairText.Text = Strings.T("repair");
        SiteText.Text = Strings.T("site");
        NewsTitle.Text = Strings.T("news");
        AllNewsText.Text = Strings.T("news.more") + " ›";
        ServerLabel.Text = Strings.T("server");
        SettingsButton.ToolTip = Strings.T("settings");
        MinButton.ToolTip = Strings.T("minimize");
        CloseButton.ToolTip = Strings.T("close");

        var v = _updater.InstalledVersion;
        VersionText.Text = v != null ? Strings.F("version", v) : Strings.T("version.none");

        ShowStatus();
        ShowNews();
        // Redraws the stage line only if some stage has already been shown.
        if (_stageKey.Length > 0) SetStage(_stageKey, _stageError, _stageArgs);
    }

    private void SetStage(string key, bool error = false, params object[] args)
    {
        _stageKey = key;
        _stageArgs = args;
        _stageError = error;
        StageText.Text = Strings.F(key, args);
        StageText.Foreground = (Brush)FindResource(error ? "Ruim" : "Texto");
    }

    private async Task RunUpdateAsync(bool repair)
    {
        // A Repair click during the startup update returns here and does nothing.
        if (_busy) return;
        _busy = true;
        // Only Repair is re-enabled in finally; Play is re-enabled further down, so after
        // cancellation or an unexpected exception it stays disabled.
        PlayButton.IsEnabled = false;
        RepairButton.IsEnabled = false;
        FileText.Text = "";

        try
        {
            // Progress<T> captures the UI synchronization context when it is created, so
            // OnProgress runs on the UI thread even though the updater runs on a pool thread.
            var progress = new Progress<UpdateProgress>(OnProgress);
            var result = await Task.Run(() => _updater.RunAsync(repair, progress, _cts.Token));
            FileText.Text = "";

            if (!result.ManifestAvailable)
            {
                SetStage("stage.nomanifest", error: true);
                Progress.Value = 0;
                PercentText.Text = "";
                // Sem manifesto o botão de Jogar fica ligado — vale jogar com o que estiver instalado.
            }
            else if (result.Error != null)
            {
                SetStage("stage.error", true, result.Error);
            }
            else
            {
                Progress.Value = Progress.Maximum;
                PercentText.Text = "100%";

                if (result.RestartRequired)
                {
                    SetStage("stage.restart", false);
                    // The pause leaves the restart message on screen before App.Restart starts a
                    // new process and shuts this one down; finally still runs before the return.
                    await Task.Delay(1200);
                    App.Restart();
                    return;
                }

                if (repair) SetStage("stage.repaired", false, result.Downloaded);
                else if (result.Downloaded > 0) SetStage("stage.updated", false, result.Downloaded);
                else SetStage("stage.done", false);

                // The success branch relies on Version being set whenever a manifest was read
                // without error.
                VersionText.Text = Strings.F("version", result.Version!);
            }

            // Play is enabled only when the result carries no error.
            PlayButton.IsEnabled = result.Error == null;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Write("erro inesperado: " + ex);
            SetStage("stage.error", true, ex.Message);
        }
        finally
        {
            _busy = false;
            RepairButton.IsEnabled = true;
        }
    }

    private void OnProgress(UpdateProgress p)
    {
        // A zero or unknown byte total gives 0 instead of dividing by zero. For example, 5 MB done
        // out of 20 MB gives 0.25, so the bar sits at a quarter of Maximum and the text reads
        // "25%".
        double frac = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal : 0;
        frac = Math.Clamp(frac, 0, 1);

        switch (p.Stage)
        {
            case "manifest":
                SetStage("stage.manifest", false);
                Progress.IsIndeterminate = false;
                Progress.Value = 0;
                PercentText.Text = "";
                break;

            case "check":
                SetStage("stage.check", false, p.FilesDone, p.FilesTotal);
                Progress.Value = frac * Progress.Maximum;
                PercentText.Text = $"{frac * 100:0}%";
                FileText.Text = p.File;
                break;

            case "download":
                // Shows the number of the file being fetched: with 3 of 10 done it reads 4/10, and
                // once all 10 are done it stays at 10/10.
                SetStage("stage.download", false, Math.Min(p.FilesDone + 1, p.FilesTotal), p.FilesTotal);
                Progress.Value = frac * Progress.Maximum;
                PercentText.Text = $"{frac * 100:0}%";
                FileText.Text = $"{p.File}  ·  {Size(p.BytesDone)} / {Size(p.BytesTotal)}  ·  {Strings.F("speed", Size((long)p.BytesPerSecond))}";
                break;
        }
    }

    /// <summary>
    /// 1536 bytes gives "2 KB" and 5,242,880 gives "5.0 MB", with the current culture's decimal
    /// separator. Negative values show as "0 B".
    /// </summary>
    private static string Size(long b) => b switch
    {
        >= 1024L * 1024 * 1024 => $"{b / (1024.0 * 1024 * 1024):0.00} GB",
        >= 1024L * 1024 => $"{b / (1024.0 * 1024):0.0} MB",
        >= 1024 => $"{b / 1024.0:0} KB",
        _ => $"{Math.Max(0, b)} B"
    };

    // ---- Status do servidor ---------------------------------------------

    private async Task RefreshStatusAsync()
    {
        _status = await _site.GetStatusAsync(_cts.Token);
        ShowStatus();
    }

    private void ShowStatus()
    {
        // A missing status or an unknown Online value is shown as unknown with the grey dot, not
        // as offline.
        if (_status == null || _status.Online == null)
        {
            ServerState.Text = Strings.T("server.unknown");
            ServerPlayers.Text = "";
            SetDot("Mudo");
            return;
        }
        bool on = _status.Online == true;
        ServerState.Text = Strings.T(on ? "server.online" : "server.offline");
        // Player counts are shown only while the server is online, with a separate string for
        // exactly one player.
        ServerPlayers.Text = on
            ? (_status.Players == 1 ? Strings.T("server.player1") : Strings.F("server.players", _status.Players))
            : "";
        SetDot(on ? "Ok" : "Ruim");
    }

    private void SetDot(string brush)
    {
        var b = (Brush)FindResource(brush);
        StatusDot.Fill = b;
        StatusGlow.Fill = b;
    }

    // ---- Notícias -------------------------------------------------------

    private async Task LoadNewsAsync()
    {
        _news = await _site.GetNewsAsync(_cts.Token);
        _newsLoaded = true;
        ShowNews();
    }

    // A data sai no formato do idioma escolhido no launcher.
    private void ShowNews()
    {
        // Until the first fetch finishes, the news area reuses the "unknown" text.
        if (!_newsLoaded) { NewsMessage.Text = Strings.T("server.unknown"); return; }
        if (_news == null) { NewsMessage.Text = Strings.T("news.offline"); NewsList.ItemsSource = null; return; }

        NewsMessage.Text = _news.Count == 0 ? Strings.T("news.empty") : "";
        // The message line is collapsed when there is nothing to say, so the list takes its space.
        NewsMessage.Visibility = NewsMessage.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Launcher language codes are mapped to a date culture, and any code other than Eng or Spn
        // falls back to pt-BR.
        var culture = CultureInfo.GetCultureInfo(Strings.Current switch { "Eng" => "en-US", "Spn" => "es-ES", _ => "pt-BR" });

        // A news item without a date gets an empty date text rather than a placeholder.
        NewsList.ItemsSource = _news.Select(n => new NewsView(
            n.Title,
            n.Category.ToUpperInvariant(),
            n.Excerpt,
            n.Date?.ToString("d MMM yyyy", culture) ?? "",
            n.Url)).ToList();
    }

    // Só abre link realmente http(s) (título/conteúdo vêm da rede).
    private static void OpenUrl(string url)
    {
        // Any other scheme, or a relative link, is silently ignored.
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Write($"não abri {url}: {ex.Message}"); }
    }

    // Item exibido no card de notícias, já com o texto pronto pra UI
    // (categoria maiúscula, data em formato local, link do artigo).
    public record NewsView(string Title, string Category, string Excerpt, string DateText, string Url);

    // ---- Eventos --------------------------------------------------------

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is still held.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Minimize_Click(object _, RoutedEventArgs __) => WindowState = WindowState.Minimized;
    private void Close_Click(object _, RoutedEventArgs __) => Close();

    private void Site_Click(object _, RoutedEventArgs __) => OpenUrl(App.Config.SiteBase);
    /// <summary>
    /// The path is appended directly, so a SiteBase that ends in a slash produces a double slash.
    /// </summary>
    private void AllNews_Click(object _, RoutedEventArgs __) => OpenUrl(App.Config.SiteBase + "/noticias");

    // Cada card guarda o link da notícia no Tag.
    private void News_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string url) OpenUrl(url);
    }

    private async void Repair_Click(object _, RoutedEventArgs __) => await RunUpdateAsync(repair: true);

    private void Settings_Click(object _, RoutedEventArgs __) => OpenSettings();

    public void OpenSettings()
    {
        var win = new SettingsWindow { Owner = this };
        // Texts are redrawn only when the dialog returns true.
        if (win.ShowDialog() == true) ApplyTexts();   // mudou o idioma
    }

    private void Play_Click(object _, RoutedEventArgs __)
    {
        if (!App.StartGame(out var err))
        {
            SetStage("stage.error", true, err ?? "");
            return;
        }
        // Closing the main window cancels pending work and, with ShutdownMode.OnMainWindowClose,
        // ends the launcher.
        Close();
    }
}
