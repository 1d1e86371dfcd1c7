using GallaVan.Models;

namespace GallaVan.Services;

public readonly record struct VerifyProgress(long BytesChecked, long BytesTotal);

/// <summary>A file of the files.json that is missing or differs in size or hash.</summary>
public sealed record VerifyIssue(FileEntry Entry);

public sealed record VerifyResult(int FilesChecked, IReadOnlyList<VerifyIssue> Issues)
{
    public bool IsHealthy => Issues.Count == 0;
}

/// <summary>Compares the install folder with a files.json: a missing file, another size or another hash is an issue.</summary>
public sealed class VerifyService
{
    private readonly InstallService _installService = new();

    public async Task<VerifyResult> VerifyAsync(
        string installDir,
        FileManifest manifest,
        IProgress<VerifyProgress>? progress,
        PauseToken pause,
        CancellationToken ct)
    {
        // The scan itself cannot stop halfway, so a pause holds before it starts and before the result.
        await pause.WaitIfPausedAsync(ct).ConfigureAwait(false);
        var scanProgress = progress is null
            ? null
            : new Progress<InstallService.ScanProgress>(p => progress.Report(new VerifyProgress(p.BytesScanned, p.BytesTotal)));
        var scan = await _installService.ScanFilesAsync(installDir, scanProgress, ct).ConfigureAwait(false);
        await pause.WaitIfPausedAsync(ct).ConfigureAwait(false);

        var issues = new List<VerifyIssue>();
        foreach (var entry in manifest.Files)
        {
            // Keys of the scan are paths found inside installDir, so combining them cannot leave the folder.
            if (!scan.Hashes.TryGetValue(entry.Path, out var hash)
                || new FileInfo(Path.Combine(installDir, entry.Path)).Length != entry.Size
                || !hash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                issues.Add(new VerifyIssue(entry));
        }

        return new VerifyResult(manifest.Files.Count, issues);
    }
}
