using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GallaVan.Models;

namespace GallaVan.Tests;

/// <summary>
/// Serves signed release files, and the auth answers of one signed-in account, from memory on a
/// free loopback port, and logs the request paths.
/// </summary>
sealed class ReleaseServer : IDisposable
{
    // The stand-in server's signing key (stubs/GamePlatform/Releases.cs); the launcher holds only the public half.
    const string PrivateKeyPem = """
        -----BEGIN PRIVATE KEY-----
        MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgrynI1XBJL7iVngDG
        8GRDUMqnVSQ+uRgt64STEzRVheihRANCAARJveGGTzNz/4fGxV762IIzXY8LyShy
        N5/tfGBEKQK33MaNBQOSggb6VED3ty0AAj5Ghy+whKRCB7mIcAprqtPl
        -----END PRIVATE KEY-----
        """;
    public const string Channel = "pre-alpha";

    readonly HttpListener _listener = new();
    public readonly ConcurrentDictionary<string, byte[]> Files = new();
    public readonly ConcurrentQueue<string> Requests = new();
    public string Root { get; }
    /// <summary>Above 0, bodies go out in 32 KB pieces this many ms apart.</summary>
    public int PieceDelayMs;

    public ReleaseServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Root = $"http://{IPAddress.Loopback}:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Root + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening) _ = ServeAsync(await _listener.GetContextAsync());
        });
        Files["api/v1/auth/login"] = Utf8($$"""{"access_token":"a1","refresh_token":"r1","access_expires_at":"{{DateTimeOffset.UtcNow.AddHours(1):O}}"}""");
        Files["api/v1/me"] = Utf8("""{"id":"acc-1","email":"ann@x.io","username":"ann","email_verified":true}""");
        Files["api/v1/auth/launch-ticket"] = Utf8("""{"ticket":"tk-9","account_id":"acc-1","expires_at":"2030-01-01T00:00:00Z"}""");
    }

    async Task ServeAsync(HttpListenerContext ctx)
    {
        await Task.Yield();
        var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/'));
        Requests.Enqueue(path);
        try
        {
            if (Files.TryGetValue(path, out var body))
            {
                ctx.Response.ContentLength64 = body.Length;
                var piece = PieceDelayMs > 0 ? 32768 : Math.Max(body.Length, 1);
                for (var at = 0; at < body.Length; at += piece)
                {
                    await ctx.Response.OutputStream.WriteAsync(body.AsMemory(at, Math.Min(piece, body.Length - at)));
                    await Task.Delay(PieceDelayMs);
                }
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
        catch (Exception) { } // client gone (cancel)
    }

    public void Signed(string path, byte[] body)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(PrivateKeyPem);
        Files[path] = body;
        Files[path + ".sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(body, HashAlgorithmName.SHA256)));
    }

    /// <summary>Publishes a build: its files, its signed files.json and the signed latest.json.</summary>
    public FileManifest Publish(string version, params (string Path, string Text)[] files)
    {
        var entries = files.Select(f => new FileEntry(f.Path, Convert.ToHexString(SHA256.HashData(Utf8(f.Text))), Utf8(f.Text).Length)).ToList();
        foreach (var f in files) Files[$"game/{Channel}/{f.Path}"] = Utf8(f.Text);
        var manifest = new FileManifest(version, "", entries.Count, entries.Sum(e => e.Size), entries);
        Signed($"game/{Channel}/files.json", JsonSerializer.SerializeToUtf8Bytes(manifest));
        Signed("game/latest.json", Utf8($$$"""{"version":"{{{version}}}","channel":"{{{Channel}}}","patchNotes":"# Notes","client":{"size":{{{manifest.TotalSize}}}}}"""));
        return manifest;
    }

    public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    public void Dispose() => _listener.Close();
}
