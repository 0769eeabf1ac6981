namespace Selralio.Launcher.Core;

/// <summary>Progress of a run, as Updater reports it: stage "manifest", "check", "download" or "done".</summary>
public sealed class UpdateProgress
{
    public string Stage { get; set; } = "";
    public string? File { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }
    public double BytesPerSecond { get; set; }
}

public sealed class UpdateResult
{
    /// <summary>False when the manifest could not be read; nothing else was done then.</summary>
    public bool ManifestAvailable { get; set; }
    public string? Version { get; set; }
    public string? Error { get; set; }
    public int Downloaded { get; set; }
    public int Removed { get; set; }
    /// <summary>The launcher itself was replaced and must be started again.</summary>
    public bool RestartRequired { get; set; }
}

// O manifesto publicado: {"version", "baseUrl", "files": [{"path", "size", "sha256"}], "remove": [...]}.
public sealed class Manifest
{
    public string Version { get; set; } = "";
    /// <summary>Where the files are, relative to the manifest; "files/" when empty.</summary>
    public string? BaseUrl { get; set; }
    public List<ManifestFile> Files { get; set; } = new();
    public List<string>? Remove { get; set; }
}

public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
