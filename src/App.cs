using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Selralio.Launcher.Core;

namespace Selralio.Launcher;

public partial class App : Application
{
    [DllImport("kernel32", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int pid);

    public static string Root { get; private set; } = AppContext.BaseDirectory;
    public static LauncherConfig Config { get; private set; } = new();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args.ToList();

        // --pasta <dir> define onde roda (útil pra testar fora da pasta do jogo).
        var p = args.FindIndex(a => a.Equals("--pasta", StringComparison.OrdinalIgnoreCase));
        // A --pasta with no value after it is ignored and stays in the list.
        if (p >= 0 && p + 1 < args.Count)
        {
            Root = Path.GetFullPath(args[p + 1]);
            // Both the flag and its path are removed, so a path containing '=' is never read as a
            // key by --definir.
            args.RemoveRange(p, 2);
        }
        // This trims the trailing separator that AppContext.BaseDirectory carries, so "C:\Game\"
        // becomes "C:\Game".
        Root = Root.TrimEnd(Path.DirectorySeparatorChar);

        Log.Init(Root);
        CleanupOldSelf();
        Config = LauncherConfig.Load(Root);

        try { ClientSettings.CreateDefaultIfMissing(Root); } catch (Exception x) { Log.Write("Config.ini padrão não criado: " + x.Message); }
        var cs = ClientSettings.Load(Root);
        // This is set before any window or --definir runs, so texts come out in the saved
        // language.
        Strings.Current = cs.Language;

        Log.Write($"início: pasta={Root} args=[{string.Join(' ', e.Args)}]");

        // This is checked before the update flags, so --definir wins when both are given.
        if (Has("--definir", args))
        {
            Shutdown(Define(cs, args));
            return;
        }

        if (Has("--atualizar", args) || Has("--reparar", args))
        {
            // App de console em EXE WinExe: AttachConsole reaproveita o
            // terminal de quem chamou pra imprimir o progresso.
            AttachConsole(-1);
            var repair = Has("--reparar", args);
            var play = Has("--jogar", args);
            Shutdown(await Headless(repair, play));
            return;
        }

        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        if (Has("--configuracoes", args))
            window.OpenSettings();
    }

    // Procura uma chave na linha de comando, sem diferenciar maiúsculas.
    private static bool Has(string flag, List<string> args) =>
        args.Any(x => x.Equals(flag, StringComparison.OrdinalIgnoreCase));

    // Modo sem janela: sincroniza (ou repara) e, se pedido, abre o jogo.
    // Sai com código 0 pronto, 1 erro, 2 sem manifesto.
    static async Task<int> Headless(bool repair, bool play)
    {
        var up = new Updater(Root, Config);
        var lastStage = "";
        // A stage name is printed only when it changes, not on every report.
        var prog = new SyncProgress(p =>
        {
            if (p.Stage != lastStage)
            {
                lastStage = p.Stage;
                Console.WriteLine($"[{p.Stage}]");
            }
        });
        var res = await up.RunAsync(repair, prog, CancellationToken.None);

        var txt = !res.ManifestAvailable ? "sem manifesto"
                : res.Error != null ? "erro: " + res.Error
                : $"ok versao={res.Version} baixados={res.Downloaded} removidos={res.Removed} reinicio={res.RestartRequired}";
        Console.WriteLine(txt);
        Log.Write("modo sem janela: " + txt);

        // A missing manifest is checked first, so it returns 2 even when Error is also set.
        if (!res.ManifestAvailable) return 2;
        if (res.Error != null) return 1;

        if (play)
            return StartGame(out var err) ? 0 : Fail(err!);
        return 0;
    }

    // Erro do modo sem janela: a falha de abrir o jogo sai do mesmo jeito
    // do resto (código 1 e no log), não como caixa de diálogo.
    static int Fail(string msg)
    {
        Console.WriteLine(msg);
        Log.Write(msg);
        return 1;
    }

