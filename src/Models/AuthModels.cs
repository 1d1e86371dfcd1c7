/*
 * Defines the result and payload types that the authentication client passes around. AuthResult
 * holds either a value or an AuthErrorCode, along with any wait the server asked for. The records
 * map the snake_case JSON fields of the token, profile, registration and launch-ticket answers
 * onto properties.
 */
using System.Text.Json.Serialization;

namespace GallaVan.Models;

public enum AuthErrorCode
{
    None,
    Network,
    Unauthorized,
    SessionExpired,
    EmailNotVerified,
    Forbidden,
    NotFound,
    Conflict,
    BadRequest,
    RateLimited,
    Locked,
    Gone,
    Internal,
    InvalidBirthDate,
    AgeRequirementNotMet,
    InvalidCredentials,
    Unknown,
}

public sealed class AuthResult<T>
{
    /// <summary>
    /// The constructor is private, so a result can only come from Ok or Fail, and these keep
    /// IsSuccess, Value and Error consistent with each other.
    /// </summary>
    private AuthResult(bool isSuccess, T? value, AuthErrorCode error, int retryAfter)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
        RetryAfter = retryAfter;
    }

    public bool IsSuccess { get; }

    public T? Value { get; }

    public AuthErrorCode Error { get; }

    /// <summary>
    /// Seconds the server asked to wait before trying again; 0 when it named none.
    /// </summary>
    public int RetryAfter { get; }

    public static AuthResult<T> Ok(T value) => new(true, value, AuthErrorCode.None, 0);

    /// <summary>
    /// A failure leaves Value at default(T), which is null for reference types; retryAfter stays 0
    /// unless the caller read a wait from the response.
    /// </summary>
    public static AuthResult<T> Fail(AuthErrorCode error, int retryAfter = 0) =>
        new(false, default, error, retryAfter);
}

/// <summary>
/// AccessExpiresAt is read by System.Text.Json's DateTimeOffset handling, which expects an ISO 8601
/// string such as the round-trip "O" format the tests send.
/// </summary>
public sealed record TokenPair(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("access_expires_at")] DateTimeOffset AccessExpiresAt
);

public sealed record AccountProfile(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("email_verified")] bool EmailVerified
);

public sealed record RegisterResult(
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("verification_required")] bool VerificationRequired
);

public sealed record LaunchTicket(
    [property: JsonPropertyName("ticket")] string Ticket,
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt
);
