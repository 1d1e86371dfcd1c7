/*
 * Wraps the account HTTP API for sign-in, registration, token refresh, logout, profile and
 * launch-ticket calls, and keeps the current session in memory. Requests are built by Request and
 * sent either through SendAsync or directly, as logout and resend do. ClassifyAsync turns each
 * failure into an AuthErrorCode by reading the status, an optional JSON error body and the
 * Retry-After header. Login and refresh store the access token, its expiry and the refresh token.
 * Authorized calls go through EnsureAccessTokenAsync, which refreshes on demand, and a refused
 * refresh or a logout wipes the session through SignOutLocal.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GallaVan.Models;

namespace GallaVan.Services;

public sealed class AuthService
{
    public const string DefaultApiRoot = "https://api.game-platform.example";

    /// <summary>
    /// Fallback wait, in seconds, that ReadRetryAfter reports for a 429 response carrying no usable
    /// Retry-After value.
    /// </summary>
    public const int ResendCooldownSeconds = 60;

    public const string DefaultLocale = "en";

    /// <summary>
    /// These case-insensitive options are used only to parse response bodies. Request bodies are
    /// serialized with default options, so anonymous property names such as refresh_token and
    /// birth_date go out exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;
    private readonly string _apiRoot;

    private string? _accessToken;
    /// <summary>
    /// MinValue keeps HasFreshAccessToken false until a login or refresh stores a real expiry.
    /// </summary>
    private DateTimeOffset _accessExpiresAt = DateTimeOffset.MinValue;

    /// <summary>
    /// This client has a 30 second timeout; a timeout raises TaskCanceledException, which the send
    /// paths report as a Network failure.
    /// </summary>
    public AuthService()
        : this(
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            ServerSettings.ApiRoot
        ) { }

    public AuthService(HttpClient http, string apiRoot)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Trailing slashes are stripped because every path begins with '/'. Without this, a root
        // ending in '/' joined with /api/v1/me would contain a double slash. A null root falls
        // back to DefaultApiRoot.
        _apiRoot = (apiRoot ?? DefaultApiRoot).TrimEnd('/');
    }

    public string? CurrentRefreshToken { get; private set; }

    public string? CurrentAccountId { get; private set; }

    /// <summary>
    /// Signed-in state depends only on holding a refresh token; the access token may be absent or
    /// expired.
    /// </summary>
    public bool IsSignedIn => CurrentRefreshToken != null;

    /// <summary>
    /// Expiry is compared with UtcNow and no margin, so a token that lapses just after this check
    /// is still sent.
    /// </summary>
    public bool HasFreshAccessToken =>
        _accessToken != null && DateTimeOffset.UtcNow < _accessExpiresAt;

    public Task<AuthResult<TokenPair>> LoginAsync(
        string email,
        string password,
        string locale = DefaultLocale,
        CancellationToken ct = default
    )
    {
        // Passing forLogin = true makes ClassifyAsync report a 401 as InvalidCredentials rather
        // than Unauthorized.
        return PostForTokensAsync("/api/v1/auth/login", new { email, password, locale }, true, ct);
    }

    /// <summary>
    /// An explicit token takes precedence over the stored one. On success PostForTokensAsync
    /// replaces CurrentRefreshToken with the refresh token the server returns.
    /// </summary>
    public async Task<AuthResult<TokenPair>> RefreshAsync(
        string? refreshToken = null,
        CancellationToken ct = default
    )
    {
        string? token = refreshToken ?? CurrentRefreshToken;

        // With no token there is nothing to refresh, so this reports SessionExpired without a
        // network call and without clearing local state.
        if (string.IsNullOrWhiteSpace(token))
        {
            return AuthResult<TokenPair>.Fail(AuthErrorCode.SessionExpired);
        }

        var result = await PostForTokensAsync(
                "/api/v1/auth/refresh",
                new { refresh_token = token },
                false,
                ct
            )
            .ConfigureAwait(false);

        // A 401 here means the refresh token itself was refused, so it counts as SessionExpired.
        if (!result.IsSuccess && result.Error == AuthErrorCode.Unauthorized)
        {
            result = AuthResult<TokenPair>.Fail(AuthErrorCode.SessionExpired);
        }

        // Only a SessionExpired outcome clears local state. Network, RateLimited or server errors
        // keep the refresh token so a later retry can still succeed.
        if (!result.IsSuccess && result.Error == AuthErrorCode.SessionExpired)
        {
            SignOutLocal();
        }

        return result;
    }

    public async Task<AuthResult<RegisterResult>> RegisterAsync(
        string email,
        string username,
        string password,
        string birthDate,
        bool marketingOptIn = false,
        string locale = DefaultLocale,
        CancellationToken ct = default
    )
    {
        using var req = Request(
            HttpMethod.Post,
            "/api/v1/auth/register",
            new
            {
                email,
                username,
                password,
                birth_date = birthDate,
                marketing_opt_in = marketingOptIn,
                locale,
            }
        );
        // forRegister lets ClassifyAsync turn specific 400 messages into birth-date errors. This
        // method stores no tokens.
        return await SendAsync<RegisterResult>(req, false, true, ct).ConfigureAwait(false);
    }

    public async Task<AuthResult<bool>> LogoutAsync(CancellationToken ct = default)
    {
        var refresh = CurrentRefreshToken;

        // With no refresh token there is nothing to revoke on the server, so the method only
        // clears local state and reports success.
        if (string.IsNullOrWhiteSpace(refresh))
        {
            SignOutLocal();
            return AuthResult<bool>.Ok(true);
        }

        try
        {
            using var req = Request(
                HttpMethod.Post,
                "/api/v1/auth/logout",
                new { refresh_token = refresh }
            );
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);

            if (res.IsSuccessStatusCode)
            {
                return AuthResult<bool>.Ok(true);
            }

            var (code, retryAfter) = await ClassifyAsync(res, false, false, ct).ConfigureAwait(false);
            return AuthResult<bool>.Fail(code, retryAfter);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return AuthResult<bool>.Fail(AuthErrorCode.Network);
        }
        finally
        {
            // This runs after success, server rejection, a Network failure or an uncaught
            // exception alike, so logout always ends the local session even when revocation never
            // reached the server.
            SignOutLocal();
        }
    }

    public async Task<AuthResult<AccountProfile>> GetProfileAsync(
        CancellationToken ct = default
    )
    {
        // Refreshes first when the access token is missing or expired, and returns any failure
        // code from that refresh unchanged.
        var tokenError = await EnsureAccessTokenAsync(ct).ConfigureAwait(false);

        if (tokenError != AuthErrorCode.None)
        {
            return AuthResult<AccountProfile>.Fail(tokenError);
        }

        using var req = Request(HttpMethod.Get, "/api/v1/me", null);
        req.Headers.Authorization = new("Bearer", _accessToken);

        var result = await SendAsync<AccountProfile>(req, false, false, ct).ConfigureAwait(false);

        // Remembers the account id from the latest successful profile fetch; SignOutLocal resets
        // it.
        if (result.IsSuccess && result.Value != null)
        {
            CurrentAccountId = result.Value.Id;
        }

        // A 401 here means the server refused a token that had just passed the freshness check, so
        // it is reported as SessionExpired. Unlike RefreshAsync, this path leaves the local tokens
        // in place.
        if (!result.IsSuccess && result.Error == AuthErrorCode.Unauthorized)
        {
            return AuthResult<AccountProfile>.Fail(AuthErrorCode.SessionExpired);
        }

        return result;
    }

    public async Task<AuthResult<LaunchTicket>> CreateLaunchTicketAsync(
        CancellationToken ct = default
    )
    {
        var tokenError = await EnsureAccessTokenAsync(ct).ConfigureAwait(false);

        if (tokenError != AuthErrorCode.None)
        {
            return AuthResult<LaunchTicket>.Fail(tokenError);
        }

        // Posts with no body, so the bearer token is the only input sent.
        using var req = Request(
            HttpMethod.Post,
            "/api/v1/auth/launch-ticket",
            null
        );
        req.Headers.Authorization = new("Bearer", _accessToken);

        return await SendAsync<LaunchTicket>(req, false, false, ct).ConfigureAwait(false);
    }

    public async Task<AuthResult<bool>> ResendVerificationAsync(
        string email,
        CancellationToken ct = default
    )
    {
        try
        {
            using var req = Request(
                HttpMethod.Post,
                "/api/v1/auth/resend-verify",
                new { email }
            );
            // No session is needed. A 429 puts the server's Retry-After into the failed result, or
            // ResendCooldownSeconds when that header is missing.
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);

            if (res.IsSuccessStatusCode)
            {
                return AuthResult<bool>.Ok(true);
            }

            var (code, retryAfter) = await ClassifyAsync(res, false, false, ct).ConfigureAwait(false);
            return AuthResult<bool>.Fail(code, retryAfter);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return AuthResult<bool>.Fail(AuthErrorCode.Network);
        }
    }

    /// <summary>
    /// Equivalent to RefreshAsync with an explicit token, such as one read back from
    /// CredentialStore; on success that session becomes current.
    /// </summary>
    public Task<AuthResult<TokenPair>> ResumeAsync(
        string refreshToken,
        CancellationToken ct = default
    )
    {
        return RefreshAsync(refreshToken, ct);
    }

    /// <summary>
    /// Clears all in-memory session state without contacting the server. It runs on logout and
    /// whenever a refresh ends in SessionExpired.
    /// </summary>
    public void SignOutLocal()
    {
        _accessToken = null;
        _accessExpiresAt = DateTimeOffset.MinValue;
        CurrentRefreshToken = null;
        CurrentAccountId = null;
    }

    /// <summary>
    /// There are three outcomes. A still-valid token gives None with no request, and a missing
    /// refresh token gives SessionExpired with no request. Otherwise a refresh is attempted and its
    /// error is passed through; by then that refresh may already have signed the user out.
    /// </summary>
    private async Task<AuthErrorCode> EnsureAccessTokenAsync(CancellationToken ct)
    {
        if (HasFreshAccessToken)
        {
            return AuthErrorCode.None;
        }

        if (CurrentRefreshToken == null)
        {
            return AuthErrorCode.SessionExpired;
        }

        var refreshed = await RefreshAsync(null, ct).ConfigureAwait(false);
        return refreshed.IsSuccess ? AuthErrorCode.None : refreshed.Error;
    }

    /// <summary>
    /// Refreshes with the stored refresh token even when the access token is still fresh, so the
    /// caller always receives a newly issued pair on success.
    /// </summary>
    public async Task<AuthResult<TokenPair>> RefreshForHandoffAsync(
        CancellationToken ct = default
    )
    {
        return await RefreshAsync(null, ct).ConfigureAwait(false);
    }

    private async Task<AuthResult<TokenPair>> PostForTokensAsync(
        string path,
        object body,
        bool forLogin,
        CancellationToken ct
    )
    {
        using var req = Request(HttpMethod.Post, path, body);
        var result = await SendAsync<TokenPair>(req, forLogin, false, ct).ConfigureAwait(false);

        // State changes only on success with a parsed body. A failure leaves existing tokens
        // untouched, and RefreshAsync then decides whether to sign out.
        if (result.IsSuccess && result.Value != null)
        {
            _accessToken = result.Value.AccessToken;
            _accessExpiresAt = result.Value.AccessExpiresAt;
            CurrentRefreshToken = result.Value.RefreshToken;
        }

        return result;
    }

    private HttpRequestMessage Request(HttpMethod method, string path, object? body)
    {
        // The URL is built by plain concatenation, which relies on _apiRoot having no trailing
        // slash and on path starting with '/'.
        var req = new HttpRequestMessage(method, _apiRoot + path);

        // A null body sends no content at all rather than a JSON null.
        if (body != null)
        {
            req.Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json"
            );
        }

        req.Headers.Accept.Add(new("application/json"));
        return req;
    }

    private async Task<AuthResult<T>> SendAsync<T>(
        HttpRequestMessage req,
        bool forLogin,
        bool forRegister,
        CancellationToken ct
    )
    {
        try
        {
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);

            if (res.IsSuccessStatusCode)
            {
                var raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                T? parsed;

                try
                {
                    // A body of literal null deserializes to null and is handled like malformed
                    // JSON: both return Unknown even though the status was a success.
                    parsed = JsonSerializer.Deserialize<T>(raw, Json);
                }
                catch (JsonException)
                {
                    return AuthResult<T>.Fail(AuthErrorCode.Unknown);
                }

                return parsed == null
                    ? AuthResult<T>.Fail(AuthErrorCode.Unknown)
                    : AuthResult<T>.Ok(parsed);
            }

            // Non-success responses go to ClassifyAsync before the using disposes the response,
            // because it still needs the headers and body.
            var (code, retryAfter) = await ClassifyAsync(res, forLogin, forRegister, ct)
                .ConfigureAwait(false);

            return AuthResult<T>.Fail(code, retryAfter);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // HttpClient timeouts, and caller cancellation that surfaces as TaskCanceledException,
            // are both reported as Network rather than thrown.
            return AuthResult<T>.Fail(AuthErrorCode.Network);
        }
    }

    private static async Task<(AuthErrorCode code, int retryAfter)> ClassifyAsync(
        HttpResponseMessage res,
        bool forLogin,
        bool forRegister,
        CancellationToken ct
    )
    {
        var retryAfter = ReadRetryAfter(res);
        var (errorCode, errorMessage) = await ReadErrorBodyAsync(res, ct).ConfigureAwait(false);

        // The status sets the base code. A 401 depends on forLogin, any status of 500 or above
        // becomes Internal, and unlisted statuses such as 402 become Unknown.
        var code = (int)res.StatusCode switch
        {
            400 => AuthErrorCode.BadRequest,
            401 => forLogin ? AuthErrorCode.InvalidCredentials : AuthErrorCode.Unauthorized,
            403 => AuthErrorCode.EmailNotVerified,
            404 => AuthErrorCode.NotFound,
            409 => AuthErrorCode.Conflict,
            410 => AuthErrorCode.Gone,
            413 => AuthErrorCode.Internal,
            423 => AuthErrorCode.Locked,
            429 => AuthErrorCode.RateLimited,
            _ when (int)res.StatusCode >= 500 => AuthErrorCode.Internal,
            _ => AuthErrorCode.Unknown,
        };

        // The error body's code overrides the status. For example, a 400 whose body has error.code
        // "rate_limited" is returned as RateLimited.
        if (errorCode == "rate_limited")
        {
            code = AuthErrorCode.RateLimited;
        }

        if (errorCode == "locked")
        {
            code = AuthErrorCode.Locked;
        }

        // This check runs after the overrides, so the birth-date mapping applies only to a
        // register 400 whose body code left BadRequest in place. The message must match exactly,
        // case included.
        if (forRegister && code == AuthErrorCode.BadRequest)
        {
            if (errorMessage == "invalid birth date")
            {
                code = AuthErrorCode.InvalidBirthDate;
            }
            else if (errorMessage == "age requirement not met")
            {
                code = AuthErrorCode.AgeRequirementNotMet;
            }
        }

        return (code, retryAfter);
    }

    /// <summary>
    /// Expects a body shaped like {"error":{"code":"...","message":"..."}}. An empty body, a
    /// non-object root, a missing or non-object error, or unparseable JSON gives (null, null). A
    /// non-string code or message is null on its own.
    /// </summary>
    private static async Task<(string? code, string? message)> ReadErrorBodyAsync(
        HttpResponseMessage res,
        CancellationToken ct
    )
    {
        try
        {
            var raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(raw))
            {
                return (null, null);
            }

            using var doc = JsonDocument.Parse(raw);

            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            if (!doc.RootElement.TryGetProperty("error", out var err))
            {
                return (null, null);
            }

            if (err.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            var code = err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString()
                : null;

            var message = err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : null;

            return (code, message);
        }
        catch
        {
            // This also absorbs failures while reading the body, so classification falls back to
            // the status code alone.
            return (null, null);
        }
    }

    /// <summary>
    /// Checks, in order, a delta-seconds value parsed by HttpClient, then any raw header value that
    /// parses as an integer, then ResendCooldownSeconds for a 429, and otherwise 0. A header of
    /// 7200 gives 3600 after clamping. A date-form Retry-After has no Delta and does not parse as
    /// an int, so a 429 carrying one reports 60.
    /// </summary>
    private static int ReadRetryAfter(HttpResponseMessage res)
    {
        try
        {
            if (res.Headers.RetryAfter?.Delta is { } delta)
            {
                return Math.Clamp((int)delta.TotalSeconds, 0, 3600);
            }

            if (
                res.Headers.TryGetValues("Retry-After", out var values)
            )
            {
                foreach (var value in values)
                {
                    if (int.TryParse(value, out var secs))
                    {
                        return Math.Clamp(secs, 0, 3600);
                    }
                }
            }
        }
        catch { }

        // Reached when no header yielded a number, including when reading the headers threw.
        if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            return ResendCooldownSeconds;
        }

        return 0;
    }
}