    // Grava Config.ini a partir de chaves da linha de comando e sai sem
    // abrir janela.
    //   --definir Lang=Pt Resolucao=3 Modo=0 Som=1 Musica=1 VolSom=9 VolMusica=9
    static int Define(ClientSettings cs, List<string> args)
    {
        // Arguments without '=' and unknown keys are skipped, and a repeated key keeps its last
        // value. The split is at the first '=' only, so "Lang=a=b" gives the value "a=b".
        foreach (var raw in args.Where(a => a.Contains('=')))
        {
            var par = raw.Split('=', 2);
            var chave = par[0].Trim().ToLowerInvariant();
            var valor = par[1].Trim();

            switch (chave)
            {
                case "lang":
                    if (Strings.Normalize(valor) is { } idioma) cs.Language = idioma;
                    break;
                case "resolucao":
                    // An index that isn't a number or is out of range leaves the resolution
                    // unchanged.
                    if (int.TryParse(valor, out var r) && r >= 0 && r < ClientSettings.Resolutions.Length)
                        cs.Resolution = r;
                    break;
                case "modo":
                    // Any other value, such as "1", gives windowed.
                    cs.Display = valor.ToLowerInvariant() switch
                    {
                        "0" or "cheia" => ClientSettings.DisplayMode.Fullscreen,
                        "2" or "semborda" => ClientSettings.DisplayMode.Borderless,
                        _ => ClientSettings.DisplayMode.Windowed
                    };
                    break;
                case "som":
                    cs.Sound = valor == "1";
                    break;
                case "musica":
                    cs.Music = valor == "1";
                    break;
                case "volsom":
                    // Out-of-range levels are clamped, so 12 becomes 9 and -3 becomes 0. A value
                    // that isn't a number leaves the level unchanged.
                    if (int.TryParse(valor, out var vs)) cs.SoundLevel = Math.Clamp(vs, 0, 9);
                    break;
                case "volmusica":
                    if (int.TryParse(valor, out var vm)) cs.MusicLevel = Math.Clamp(vm, 0, 9);
                    break;
            }
        }

        try { cs.Save(); return 0; }
        catch (Exception x)
        {
            Log.Write("--definir falhou: " + x.Message);
            return 1;
        }
    }

    public static bool StartGame(out string? error)
    {
        error = null;
        var game = Path.Combine(Root, Config.Game);
        // The file check comes first, so nothing is written to Config.ini when the game is
        // missing.
        if (!File.Exists(game)) { error = Strings.F("err.nogame", Config.Game); return false; }

        // Garante o idioma no Config.ini antes de abrir o jogo.
        try { ClientSettings.Load(Root).SaveLanguage(Strings.Current); }
        catch (Exception x) { Log.Write("idioma não gravado no Config.ini: " + x.Message); }

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(game)
            {
                WorkingDirectory = Root,
                UseShellExecute = true
            };
            // Dispose only releases the handle, and the game keeps running.
            System.Diagnostics.Process.Start(psi)?.Dispose();
            Log.Write("jogo aberto: " + game);
            return true;
        }
        catch (Exception x)
        {
            error = x.Message;
            Log.Write("falha ao abrir o jogo: " + x.Message);
            return false;
        }
    }

    // Apaga o "<exe>.old" que sobra de uma troca do próprio executável.
    private static void CleanupOldSelf()
    {
        try
        {
            var self = Environment.ProcessPath;
            // A failed delete is ignored, and the next start tries again.
            if (self != null && File.Exists(self + ".old"))
                File.Delete(self + ".old");
        }
        catch { }
    }

    // Progresso pra linha de comando: chama o callback direto, na thread
    // que reporta, um de cada vez.
    private sealed class SyncProgress : IProgress<UpdateProgress>
    {
        private readonly Action<UpdateProgress> _on;
        public SyncProgress(Action<UpdateProgress> on) => _on = on;
        public void Report(UpdateProgress value)
        {
            // The lock runs one callback at a time, because the callback keeps lastStage between
            // calls.
            lock (this) _on(value);
        }
    }

    // Reabre o próprio executável e encerra este processo.
    public static void Restart()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            WorkingDirectory = Root
        });
        // The new process is started before this one shuts down, and its own startup removes the
        // leftover "<exe>.old".
        Current.Shutdown();
    }
}
