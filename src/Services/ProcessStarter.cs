using System.Diagnostics;

namespace GallaVan.Services;

/// <summary>Production implementation: delegates to <see cref="Process.Start(ProcessStartInfo)"/>.</summary>
public sealed class ProcessStarter : IProcessStarter
{
    /// <summary>
    /// Returns null when the platform starts no new process, so callers must check before use.
    /// </summary>
    public Process? Start(ProcessStartInfo startInfo) => Process.Start(startInfo);
}
