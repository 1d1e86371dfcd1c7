using System.Security.Cryptography;
using System.Text.Json;
using GallaVan.Models;

namespace GallaVan.Services;

/// <summary>
/// Brings an install folder to a signed files.json: only missing or changed files are downloaded, each into
/// a temp file beside its target, SHA-256 checked, then moved into place. The <c>.installed</c> marker is
/// left to the caller.
/// </summary>
public sealed class PatchService
{
    /// <summary>Suffix of the temp file a download is written to before it is checked and moved.</summary>
    public const string TempSuffix = ".gvpart";

    private readonly HttpClient _http;
    private readonly VerifyService _verifyService = new();

    public PatchService() : this(new HttpClient())
    {
    }

    public PatchService(HttpClient http) => _http = http;

    public async Task<FileManifest> FetchManifestAsync(string filesJsonUrl, CancellationToken ct = default)
    {
        var bytes = await ManifestSignature.FetchVerifiedAsync(_http, filesJsonUrl, ct).ConfigureAwait(false);
        var manifest = JsonSerializer.Deserialize<FileManifest>(bytes);
        return manifest?.Files is null ? throw new InvalidDataException("files.json lacks files") : manifest;
    }

    public async Task PatchAsync(
        string baseUrl,
        FileManifest manifest,
        string installDir,
        IProgress<PatchProgress>? progress,
        PauseToken pause,
        CancellationToken ct)
    {
        progress?.Report(new PatchProgress(PatchPhase.Scanning, 0, 0, 0, 0, 0));
        var check = await _verifyService.VerifyAsync(installDir, manifest, null, pause, ct).ConfigureAwait(false);
        var needed = check.Issues.Select(i => i.Entry).ToList();

        await FetchFilesAsync(baseUrl, needed, installDir, progress, pause, ct).ConfigureAwait(false);

        // Without the old build's file list, files absent from the new manifest cannot be told apart from
        // the player's own files, so only leftover temp files of interrupted downloads are removed.
        progress?.Report(new PatchProgress(PatchPhase.Cleaning, 0, 0, needed.Count, needed.Count, 0));
        if (Directory.Exists(installDir))
        {
            foreach (var leftover in Directory.GetFiles(installDir, "*" + TempSuffix, SearchOption.AllDirectories))
                File.Delete(leftover);
        }

        progress?.Report(new PatchProgress(PatchPhase.Done, 0, 0, needed.Count, needed.Count, 0));
    }

    /// <summary>Downloads the <paramref name="damaged"/> entries again; returns how many were repaired.</summary>
    public async Task<int> RepairAsync(
        string baseUrl,
        FileManifest manifest,
        string installDir,
        IReadOnlyList<FileEntry> damaged,
        IProgress<PatchProgress>? progress,
        PauseToken pause,
        CancellationToken ct)
    {
        await FetchFilesAsync(baseUrl, damaged, installDir, progress, pause, ct).ConfigureAwait(false);
        progress?.Report(new PatchProgress(PatchPhase.Done, 0, 0, damaged.Count, damaged.Count, 0));
        return damaged.Count;
    }

    private async Task FetchFilesAsync(
        string baseUrl,
        IReadOnlyList<FileEntry> files,
        string installDir,
        IProgress<PatchProgress>? progress,
        PauseToken pause,
        CancellationToken ct)
    {
        // Every target is resolved before the first download, so one unsafe path refuses the whole set.
        var targets = files.Select(f => PathGuard.ResolveInsideInstallDir(installDir, f.Path)).ToList();
        long total = files.Sum(f => f.Size), done = 0;
        var rate = new TransferRateTracker();
        var buffer = new byte[81920];
        progress?.Report(new PatchProgress(PatchPhase.Downloading, 0, total, 0, files.Count, 0));

        for (var i = 0; i < files.Count; i++)
        {
            var entry = files[i];
            var temp = targets[i] + TempSuffix;
            Directory.CreateDirectory(Path.GetDirectoryName(targets[i])!);
            var url = $"{baseUrl.TrimEnd('/')}/{string.Join('/', entry.Path.Split('/').Select(Uri.EscapeDataString))}";
            try
            {
                using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (var target = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
                {
                    while (true)
                    {
                        await pause.WaitIfPausedAsync(ct).ConfigureAwait(false);
                        var read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
                        if (read == 0)
                            break;
                        await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        sha.AppendData(buffer, 0, read);
                        done += read;
                        rate.Report(done);
                        progress?.Report(new PatchProgress(PatchPhase.Downloading, done, total, i, files.Count, rate.BytesPerSecond));
                    }
                }

                if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"SHA-256 mismatch for {entry.Path}");
                File.Move(temp, targets[i], overwrite: true);
            }
            catch
            {
                File.Delete(temp);
                throw;
            }

            progress?.Report(new PatchProgress(PatchPhase.Downloading, done, total, i + 1, files.Count, rate.BytesPerSecond));
        }
    }
}
