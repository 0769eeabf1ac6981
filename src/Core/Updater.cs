/*
 * Reads a manifest, either a local file or an http, https or file URI, and makes the files under
 * the root folder match it. Each listed file is first checked locally, by size and then either a
 * cached size, write time and hash or a fresh SHA-256. Mismatches are downloaded in parallel into
 * part files that must match size and hash before they are moved into place. After that, paths on
 * the manifest's remove list are deleted, the launcher's own executable is swapped through .new
 * and .old renames, and the version is written to the JSON cache. The cache dictionary and
 * progress counters are shared by all these steps and by the parallel download tasks, so they are
 * updated under a lock or with Interlocked.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selralio.Launcher.Core;

/// <summary>
/// Checks the published manifest and brings the local folder in line with it. Everything downloaded
/// is hashed and written under a temporary name, so the game never sees a half-written file. Each file
/// is moved into place only once its size and hash match the manifest.
/// The game itself is only replaced when it is not running, because Windows will not overwrite a
/// file another process has open.
/// </summary>
public sealed class Updater
{
    /// <summary>Remembers hashes between runs, so unchanged files are not hashed again.</summary>
    public const string CacheFile = "Selralio.cache.json";

    /// <summary>
    /// One client is shared by every Updater and every request for the life of the process.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Used for both the manifest and the cache file: property names are read case-insensitively
    /// and written camelCase, and null properties are left out when writing.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Every manifest path is resolved inside this folder, and the cache file lives here too.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Supplies the manifest location, the game's relative path and the download parallelism.
    /// </summary>
    private readonly LauncherConfig _config;

    public Updater(string root, LauncherConfig config)
    {
        _root = root;
        _config = config;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SelralioLauncher/1.0");
        return client;
    }

    /// <summary>
    /// The version recorded by the last update that completed, or null when none has been recorded.
    /// </summary>
    public string? InstalledVersion => LoadCache().Version is { Length: > 0 } v ? v : null;

    /// <summary>Returns once local files match the manifest. ManifestAvailable is false when the manifest could not be read.</summary>
    public async Task<UpdateResult> RunAsync(bool fullVerify, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // ManifestAvailable starts false, so the early return below reports a missing manifest
        // just by leaving it unset.
        var result = new UpdateResult();
        // Every report goes through the throttle; only forced reports bypass the 80 ms interval.
        var report = new Throttled(progress);
        report.Send(new UpdateProgress { Stage = "manifest" }, force: true);

        Uri manifestUri;
        Manifest manifest;
        try
        {
            // A location that is not an absolute http, https or file URI is treated as a file
            // path, resolved against the current directory.
            manifestUri = ToUri(_config.ManifestLocation);
            var text = await ReadTextAsync(manifestUri, ct);
            manifest = JsonSerializer.Deserialize<Manifest>(text, Json)
                       ?? throw new InvalidDataException("manifesto vazio");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logs the location tried together with the reason it could not be read.
            Log.Write($"manifesto indisponível ({_config.ManifestLocation}): {ex.Message}");
            // No Error is set here; callers tell this case apart through ManifestAvailable.
            // Cancellation is not caught and propagates.
            return result;
        }
        result.ManifestAvailable = true;
        result.Version = manifest.Version;
        Log.Write($"manifesto {manifest.Version}: {manifest.Files.Count} arquivos ({(fullVerify ? "reparo" : "normal")})");

        // Relative paths in the manifest are relative to its own folder.
        var filesBase = new Uri(manifestUri, (string.IsNullOrWhiteSpace(manifest.BaseUrl) ? "files/" : manifest.BaseUrl.TrimEnd('/') + "/"));

        // The launcher being served there is the running executable itself. It cannot be overwritten
        // while this process is running, so it is downloaded under another name and, once everything
        // else is done, swapped in; it takes effect on the next start.
        var selfName = Path.GetFileName(Environment.ProcessPath ?? "Selralio.exe");
        // Loaded once and changed in place by the check, download and removal steps. It is saved
        // on every return after this point, so hashes already confirmed are kept even when the
        // update stops early.
        var cache = LoadCache();
        var needed = new List<ManifestFile>();
        // checkDone advances by each file's manifest size whether it was hashed, skipped or
        // missing, so the bar reaches checkTotal even when most files come from the cache.
        long checkTotal = manifest.Files.Sum(f => f.Size), checkDone = 0;
        int index = 0;

        // Files whose size, write time and expected hash match the cache are not hashed again,
        // unless a full verify was asked for.
        foreach (var f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            index++;
            // An invalid manifest path throws InvalidDataException here, outside any try, so it
            // ends RunAsync.
            var local = LocalPath(f.Path);
            // The same object is reused for every hash callback of this file; Throttled copies it
            // before reporting.
            var p = new UpdateProgress { Stage = "check", File = f.Path, FilesDone = index, FilesTotal = manifest.Files.Count, BytesDone = checkDone, BytesTotal = checkTotal };
            report.Send(p);

            var info = new FileInfo(local);
            var ok = false;
            // A missing file or one of the wrong size is queued without being hashed.
            if (info.Exists && info.Length == f.Size)
            {
                // Lower case with forward slashes, so "Data\\A.bin" and "data/a.bin" share one
                // cache entry.
                var key = Key(f.Path);
                // The cached hash must also equal the manifest's, so a new published hash forces a
                // rehash even when size and write time still match.
                if (!fullVerify && cache.Files.TryGetValue(key, out var c) && c.Size == info.Length
                    && c.Mtime == info.LastWriteTimeUtc.Ticks
                    && string.Equals(c.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    ok = true;
                }
                else
                {
                    var before = checkDone;
                    // HashFileAsync reports a running total for this file only, so the bytes of
                    // earlier files are added back through before.
                    var got = await HashFileAsync(local, n => { p.BytesDone = before + n; report.Send(p); }, ct);
                    ok = string.Equals(got, f.Sha256, StringComparison.OrdinalIgnoreCase);
                    // Only a hash that matches is recorded; a mismatch is queued for download,
                    // which writes its own entry afterwards.
                    if (ok) cache.Files[key] = new CacheEntry(info.Length, info.LastWriteTimeUtc.Ticks, got);
                }
            }
            checkDone += f.Size;
            if (!ok) needed.Add(f);
        }
        // Forced, so the check stage always ends showing full totals whatever the throttle
        // dropped.
        report.Send(new UpdateProgress { Stage = "check", FilesDone = manifest.Files.Count, FilesTotal = manifest.Files.Count, BytesDone = checkTotal, BytesTotal = checkTotal }, force: true);

        // Only a download that will replace files already in use matters. Downloading the launcher's own
        // update should not be refused just because the game is open, and it does not have to be: it
        // is written as a .new file and swapped in afterwards.
        if (needed.Any(f => !IsSelf(f.Path, selfName)) && GameIsRunning())
        {
            // ManifestAvailable and Version are already set, so the caller sees a manifest that
            // was read but an update that was refused.
            result.Error = Strings.T("err.gamerunning");
            SaveCache(cache);
            return result;
        }

        if (needed.Count > 0)
        {
            // done is shared by all download tasks and can shrink when a failed attempt is backed
            // out.
            long total = needed.Sum(f => f.Size), done = 0;
            int filesDone = 0;
            var sw = Stopwatch.StartNew();
            // Concurrency is held between 1 and 8: a setting of 0 gives 1 and a setting of 20
            // gives 8.
            var gate = new SemaphoreSlim(Math.Clamp(_config.Parallel, 1, 8));
            // Failures are collected instead of thrown, so one bad file does not cancel the
            // downloads still running.
            var errors = new List<string>();

            // All tasks start at once and the semaphore decides how many proceed. WaitAsync comes
            // before the try, so a wait ended by cancellation never releases a slot it did not
            // take.
            await Task.WhenAll(needed.Select(async f =>
            {
                await gate.WaitAsync(ct);
                try
                {
                    try
                    {
                        // The launcher's own file goes to a .new name beside it and is swapped in
                        // after all other work.
                        var self = IsSelf(f.Path, selfName);
                        var target = LocalPath(f.Path) + (self ? ".new" : "");
                        // Written to a part file first and moved into place only once its size and hash match.
                        await DownloadFileAsync(FileUri(filesBase, f), target, f, n =>
                        {
                            // n is negative when DownloadFileAsync backs out a failed attempt, so
                            // d can go down as well as up.
                            var d = Interlocked.Add(ref done, n);
                            // The elapsed time is floored at 0.25 s so early readings stay sane:
                            // 2,000,000 bytes after 0.1 s shows 8,000,000 B/s, not 20,000,000.
                            report.Send(new UpdateProgress { Stage = "download", File = f.Path, BytesDone = d, BytesTotal = total, FilesDone = Volatile.Read(ref filesDone), FilesTotal = needed.Count, BytesPerSecond = d / Math.Max(0.25, sw.Elapsed.TotalSeconds) });
                        }, ct);
                        // Several tasks may set this, but only ever to true.
                        if (self) result.RestartRequired = true;
                        else
                        {
                            var info = new FileInfo(target);
                            // The dictionary is not thread-safe, so writes from parallel tasks are
                            // serialized on the cache object. The hash is stored in lower case,
                            // the same form HashFileAsync returns.
                            lock (cache) cache.Files[Key(f.Path)] = new CacheEntry(info.Length, info.LastWriteTimeUtc.Ticks, f.Sha256.ToLowerInvariant());
                        }
                        // Counts successful files only; a failed file never increments it.
                        Interlocked.Increment(ref filesDone);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Log.Write($"falha em {f.Path}: {ex.Message}");
                        // An InvalidDataException comes from a size or hash mismatch or an invalid
                        // path and gets the hash message; errors where Windows refused access get
                        // the in-use message; anything else is shown as path plus exception text.
                        var m = ex is InvalidDataException ? Strings.F("err.hash", f.Path) : IsInUse(ex) ? Strings.F("err.inuse", f.Path) : f.Path + ": " + ex.Message;
                        lock (errors) errors.Add(m);
                    }
                }
                finally { gate.Release(); }
            }));

            // Set even when some files failed, so the caller learns how many did land.
            result.Downloaded = filesDone;
            if (errors.Count > 0)
            {
                // A running game is the likeliest cause, so that message goes first.
                if (GameIsRunning()) errors.Insert(0, Strings.T("err.gamerunning"));
                // With three failures the message is the first one followed by " (+2)".
                result.Error = errors[0] + (errors.Count > 1 ? $" (+{errors.Count - 1})" : "");
                // Returning here skips removals, the self swap and the version write, so the next
                // run checks again. Files that did land are already in the cache.
                SaveCache(cache);
                return result;
            }
        }

        // Files removed from the published version. Only paths listed in the manifest are removed,
        // never via a "delete everything else" rule.
        foreach (var rel in manifest.Remove ?? new())
        {
            // Each removal has its own try, so an invalid path or locked file is logged and the
            // remaining removals still run.
            try
            {
                var local = LocalPath(rel);
                if (File.Exists(local))
                {
                    File.Delete(local);
                    result.Removed++;
                    // The cache entry goes only when a file was actually deleted.
                    cache.Files.Remove(Key(rel));
                }
            }
            catch (Exception ex) { Log.Write($"não removi {rel}: {ex.Message}"); }
        }

        if (result.RestartRequired)
        {
            // The running executable can be renamed but not overwritten: it is moved aside to .old
            // and the downloaded copy takes its name.
            var me = Environment.ProcessPath!;
            // This order is required: the running executable has to be renamed away before the
            // downloaded copy can take its name. overwrite replaces a .old left by an earlier
            // swap.
            await MoveWithRetryAsync(me, me + ".old", ct);
            // The .new file was written under the root folder at the launcher's name, and it moves
            // to the process's own path.
            await MoveWithRetryAsync(LocalPath(selfName) + ".new", me, ct);
        }

        // Written only once everything is in place; doing it earlier would let a crash half way
        // through the update mark the folder up to date.
        cache.Version = manifest.Version;
        SaveCache(cache);
        // Reported as 1 of 1, so any percentage derived from it reads full.
        report.Send(new UpdateProgress { Stage = "done", BytesDone = 1, BytesTotal = 1 }, force: true);
        Log.Write($"atualização ok: {result.Downloaded} baixados, {result.Removed} removidos");
        return result;
    }

    /// <summary>Whether the game's own executable is currently running.</summary>
    public bool GameIsRunning()
    {
        // When the game's executable is not on disk, no process can be running it from there.
        var target = Path.GetFullPath(Path.Combine(_root, _config.Game));
        if (!File.Exists(target)) return false;

        var sawUnreadable = false;
        // Matched by name first and then by full path, so a program of the same name in another
        // folder is not counted.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_config.Game)))
        {
            try
            {
                // Null when the process could not be opened or queried, and then its path is
                // unknown.
                var path = ProcessPath(p);
                if (path == null)
                {
                    sawUnreadable = true;
                    continue;
                }
                if (string.Equals(path, target, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write($"jogo aberto: pid {p.Id} ({path})");
                    return true;
                }
            }
            finally { p.Dispose(); }
        }

        // A process with the game's name whose path could not be read may still be the game;
        // then whether the executable is locked decides.
        if (sawUnreadable && ExeInUse(target))
        {
            // Reached only when some same-named process could not be inspected and the executable
            // still refused a write open.
            Log.Write($"jogo aberto: {target} está em uso");
            return true;
        }
        return false;
    }

    private static string? ProcessPath(Process p)
    {
        // Limited query access is all QueryFullProcessImageName needs.
        var handle = Native.OpenProcess(Native.QUERY_LIMITED_INFORMATION, false, p.Id);
        if (handle == IntPtr.Zero) return null;
        try
        {
            // size goes in as the buffer capacity of 1024 characters and comes back as the length
            // written. A longer path makes the call fail and gives null.
            var sb = new System.Text.StringBuilder(1024);
            var size = sb.Capacity;
            return Native.QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { Native.CloseHandle(handle); }
    }

    /// <summary>Opens the file for writing for a moment to find out whether the game still has it.</summary>
    private static bool ExeInUse(string path)
    {
        // Up to five tries with a 400 ms sleep after each IOException, including the last, so a
        // held file costs about 2 s.
        for (int i = 0; i < 5; i++)
        {
            try
            {
                // Opened for writing while letting others read, write and delete, so only a
                // process holding the file without write sharing makes this fail. A missing file
                // or denied access counts as not in use.
                using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);
                return false;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { Thread.Sleep(400); }
        }
        // Still locked after five tries: taken as in use.
        return true;
    }

    /// <summary>Windows refusing to replace a file, as opposed to a download that simply failed.</summary>
    private static bool IsInUse(Exception ex) => ex is UnauthorizedAccessException
        || (ex is IOException io && (io.HResult & 0xFFFF) is Native.ERROR_ACCESS_DENIED or Native.ERROR_SHARING_VIOLATION or Native.ERROR_LOCK_VIOLATION);

    /// <summary>
    /// Up to 20 attempts 500 ms apart, about 9.5 s in all. Any error that is not an in-use error,
    /// or the twentieth in-use failure, propagates. The delay honours cancellation.
    /// </summary>
    private static async Task MoveWithRetryAsync(string from, string to, CancellationToken ct)
    {
        // A file that was just closed may still be held for a moment. Only the first failed attempt
        // is logged, so the retries do not bury the rest of the log.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(from, to, overwrite: true);
                return;
            }
            catch (Exception ex) when (IsInUse(ex) && attempt < 20)
            {
                if (attempt == 1) Log.Write($"{Path.GetFileName(to)} em uso, esperando: {ex.Message}");
                await Task.Delay(500, ct);
            }
        }
    }

    /// <summary>Local path for a manifest entry, normalized and confined to the root folder.</summary>
    private string LocalPath(string manifestPath)
    {
        // Both separators are accepted in the manifest and checked in one form.
        var rel = manifestPath.Replace('\\', '/');
        // Rejects empty, rooted and drive-qualified paths, and any "." or ".." segment. Empty
        // segments are rejected too, so "a//b" and "a/" fail.
        if (rel.Length == 0 || rel.StartsWith('/') || rel.Contains(':') || rel.Split('/').Any(s => s is ".." or "." or ""))
            throw new InvalidDataException("caminho inválido no manifesto: " + manifestPath);

        // Checked again after full-path resolution, in case the resolved path still lands outside
        // the root.
        var local = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "C:\\game2\\x" from passing as inside
        // "C:\\game".
        var rootFull = Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!local.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("caminho fora da pasta do cliente: " + manifestPath);
        return local;
    }

    /// <summary>
    /// Only an entry at the root whose name equals the launcher's counts; "bin/Selralio.exe" would
    /// not.
    /// </summary>
    private static bool IsSelf(string path, string selfName) => string.Equals(path, selfName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The same normalization must be used for every cache lookup, insert and removal.
    /// </summary>
    private static string Key(string path) => path.Replace('\\', '/').ToLowerInvariant();

    private static Uri FileUri(Uri filesBase, ManifestFile f)
    {
        // For http and https the start of the hash goes into the query, so each version of a file has
        // its own URL and a cache in between cannot serve an older copy.
        var u = new Uri(filesBase, EscapePath(f.Path));
        // File URIs and entries without a hash are used unchanged.
        if (u.Scheme is not "http" and not "https" || string.IsNullOrEmpty(f.Sha256)) return u;
        // At most the first 16 hash characters are used, so any file version becomes "...?v=" plus
        // those characters.
        return new UriBuilder(u) { Query = "v=" + f.Sha256[..Math.Min(16, f.Sha256.Length)] }.Uri;
    }

    /// <summary>
    /// Each segment is escaped on its own, so slashes survive and a space becomes %20.
    /// </summary>
    private static string EscapePath(string path) =>
        string.Join('/', path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));

    private static Uri ToUri(string location)
    {
        // Other schemes, and strings that are not absolute URIs, fall through to the file-path
        // branch.
        if (Uri.TryCreate(location, UriKind.Absolute, out var u)
            && (u.Scheme is "http" or "https" or "file"))
            return u;
        return new Uri(Path.GetFullPath(location));
    }

    private static async Task<string> ReadTextAsync(Uri uri, CancellationToken ct)
    {
        // File URIs are read straight from disk, so a manifest can be served from a local folder.
        if (uri.IsFile) return await File.ReadAllTextAsync(uri.LocalPath, ct);

        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // Asks caches in between for a fresh copy, so a new version is noticed.
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // A non-success status throws, and RunAsync treats that as an unavailable manifest.
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    private static async Task<Stream> OpenAsync(Uri uri, CancellationToken ct)
    {
        if (uri.IsFile)
            return new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        // Returns once the headers arrive, so the body is streamed rather than buffered whole.
        var resp = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        try
        {
            // On failure the response is disposed before rethrowing; on success the caller
            // disposes the returned stream.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStreamAsync(ct);
        }
        catch { resp.Dispose(); throw; }
    }

    /// <summary>Downloads into a part file, hashes while writing, and only then renames into place.</summary>
    private static async Task DownloadFileAsync(Uri source, string target, ManifestFile f, Action<long> onBytes, CancellationToken ct)
    {
        // Creates any nested folders the manifest path needs.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The part file sits beside its target, so the final move stays within one folder.
        var part = target + ".part";
        // Three attempts in all; the third failure, or cancellation at any point, propagates to
        // the caller.
        int attempt = 1;
        while (true)
        {
            // Reset each attempt so the backout below removes only this attempt's bytes.
            long counted = 0;
            try
            {
                // A fresh hash for every attempt.
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var src = await OpenAsync(source, ct))
                await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true))
                {
                    // 64 KB chunks, each hashed and written before the next read.
                    var buffer = new byte[1 << 16];
                    int n;
                    while ((n = await src.ReadAsync(buffer, ct)) > 0)
                    {
                        sha.AppendData(buffer, 0, n);
                        await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                        counted += n;
                        onBytes(n);
                    }
                }
                // Upper-case hex, compared ignoring case against the manifest.
                var got = Convert.ToHexString(sha.GetHashAndReset());
                // The byte count is checked as well as the hash, so a short stream fails even
                // before the hash is compared.
                if (counted != f.Size || !string.Equals(got, f.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"hash/tamanho diferente ({counted} bytes, {got})");

                // Replaces the old file in one rename, so the target is never partly written.
                await MoveWithRetryAsync(part, target, ct);
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException && attempt < 3)
            {
                // Keeps the shared byte total honest before the retry counts the file again.
                onBytes(-counted);               // do not keep counting the failed attempt
                Log.Write($"tentativa {attempt} de {f.Path} falhou: {ex.Message}");
                // Waits 800 ms after the first failure and 1600 ms after the second.
                await Task.Delay(800 * attempt, ct);
            }
            finally
            {
                // Runs on every path: after a successful move the part file is gone, and after a
                // failure any leftover is removed. Delete errors are ignored.
                try { if (File.Exists(part)) File.Delete(part); } catch { }
            }
            attempt++;
        }
    }

    /// <summary>SHA-256 of a local file, in chunks, so large files are not loaded whole.</summary>
    private static async Task<string> HashFileAsync(string path, Action<long> onBytes, CancellationToken ct)
    {
        // 1 MB chunks; the sharing flags let the file be hashed while other processes have it
        // open.
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20, true);
        var buffer = new byte[1 << 20];
        long total = 0;
        int n;
        while ((n = await fs.ReadAsync(buffer, ct)) > 0)
        {
            sha.AppendData(buffer, 0, n);
            total += n;
            // Passes a running total for this file, unlike DownloadFileAsync, which passes deltas.
            onBytes(total);
        }
        // Lower-case hex, the same form stored in the cache.
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// A missing, unreadable or malformed cache gives an empty one, which only costs a rehash.
    /// </summary>
    private Cache LoadCache()
    {
        try
        {
            var p = Path.Combine(_root, CacheFile);
            if (File.Exists(p)) return JsonSerializer.Deserialize<Cache>(File.ReadAllText(p), Json) ?? new Cache();
        }
        catch (Exception ex) { Log.Write($"cache ignorado: {ex.Message}"); }
        return new Cache();
    }

    private void SaveCache(Cache cache)
    {
        try
        {
            var p = Path.Combine(_root, CacheFile);
            // Written to a temp file and then moved over the old one, so a failed write never
            // leaves a truncated cache.
            File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(cache, Json));
            File.Move(p + ".tmp", p, overwrite: true);
        }
        catch (Exception ex) { Log.Write($"cache não gravado: {ex.Message}"); }
    }

    /// <summary>
    /// Mtime is the file's UTC last-write time in ticks.
    /// </summary>
    public sealed record CacheEntry(long Size, long Mtime, string Sha256);

    /// <summary>
    /// Version stays empty until an update completes, which InstalledVersion reports as null.
    /// </summary>
    private sealed class Cache
    {
        public string Version { get; set; } = "";
        public Dictionary<string, CacheEntry> Files { get; set; } = new();
    }

    /// <summary>
    /// Rate-limits progress reports so the UI is not flooded while hashing many small files, but still
    /// emits the first one and any that the caller explicitly forces (stage changes, errors).
    /// </summary>
    private sealed class Throttled
    {
        private readonly IProgress<UpdateProgress> _inner;
        /// <summary>
        /// Tick count of the last report that went out, shared by every reporting thread.
        /// </summary>
        private long _last;
        public Throttled(IProgress<UpdateProgress> inner) => _inner = inner;

        public void Send(UpdateProgress p, bool force = false)
        {
            // The last time is read once and claimed with a compare-exchange, so when several threads
            // report at once only one of them gets through per interval.
            var now = Environment.TickCount64;
            var prev = Interlocked.Read(ref _last);
            // Reports less than 80 ms after the last one are dropped.
            if (!force && now - prev < 80) return;
            // When another thread claimed this interval first, this report is dropped.
            if (!force && Interlocked.CompareExchange(ref _last, now, prev) != prev) return;
            // A forced report always goes out and restarts the interval.
            if (force) Interlocked.Exchange(ref _last, now);
            // Copied, because callers reuse and change the same object while the report may be
            // handled on another thread.
            _inner.Report(new UpdateProgress
            {
                Stage = p.Stage,
                File = p.File,
                BytesDone = p.BytesDone,
                BytesTotal = p.BytesTotal,
                FilesDone = p.FilesDone,
                FilesTotal = p.FilesTotal,
                BytesPerSecond = p.BytesPerSecond
            });
        }
    }

    /// <summary>
    /// kernel32 calls used to read the full image path of another process.
    /// </summary>
    private static class Native
    {
        /// <summary>
        /// Process access right for limited queries such as the image name.
        /// </summary>
        public const int QUERY_LIMITED_INFORMATION = 0x1000;
        // System error codes, as reported through HResult.
        public const int ERROR_ACCESS_DENIED = 0x5;
        /// <summary>
        /// ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION are compared against the low 16 bits of
        /// HResult in IsInUse.
        /// </summary>
        public const int ERROR_SHARING_VIOLATION = 0x20;
        public const int ERROR_LOCK_VIOLATION = 0x21;

        /// <summary>
        /// Returns a zero handle on failure, which ProcessPath treats as unreadable.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(int access, bool inherit, int pid);

        /// <summary>
        /// Flags 0 asks for a Win32-style path, which is compared with the game's full path.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool QueryFullProcessImageName(IntPtr h, int flags, System.Text.StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr h);
    }
}
