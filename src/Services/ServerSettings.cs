namespace GallaVan.Services;

/// <summary>
/// Server roots, each overridable by an environment variable so the launcher can be pointed at
/// another host; unset or blank, the hosts named in the code stay.
/// </summary>
public static class ServerSettings
{
    public const string DefaultReleasesRoot = "https://releases.game-updates.example";

    public static string ApiRoot => Read("GALLAVAN_API_ROOT", AuthService.DefaultApiRoot);

    public static string ReleasesRoot => Read("GALLAVAN_RELEASES_ROOT", DefaultReleasesRoot);

    private static string Read(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return (string.IsNullOrWhiteSpace(value) ? fallback : value).TrimEnd('/');
    }
}
