namespace Selralio.Launcher.Core;

/// <summary>The launcher's texts in Portuguese, English and Spanish.</summary>
public static class Strings
{
    /// <summary>Language codes, as Config.ini stores them; each text lists its languages in this order.</summary>
    public static readonly string[] Languages = ["Pt", "Eng", "Spn"];

    /// <summary>The language in use; any code not in <see cref="Languages"/> reads as Portuguese.</summary>
    public static string Current { get; set; } = "Pt";

    private static readonly Dictionary<string, string[]> Texts = new()
    {
        ["play"] = ["JOGAR", "PLAY", "JUGAR"],
        ["repair"] = ["Reparar", "Repair", "Reparar"],
        ["site"] = ["Site", "Website", "Sitio web"],
        ["news"] = ["Notícias", "News", "Noticias"],
        ["news.more"] = ["Todas as notícias", "All news", "Todas las noticias"],
        ["server"] = ["Servidor", "Server", "Servidor"],
        ["settings"] = ["Configurações", "Settings", "Configuración"],
        ["minimize"] = ["Minimizar", "Minimize", "Minimizar"],
        ["close"] = ["Fechar", "Close", "Cerrar"],
        ["version"] = ["Versão {0}", "Version {0}", "Versión {0}"],
        ["version.none"] = ["Nenhuma versão instalada", "No version installed", "Ninguna versión instalada"],
        ["stage.manifest"] = ["Buscando atualizações…", "Looking for updates…", "Buscando actualizaciones…"],
        ["stage.check"] = ["Verificando arquivos {0}/{1}", "Checking files {0}/{1}", "Verificando archivos {0}/{1}"],
        ["stage.download"] = ["Baixando arquivo {0}/{1}", "Downloading file {0}/{1}", "Descargando archivo {0}/{1}"],
        ["stage.nomanifest"] = ["Servidor de atualização indisponível", "Update server unavailable", "Servidor de actualización no disponible"],
        ["stage.error"] = ["Erro: {0}", "Error: {0}", "Error: {0}"],
        ["stage.restart"] = ["Launcher atualizado, reiniciando…", "Launcher updated, restarting…", "Launcher actualizado, reiniciando…"],
        ["stage.repaired"] = ["Reparo concluído: {0} arquivo(s) corrigido(s)", "Repair done: {0} file(s) fixed", "Reparación terminada: {0} archivo(s) corregido(s)"],
        ["stage.updated"] = ["Atualizado: {0} arquivo(s) baixado(s)", "Updated: {0} file(s) downloaded", "Actualizado: {0} archivo(s) descargado(s)"],
        ["stage.done"] = ["Pronto para jogar", "Ready to play", "Listo para jugar"],
        ["speed"] = ["{0}/s", "{0}/s", "{0}/s"],
        ["server.unknown"] = ["Verificando…", "Checking…", "Verificando…"],
        ["server.online"] = ["Online", "Online", "En línea"],
        ["server.offline"] = ["Offline", "Offline", "Fuera de línea"],
        ["server.player1"] = ["1 jogador", "1 player", "1 jugador"],
        ["server.players"] = ["{0} jogadores", "{0} players", "{0} jugadores"],
        ["news.offline"] = ["Não foi possível carregar as notícias.", "Could not load the news.", "No se pudieron cargar las noticias."],
        ["news.empty"] = ["Nenhuma notícia por enquanto.", "No news yet.", "Ninguna noticia por ahora."],
        ["err.nogame"] = ["Jogo não encontrado: {0}", "Game not found: {0}", "Juego no encontrado: {0}"],
        ["err.gamerunning"] = ["Feche o jogo para atualizar.", "Close the game to update.", "Cierre el juego para actualizar."],
        ["err.hash"] = ["Arquivo corrompido no download: {0}", "File corrupted in download: {0}", "Archivo dañado en la descarga: {0}"],
        ["err.inuse"] = ["Arquivo em uso: {0}", "File in use: {0}", "Archivo en uso: {0}"],
        ["err.save"] = ["Não foi possível salvar: {0}", "Could not save: {0}", "No se pudo guardar: {0}"],
        ["settings.language"] = ["Idioma", "Language", "Idioma"],
        ["settings.resolution"] = ["Resolução", "Resolution", "Resolución"],
        ["settings.display"] = ["Modo de tela", "Display mode", "Modo de pantalla"],
        ["settings.sound"] = ["Som", "Sound", "Sonido"],
        ["settings.music"] = ["Música", "Music", "Música"],
        ["display.fullscreen"] = ["Tela cheia", "Fullscreen", "Pantalla completa"],
        ["display.windowed"] = ["Janela", "Windowed", "Ventana"],
        ["display.borderless"] = ["Janela sem borda", "Borderless window", "Ventana sin bordes"],
        ["ok"] = ["OK", "OK", "Aceptar"],
        ["cancel"] = ["Cancelar", "Cancel", "Cancelar"],
    };

    /// <summary>The key's text in the current language, else in Portuguese; an unknown key gives itself.</summary>
    public static string T(string key)
    {
        if (!Texts.TryGetValue(key, out var t)) return key;
        var i = Array.IndexOf(Languages, Current);
        return i > 0 && i < t.Length ? t[i] : t[0];
    }

    public static string F(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>A language code in any letter case ("eng", "PT") to its code, else null.</summary>
    public static string? Normalize(string? value) =>
        Languages.FirstOrDefault(l => l.Equals(value?.Trim(), StringComparison.OrdinalIgnoreCase));
}
