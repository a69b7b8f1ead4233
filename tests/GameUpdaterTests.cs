/*
 * Runs GameUpdater end to end against a local HttpListener, using a temporary game folder for each
 * test. The listener serves manifest.json and file bodies from an in-memory map. Publish adds a
 * manifest entry and its body, RunAsync runs the updater into the folder, and Recorder collects
 * every progress report. The constructor starts the server, points UPDATE_SERVER_URL at it and
 * seeds an outdated System/L2.exe. Dispose closes the listener and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NostalgieLauncher.Services;
using Xunit;

namespace NostalgieLauncher.Tests;

// Tests in one class run one after another, so each may point UPDATE_SERVER_URL at its own server.
public sealed class GameUpdaterTests : IDisposable
{
    private readonly string _game = Directory.CreateTempSubdirectory("launcher-test").FullName;
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly List<object> _manifest = new();
    private readonly List<UpdateProgress> _reports = new();
    /// <summary>
    /// Counts the requests the server answered; the listener loop updates it with Interlocked.
    /// </summary>
    private int _requests;

    public GameUpdaterTests()
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(url);
        _listener.Start();
        // Runs the accept loop in the background; the loop ends when Dispose closes the listener.
        _ = ServeAsync();
        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", url);
        // Seeds an outdated client so the folder counts as an installed game rather than one that
        // needs the client pack.
        Write("System/L2.exe", "old client");
    }

    [Fact]
    public async Task Outdated_and_missing_files_are_downloaded_then_ready()
    {
        Publish("System/L2.exe", "new client");
        Publish("Maps/world.dat", "world");

        await RunAsync();

        Assert.Equal("new client", Read("System/L2.exe"));
        Assert.Equal("world", Read("Maps/world.dat"));
        var last = _reports[^1];
        Assert.True(last.Phase == UpdatePhase.Ready && last.CanPlay && last.Percent == 100);
        // Ten bytes of "new client" plus five of "world" give 15.
        Assert.Equal(15, last.BytesTotal);
    }

    [Fact]
    public async Task Second_run_downloads_nothing_until_a_file_changes()
    {
        Publish("System/L2.exe", "new client");
        await RunAsync();
        // Resets the counters so that only the second run's traffic is measured.
        _requests = 0;
        _reports.Clear();

        await RunAsync();

        Assert.Equal(1, _requests); // the list alone
        Assert.True(_reports[^1].CanPlay);
        Assert.Equal(0, _reports[^1].BytesTotal);

        // Same size, new change time: the cached hash no longer holds.
        Write("System/L2.exe", "bad client");
        await RunAsync();
        Assert.Equal("new client", Read("System/L2.exe"));
    }

    [Fact]
    public async Task Folder_without_game_gets_client_pack_offer()
    {
        File.Delete(Path.Combine(_game, "System", "L2.exe"));

        await RunAsync();

        Assert.True(_reports.Single().OfferClientPack);
        // Zero requests means the offer is made before the server is contacted.
        Assert.Equal(0, _requests);
    }

    [Fact]
    public async Task Unreachable_server_throws()
    {
        // Points at a port that was free when probed and has no listener, so the request fails.
        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", $"http://127.0.0.1:{FreePort()}/");

        await Assert.ThrowsAsync<HttpRequestException>(RunAsync);
    }

    [Fact]
    public async Task File_with_wrong_hash_is_refused_and_old_one_kept()
    {
        // The manifest lists the hash of "new client" while the server sends "tampered!!". Both
        // are ten bytes, so only the hash check can tell them apart.
        Publish("System/L2.exe", "new client", served: "tampered!!");

        await Assert.ThrowsAsync<InvalidDataException>(RunAsync);

        Assert.Equal("old client", Read("System/L2.exe"));
    }

    private Task RunAsync() =>
        new GameUpdater().RunAsync(_game, new Recorder(_reports), CancellationToken.None);

    private void Publish(string path, string listed, string? served = null)
    {
        var bytes = Encoding.UTF8.GetBytes(listed);
        _manifest.Add(new { path, size = bytes.Length, hash = Convert.ToHexStringLower(SHA256.HashData(bytes)) });
        // The manifest is serialized again on every call so that it lists every entry published so
        // far.
        _served["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(_manifest);
        // served lets the body differ from what the manifest describes.
        _served[path] = served is null ? bytes : Encoding.UTF8.GetBytes(served);
    }

    private void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_game, path))!);
        File.WriteAllText(Path.Combine(_game, path), text);
    }

    private string Read(string path) => File.ReadAllText(Path.Combine(_game, path));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            Interlocked.Increment(ref _requests);
            // Trims the leading slash so "/System/L2.exe" matches the key "System/L2.exe"; paths
            // with no entry get 404.
            if (_served.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read back and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_game, true);
    }

    private sealed class Recorder(List<UpdateProgress> reports) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value)
        {
            // The lock keeps the list consistent if reports arrive from more than one thread.
            lock (reports) reports.Add(value);
        }
    }
}
