using System;
using System.Text.RegularExpressions;

namespace GallaVan.Services;

/// <summary>
/// Allowlist check for channel strings.
/// </summary>
public static class ChannelGuard
{
    /// <summary>
    /// Only lowercase ASCII letters, digits, dot, underscore and hyphen are allowed, from 1 to 32
    /// characters; "beta-2" matches, while "Beta" and a 33-character string do not.
    /// </summary>
    public const string Pattern = "^[a-z0-9._-]{1,32}$";

    private static readonly Regex Allowed = new(
        Pattern,
        RegexOptions.CultureInvariant | RegexOptions.Compiled
    );

    /// <summary>
    /// Null/empty/whitespace is valid. Anything else must match after trimming.
    /// </summary>
    public static bool IsValid(string? channel)
    {
        // Trimming comes first, so " beta " is valid; the match is never run on a blank value.
        return string.IsNullOrWhiteSpace(channel) || Allowed.IsMatch(channel.Trim());
    }

    /// <summary>Throws when <paramref name="channel"/> fails <see cref="IsValid"/>.</summary>
    public static void Validate(string? channel)
    {
        if (!IsValid(channel))
        {
            // A null channel never gets here because IsValid accepts null; the fallback keeps the
            // message non-null.
            throw new InvalidChannelException(channel ?? string.Empty);
        }
    }
}

/// <summary>Thrown when a channel string fails the <see cref="ChannelGuard"/> allowlist.</summary>
public sealed class InvalidChannelException : Exception
{
    public InvalidChannelException(string channel)
        : base($"Refusing channel '{channel}': must match ^[a-z0-9._-]{{1,32}}$")
    {
        OffendingChannel = channel ?? string.Empty;
    }

    public string OffendingChannel { get; }
}
