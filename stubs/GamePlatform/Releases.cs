// Stand-in for the game platform's servers (auth API, news feed, releases), not the real service.
// At start it reads one build folder builds/<version>/ and computes what the release server serves:
// files.json (every file with SHA-256 and size), latest.json, and a detached signature of each.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GamePlatform;

sealed record Release(string Version, byte[] Latest, byte[] LatestSig, byte[] Files, byte[] FilesSig,
    IReadOnlyDictionary<string, string> Paths) // manifest path -> full path on disk
{
    public const string Channel = "pre-alpha";

    // Stand-in signing key; the launcher holds the matching public key (src/Services/ManifestSignature.cs).
    const string PrivateKeyPem = """
        -----BEGIN PRIVATE KEY-----
        MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgrynI1XBJL7iVngDG
        8GRDUMqnVSQ+uRgt64STEzRVheihRANCAARJveGGTzNz/4fGxV762IIzXY8LyShy
        N5/tfGBEKQK33MaNBQOSggb6VED3ty0AAj5Ghy+whKRCB7mIcAprqtPl
        -----END PRIVATE KEY-----
        """;

    // Loads builds/<version>/, or the highest version folder when version is null.
    public static Release Load(string buildsDir, string? version)
    {
        version ??= Directory.GetDirectories(buildsDir)
            .Select(d => Path.GetFileName(d))
            .Where(n => System.Version.TryParse(n, out _))
            .MaxBy(n => System.Version.Parse(n))
            ?? throw new DirectoryNotFoundException($"no version folder under {buildsDir}");

        var dir = Path.Combine(buildsDir, version);
        if (!Directory.Exists(dir))
            throw new DirectoryNotFoundException($"build folder not found: {dir}");

        // launch-record.txt is what the stand-in game client writes when run in place; not part of a build.
        var entries = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => (Rel: Path.GetRelativePath(dir, f).Replace('\\', '/'), Full: f))
            .Where(e => e.Rel != "launch-record.txt")
            .OrderBy(e => e.Rel, StringComparer.Ordinal)
            .Select(e =>
            {
                using var s = File.OpenRead(e.Full);
                return (e.Rel, e.Full, Sha: Convert.ToHexString(SHA256.HashData(s)), Size: s.Length);
            })
            .ToList();
        long total = entries.Sum(e => e.Size);

        var files = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            generatedAt = DateTimeOffset.UtcNow.ToString("o"),
            fileCount = entries.Count,
            totalSize = total,
            files = entries.Select(e => new { path = e.Rel, sha256 = e.Sha, size = e.Size }),
        });

        // Patch notes sit beside the build folder (builds/<version>.notes.md), outside the file list;
        // a leading <!-- comment --> is dropped.
        var notesFile = Path.Combine(buildsDir, version + ".notes.md");
        var notes = File.Exists(notesFile)
            ? Regex.Replace(File.ReadAllText(notesFile), @"^\s*<!--.*?-->\s*", "", RegexOptions.Singleline)
            : "";

        var latest = JsonSerializer.SerializeToUtf8Bytes(
            new { version, channel = Channel, patchNotes = notes, client = new { size = total } });

        using var key = ECDsa.Create();
        key.ImportFromPem(PrivateKeyPem);
        byte[] Sign(byte[] data) =>
            Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256)));

        return new Release(version, latest, Sign(latest), files, Sign(files),
            entries.ToDictionary(e => e.Rel, e => e.Full, StringComparer.Ordinal));
    }
}
