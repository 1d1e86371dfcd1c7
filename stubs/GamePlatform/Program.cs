// Stand-in for the game platform's servers (auth API, news feed, releases), not the real service.
// Start:  dotnet run --project stubs/GamePlatform -- --urls http://127.0.0.1:5080 [--build 1.0.0] [--builds <dir>]
//         [--launcher-feed <dir>]  (a `vpk pack` output folder, served at /launcher/{file})
// Accounts live in memory only; verification links are printed to this console.

using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using GamePlatform;

var app = WebApplication.CreateBuilder(args).Build();

var projectDir = FindProjectDir(app.Environment.ContentRootPath);
var buildsDir = Path.GetFullPath(app.Configuration["builds"] ?? Path.Combine(projectDir, "builds"));
var newsFile = Path.Combine(projectDir, "news.json");
var launcherFeed = app.Configuration["launcher-feed"] is { } feed ? Path.GetFullPath(feed) : null;
var release = Release.Load(buildsDir, app.Configuration["build"]);
Console.WriteLine($"Serving build {release.Version} ({release.Paths.Count} files) on channel {Release.Channel} from {buildsDir}");

// ---- Auth ----
var snake = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var cooldown = TimeSpan.FromSeconds(60);
var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase); // by email
var verifyTokens = new ConcurrentDictionary<string, Account>();
var accessTokens = new ConcurrentDictionary<string, (Account Acc, DateTimeOffset Expires)>();
var refreshTokens = new ConcurrentDictionary<string, Account>();

var api = app.MapGroup("/api/v1");

