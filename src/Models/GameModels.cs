using System.Text.Json.Serialization;

namespace GallaVan.Models;

/// <summary>The signed latest.json: the build the server offers now.</summary>
public sealed record RemoteManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("patchNotes")] string? PatchNotes,
    [property: JsonPropertyName("client")] ClientPackage? Client);

/// <summary>Size is the sum of the build's file sizes in bytes.</summary>
public sealed record ClientPackage([property: JsonPropertyName("size")] long Size);

/// <summary>Contents of the <c>.installed</c> marker written after a finished install or patch.</summary>
public sealed record LocalInstallInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("installedAt")] string InstalledAt);

public enum LauncherState { NotInstalled, PatchAvailable, ReadyToPlay }

public enum PatchPhase { Scanning, Downloading, Cleaning, Done }
