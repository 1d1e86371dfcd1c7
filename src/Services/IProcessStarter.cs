using System.Diagnostics;

namespace GallaVan.Services;

/// <summary>Starts processes; tests swap in a fake to capture the start info.</summary>
public interface IProcessStarter
{
    Process? Start(ProcessStartInfo startInfo);
}
