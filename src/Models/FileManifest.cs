/*
 * Describes a file manifest and its entries as JSON records for System.Text.Json, with camelCase
 * names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GallaVan.Models;

/// <summary>
/// FileCount and TotalSize are stored as given, and nothing here checks them against Files.
/// </summary>
public sealed record FileManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("generatedAt")] string GeneratedAt,
    [property: JsonPropertyName("fileCount")] int FileCount,
    [property: JsonPropertyName("totalSize")] long TotalSize,
    [property: JsonPropertyName("files")] IReadOnlyList<FileEntry> Files);

/// <summary>
/// Size is a long, so an entry may exceed the int range.
/// </summary>
public sealed record FileEntry(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size);