api.MapPost("/auth/register", async (HttpRequest req) =>
{
    var b = await Body(req);
    if (b is null) return Error(400, "bad_request", "invalid JSON body");
    var email = b.Email?.Trim() ?? "";
    var username = b.Username?.Trim() ?? "";
    if (!email.Contains('@')) return Error(400, "bad_request", "a valid email is required");
    if (username.Length == 0) return Error(400, "bad_request", "username is required");
    if ((b.Password ?? "").Length < 8) return Error(400, "bad_request", "password must be at least 8 characters");
    var today = DateOnly.FromDateTime(DateTime.UtcNow);
    if (!DateOnly.TryParseExact(b.BirthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, 0, out var born) || born > today)
        return Error(400, "bad_request", "invalid birth date");
    if (born.AddYears(13) > today) return Error(400, "bad_request", "age requirement not met");

    Account acc;
    lock (accounts)
    {
        if (accounts.ContainsKey(email) || accounts.Values.Any(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "conflict", "email or username already taken");
        acc = new Account(email, username, b.Password!);
        accounts[email] = acc;
    }
    PrintVerifyLink(req, acc);
    return Results.Json(new { account_id = acc.Id, email, username, verification_required = true }, statusCode: 201);
});

api.MapGet("/auth/verify", (string? token) =>
{
    if (token is null || !verifyTokens.TryRemove(token, out var acc))
        return Error(410, "gone", "verification link unknown or already used");
    acc.Verified = true;
    acc.VerifyToken = null;
    Console.WriteLine($"Verified {acc.Email}");
    return Results.Text("verified");
});

api.MapPost("/auth/login", async (HttpRequest req) =>
{
    var b = await Body(req);
    if (b is null) return Error(400, "bad_request", "invalid JSON body");
    if (b.Email is null || b.Password is null || !accounts.TryGetValue(b.Email.Trim(), out var acc) || !acc.Check(b.Password))
        return Error(401, "invalid_credentials", "wrong email or password");
    if (!acc.Verified) return Error(403, "email_not_verified", "email address not verified");
    return Issue(acc);
});

api.MapPost("/auth/refresh", async (HttpRequest req) =>
{
    var b = await Body(req);
    // Refresh tokens rotate: the old one is removed here and a new pair issued.
    if (b?.RefreshToken is null || !refreshTokens.TryRemove(b.RefreshToken, out var acc))
        return Error(401, "session_expired", "refresh token unknown or revoked");
    return Issue(acc);
});

api.MapPost("/auth/logout", async (HttpRequest req) =>
{
    var b = await Body(req);
    if (b?.RefreshToken is not null) refreshTokens.TryRemove(b.RefreshToken, out _);
    return Results.NoContent();
});

api.MapGet("/me", (HttpRequest req) => Bearer(req) is { } acc
    ? Results.Json(new { id = acc.Id, email = acc.Email, username = acc.Username, email_verified = acc.Verified, created_at = acc.CreatedAt })
    : Unauthorized());

api.MapPost("/auth/launch-ticket", (HttpRequest req) => Bearer(req) is { } acc
    ? Results.Json(new { ticket = NewToken(), account_id = acc.Id, expires_at = DateTimeOffset.UtcNow.AddMinutes(5) })
    : Unauthorized());

api.MapPost("/auth/resend-verify", async (HttpRequest req, HttpResponse res) =>
{
    var b = await Body(req);
    if (string.IsNullOrWhiteSpace(b?.Email)) return Error(400, "bad_request", "email is required");
    if (!accounts.TryGetValue(b.Email.Trim(), out var acc)) return Error(404, "not_found", "no account with this email");
    lock (acc)
    {
        if (acc.Verified) return Error(409, "conflict", "email already verified");
        var now = DateTimeOffset.UtcNow;
        var left = acc.LastResend + cooldown - now;
        if (left > TimeSpan.Zero)
        {
            res.Headers.RetryAfter = Math.Ceiling(left.TotalSeconds).ToString(CultureInfo.InvariantCulture);
            return Error(429, "rate_limited", "verification mail was sent recently");
        }
        acc.LastResend = now;
        PrintVerifyLink(req, acc);
    }
    return Results.StatusCode(202);
});

// ---- News ----
api.MapGet("/news", () =>
{
    using var doc = JsonDocument.Parse(File.ReadAllText(newsFile),
        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
    return Results.Text(JsonSerializer.Serialize(doc.RootElement), "application/json; charset=utf-8");
});

// ---- Releases: the exact bytes computed and signed at start ----
app.MapGet("/game/latest.json", () => Results.Bytes(release.Latest, "application/json"));
app.MapGet("/game/latest.json.sig", () => Results.Bytes(release.LatestSig, "text/plain"));
app.MapGet("/game/{channel}/files.json", (string channel) =>
    channel == Release.Channel ? Results.Bytes(release.Files, "application/json") : NotFound());
app.MapGet("/game/{channel}/files.json.sig", (string channel) =>
    channel == Release.Channel ? Results.Bytes(release.FilesSig, "text/plain") : NotFound());
app.MapGet("/game/{channel}/{**path}", (string channel, string? path) =>
    channel == Release.Channel && path is not null && release.Paths.TryGetValue(path, out var full)
        ? Results.File(full, "application/octet-stream")
        : NotFound());

// ---- Launcher feed: the files of the --launcher-feed folder, by bare file name ----
app.MapGet("/launcher/{file}", (string file) =>
    launcherFeed is not null && Path.GetFileName(file) == file && File.Exists(Path.Combine(launcherFeed, file))
        ? Results.File(Path.Combine(launcherFeed, file), "application/octet-stream")
        : NotFound());

app.Run();

async Task<Req?> Body(HttpRequest req)
{
    try { return await JsonSerializer.DeserializeAsync<Req>(req.Body, snake, req.HttpContext.RequestAborted); }
    catch (JsonException) { return null; }
}

IResult Issue(Account acc)
{
    string access = NewToken(), refresh = NewToken();
    var expires = DateTimeOffset.UtcNow.AddMinutes(15);
    accessTokens[access] = (acc, expires);
    refreshTokens[refresh] = acc;
    return Results.Json(new { access_token = access, refresh_token = refresh, access_expires_at = expires, token_type = "Bearer" });
}

Account? Bearer(HttpRequest req)
{
    var h = req.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    var token = h[7..].Trim();
    if (!accessTokens.TryGetValue(token, out var e)) return null;
    if (e.Expires > DateTimeOffset.UtcNow) return e.Acc;
    accessTokens.TryRemove(token, out _);
    return null;
}

void PrintVerifyLink(HttpRequest req, Account acc)
{
    // A fresh link replaces the previous one, which then answers 410.
    if (acc.VerifyToken is { } old) verifyTokens.TryRemove(old, out _);
    var token = acc.VerifyToken = NewToken();
    verifyTokens[token] = acc;
    Console.WriteLine($"Verify link for {acc.Email}: {req.Scheme}://{req.Host}{req.PathBase}/api/v1/auth/verify?token={token}");
}

static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
static IResult Error(int status, string code, string message) =>
    Results.Json(new { error = new { code, message } }, statusCode: status);

static IResult Unauthorized() => Error(401, "unauthorized", "bad or expired access token");
static IResult NotFound() => Error(404, "not_found", "not found");

static string FindProjectDir(string fallback)
{
    for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
        if (File.Exists(Path.Combine(d.FullName, "GamePlatform.csproj"))) return d.FullName;
    return fallback;
}

// Every request body's fields (snake_case on the wire); marketing_opt_in and locale are ignored.
record Req(string? Email, string? Username, string? Password, string? BirthDate, string? RefreshToken);

// Only a salted PBKDF2 hash is kept; the password is used by the initializer and not stored.
sealed class Account(string email, string username, string password)
{
    readonly (byte[] Salt, byte[] Hash) _pw = Derive(password, RandomNumberGenerator.GetBytes(16));

    public string Id { get; } = "acc_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
    public string Email { get; } = email;
    public string Username { get; } = username;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public bool Verified { get; set; }
    public string? VerifyToken { get; set; }
    public DateTimeOffset LastResend { get; set; } = DateTimeOffset.MinValue;

    public bool Check(string candidate) =>
        CryptographicOperations.FixedTimeEquals(_pw.Hash, Derive(candidate, _pw.Salt).Hash);

    static (byte[] Salt, byte[] Hash) Derive(string pw, byte[] salt) =>
        (salt, Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32));
}
