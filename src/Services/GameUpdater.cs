using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NostalgieLauncher.Services;

/// <summary>
/// Brings the game folder up to the update server's list: checks each listed file and downloads
/// the ones that differ. Errors and cancellation propagate to the caller.
/// </summary>
internal sealed class GameUpdater
{
    // UPDATE_SERVER_URL overrides this, e.g. to try the launcher against a local server.
    private const string DefaultServerUrl = "https://game-server.example/update/";
    private const string CacheFileName = "launcher-cache.json";

    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private sealed record ManifestEntry(string Path, long Size, string Hash);

    /// <summary>
    /// The work runs on the thread pool; reports reach the window through the Progress it made.
    /// </summary>
    public Task RunAsync(string installPath, IProgress<UpdateProgress> progress, CancellationToken ct) =>
        Task.Run(() => UpdateAsync(installPath, progress, ct), ct);

    private static async Task UpdateAsync(string installPath, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        if (!File.Exists(Path.Combine(installPath, "System", "L2.exe")))
        {
            progress.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Error,
                Status = "Nie znaleziono gry w tym folderze",
                Detail = installPath,
                OfferClientPack = true
            });
            return;
        }

        var serverUrl = Environment.GetEnvironmentVariable("UPDATE_SERVER_URL");
        var baseUri = new Uri((string.IsNullOrEmpty(serverUrl) ? DefaultServerUrl : serverUrl).TrimEnd('/') + "/");
        progress.Report(new UpdateProgress
        {
            Phase = UpdatePhase.Connecting,
            Status = "Łączenie z serwerem aktualizacji…",
            Detail = baseUri.ToString()
        });
        var json = await Http.GetStringAsync(new Uri(baseUri, "manifest.json"), ct);
        var manifest = JsonSerializer.Deserialize<List<ManifestEntry>>(json, JsonOptions) ?? [];

        var cachePath = Path.Combine(installPath, CacheFileName);
        var cache = LoadCache(cachePath);
        var outdated = new List<ManifestEntry>();
        for (var i = 0; i < manifest.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = manifest[i];
            progress.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Verifying,
                Status = "Sprawdzanie plików klienta…",
                Detail = entry.Path,
                Percent = 100.0 * i / manifest.Count
            });
            var info = new FileInfo(Path.Combine(installPath, entry.Path));
            if (!info.Exists || info.Length != entry.Size
                || !string.Equals(HashOf(info, entry.Path, cache), entry.Hash, StringComparison.OrdinalIgnoreCase))
                outdated.Add(entry);
        }

        long total = outdated.Sum(e => e.Size);
        long done = 0;
        var clock = Stopwatch.StartNew();
        var lastReport = TimeSpan.Zero;
        var buffer = new byte[81920];
        foreach (var entry in outdated)
        {
            var target = Path.Combine(installPath, entry.Path);
            var temp = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var response = await Http.GetAsync(new Uri(baseUri, entry.Path), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(temp);
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    // A few reports a second are enough for the window; each one is a UI update.
                    if (clock.Elapsed - lastReport < TimeSpan.FromMilliseconds(100))
                        continue;
                    lastReport = clock.Elapsed;
                    var speed = done / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                    progress.Report(new UpdateProgress
                    {
                        Phase = UpdatePhase.Downloading,
                        Status = "Pobieranie aktualizacji…",
                        Detail = entry.Path,
                        Percent = total > 0 ? Math.Min(100.0, 100.0 * done / total) : 0,
                        BytesDownloaded = done,
                        BytesTotal = total,
                        Eta = TimeSpan.FromSeconds(Math.Max(0, total - done) / speed)
                    });
                }
            }

            // The old file stays until the new one is known to be the listed one.
            if (!string.Equals(Convert.ToHexStringLower(sha.GetHashAndReset()), entry.Hash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temp);
                throw new InvalidDataException($"Plik {entry.Path} z serwera ma błędną sumę kontrolną");
            }
            // HTTP carries no file modes: the new file keeps the old one's, so System/L2.exe stays
            // executable outside Windows.
            if (!OperatingSystem.IsWindows() && File.Exists(target))
                File.SetUnixFileMode(temp, File.GetUnixFileMode(target));
            File.Move(temp, target, true);
            var info = new FileInfo(target);
            cache[entry.Path] = new FileCacheEntry(entry.Hash, info.Length, info.LastWriteTimeUtc.Ticks);
        }

        File.WriteAllText(cachePath, JsonSerializer.Serialize(cache, JsonOptions));
        progress.Report(new UpdateProgress
        {
            Phase = UpdatePhase.Ready,
            Status = "Aktualizacja zakończona",
            Detail = outdated.Count > 0 ? $"Zaktualizowano plików: {outdated.Count}" : "",
            Percent = 100,
            BytesDownloaded = done,
            BytesTotal = total,
            CanPlay = true
        });
    }

    /// <summary>
    /// A cached hash holds while the file's size and change time are those it was taken at, so an
    /// unchanged client is not read again on every start.
    /// </summary>
    private static string HashOf(FileInfo info, string path, Dictionary<string, FileCacheEntry> cache)
    {
        if (cache.TryGetValue(path, out var cached)
            && cached == new FileCacheEntry(cached.Hash, info.Length, info.LastWriteTimeUtc.Ticks))
            return cached.Hash;

        using var stream = info.OpenRead();
        var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
        cache[path] = new FileCacheEntry(hash, info.Length, info.LastWriteTimeUtc.Ticks);
        return hash;
    }

    private static Dictionary<string, FileCacheEntry> LoadCache(string cachePath)
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, FileCacheEntry>>(File.ReadAllText(cachePath), JsonOptions) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            // No cache yet, or an unreadable one: every file is hashed again.
            return [];
        }
    }
}
