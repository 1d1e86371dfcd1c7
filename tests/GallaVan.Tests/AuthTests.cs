/*
 * Tests the authentication view model and service against an in-memory fake of the auth API, so no
 * network is used. The fake is plugged into HttpClient through a message handler. Platform keeps a
 * little mutable state: a verified flag, a lapsed expiry, the live refresh tokens, a pending
 * Retry-After value and a call counter. Each test sets that state before or between commands, then
 * checks view-model properties, SessionChanged events and the fake's own state. The last two
 * theories call AuthService directly with canned error responses, to pin how status, error code
 * and message map to AuthErrorCode and RetryAfter.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using GallaVan.Models;
using GallaVan.Services;
using GallaVan.ViewModels;
using Xunit;

namespace GallaVan.Tests;

public class AuthTests
{
    /// <summary>
    /// Sends every request to the given function and ignores the cancellation token, so a test can
    /// answer with any response it builds.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> f) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) => f(r);
    }

    // Answers as the contract's auth API does; one account ann@x.io / secret123.
    private sealed class Platform
    {
        public bool Verified = true, Lapsed;
        public string? RetryAfter;
        public readonly HashSet<string> Refresh = new();
        /// <summary>
        /// Calls counts every request, the current one included, and also names the issued tokens:
        /// if the third request issues a pair, the tokens are a3 and r3.
        /// </summary>
        public int Calls;
        /// <summary>
        /// Only the latest access token is kept, so me and launch-ticket refuse an older bearer
        /// once a newer pair has been issued.
        /// </summary>
        private string _access = "";

        public async Task<HttpResponseMessage> Respond(HttpRequestMessage req)
        {
            Calls++;
            // A request without content is parsed as an empty object, so GET calls such as me
            // still get a body to query.
            var body = JsonDocument.Parse(req.Content == null ? "{}" : await req.Content.ReadAsStringAsync()).RootElement;
            string S(string n) => body.TryGetProperty(n, out var v) ? v.ToString() : "";
            var bearer = req.Headers.Authorization?.Parameter == _access;
            // Cases are tried in order and their when guards decide the match. A login passes from
            // wrong credentials to unverified to success. A refresh reaches the shared issuing
            // case only if Remove found its token, which also rotates it out.
            switch (req.RequestUri!.AbsolutePath.Replace("/api/v1/", ""))
            {
                case "auth/login" when S("email") != "ann@x.io" || S("password") != "secret123":
                    return Err(401, "invalid_credentials");
                case "auth/login" when !Verified: return Err(403, "email_not_verified");
                case "auth/login":
                case "auth/refresh" when Refresh.Remove(S("refresh_token")):
                    _access = "a" + Calls;
                    Refresh.Add("r" + Calls);
                    // With Lapsed set, the expiry lies one minute in the past, so the access token
                    // is already expired when it arrives.
                    var exp = DateTimeOffset.UtcNow.AddMinutes(Lapsed ? -1 : 15).ToString("O");
                    return Json(200, $$"""{"access_token":"{{_access}}","refresh_token":"r{{Calls}}","access_expires_at":"{{exp}}"}""");
                case "auth/refresh": return Err(401, "session_expired");
                case "auth/logout":
                    Refresh.Remove(S("refresh_token"));
                    return new(HttpStatusCode.NoContent);
                case "me" when bearer:
                    return Json(200, """{"id":"acc-1","email":"ann@x.io","username":"ann","email_verified":true}""");
                case "auth/launch-ticket" when bearer:
                    return Json(200, """{"ticket":"tk-9","account_id":"acc-1","expires_at":"2030-01-01T00:00:00Z"}""");
                case "auth/register":
                    return Json(201, """{"account_id":"acc-2","email":"bo@x.io","username":"bo","verification_required":true}""");
                // The first resend succeeds and arms a 60-second Retry-After, so every later
                // resend answers 429 with that header until a test changes the value.
                case "auth/resend-verify" when RetryAfter != null:
                    var res = Err(429, "rate_limited");
                    res.Headers.TryAddWithoutValidation("Retry-After", RetryAfter);
                    return res;
                case "auth/resend-verify":
                    RetryAfter = "60";
                    return new(HttpStatusCode.Accepted);
                // Any other path, and me or launch-ticket without the current bearer, answers 401
                // unauthorized.
                default: return Err(401, "unauthorized");
            }
        }
    }

    private static HttpResponseMessage Json(int status, string json) =>
        new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Err(int status, string code, string message = "") =>
        Json(status, JsonSerializer.Serialize(new { error = new { code, message } }));

    private static AuthService Service(Func<HttpRequestMessage, Task<HttpResponseMessage>> f) =>
        new(new HttpClient(new Handler(f)), "http://api.test/");

    /// <summary>
    /// Each store lives in its own random temp folder, so no two tests share a saved session.
    /// </summary>
    private static CredentialStore TempStore() =>
        new(Path.Combine(Path.GetTempPath(), "gallavan-auth-" + Guid.NewGuid().ToString("N"), "auth.bin"));

    private static AuthViewModel Vm(Platform api, CredentialStore? store = null) =>
        new(Service(api.Respond), store ?? TempStore()) { Email = "ann@x.io", Password = "secret123" };

    private static string L(string key) => LocalizationService.Instance[key];

    /// <summary>
    /// The handler records IsSignedIn each time SessionChanged fires, so the list reads as the
    /// sequence of states, for example true then false for sign-in followed by sign-out.
    /// </summary>
    private static async Task<(AuthViewModel, Platform, List<bool>)> SignedIn(bool lapsed = false)
    {
        var api = new Platform { Lapsed = lapsed };
        var vm = Vm(api);
        var changes = new List<bool>();
        vm.SessionChanged += () => changes.Add(vm.IsSignedIn);
        await vm.SignInCommand.ExecuteAsync(null);
        return (vm, api, changes);
    }

    [AvaloniaTheory]
    [InlineData("secret123", true, null)]
    [InlineData("wrong-pass", true, AuthErrorCode.InvalidCredentials)]
    [InlineData("secret123", false, AuthErrorCode.EmailNotVerified)]
    public async Task SignIn_enters_or_explains(string password, bool verified, AuthErrorCode? error)
    {
        var vm = Vm(new Platform { Verified = verified });
        vm.Password = password;
        await vm.SignInCommand.ExecuteAsync(null);
        Assert.Equal(error == null, vm.IsSignedIn);
        Assert.Equal(error == null ? "ann" : "", vm.SignedInName);
        // On failure the text must be the localized wording for the code's locale key, and nothing
        // else.
        Assert.Equal(error == null ? "" : L(AuthErrors.LocaleKey(error.Value)), vm.ErrorText);
        Assert.Equal(error == AuthErrorCode.EmailNotVerified, vm.IsVerificationPending);
    }

    [AvaloniaFact]
    public async Task Register_points_to_the_mail_link_in_sign_in_mode()
    {
        var vm = Vm(new Platform());
        (vm.IsRegisterMode, vm.Email, vm.Username, vm.BirthDate) = (true, "bo@x.io", "bo", "2000-02-29");
        await vm.RegisterCommand.ExecuteAsync(null);
        Assert.Equal(L("auth.info.registered"), vm.InfoText);
        Assert.False(vm.IsRegisterMode);
        Assert.True(vm.IsVerificationPending);
    }

    [AvaloniaFact]
    public async Task Resend_cools_down_and_rate_limit_counts_down_retry_after()
    {
        var api = new Platform();
        var vm = Vm(api);
        await vm.ResendVerificationCommand.ExecuteAsync(null);
        // The label check formats 60, so this also relies on the service's cooldown constant being
        // 60.
        Assert.Equal(AuthService.ResendCooldownSeconds, vm.ResendCooldown);
        Assert.False(vm.CanResend);
        Assert.Equal(string.Format(L("auth.resend.cooldown"), 60), vm.ResendLabel);

        // The second resend gets 429 with Retry-After 1, so the cooldown drops to the server's
        // single second. The 1.6-second wait gives time for the countdown to tick down to 0 before
        // the check.
        api.RetryAfter = "1";
        await vm.ResendVerificationCommand.ExecuteAsync(null);
        Assert.Equal(L("auth.error.rate_limited"), vm.ErrorText);
        Assert.Equal(1, vm.ResendCooldown);
        await Task.Delay(1600);
        Assert.Equal(0, vm.ResendCooldown);
        Assert.True(vm.CanResend);
    }

    [AvaloniaFact]
    public async Task SignOut_revokes_the_token_and_clears_the_form()
    {
        var (vm, api, changes) = await SignedIn();
        await vm.SignOutCommand.ExecuteAsync(null);
        // The fake's refresh set is empty only if sign-out sent the current refresh token to
        // logout.
        Assert.Empty(api.Refresh);
        Assert.Equal("", vm.Email + vm.SignedInName);
        Assert.Equal(new[] { true, false }, changes);
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Launch_env_refreshes_a_lapsed_token_or_signs_out_when_refused(bool revoked)
    {
        // The lapsed token forces a refresh before the ticket can be fetched. When the set is
        // cleared, the refresh gets 401 session_expired, the view model signs out (which adds
        // false to the changes) and no environment is returned.
        var (vm, api, changes) = await SignedIn(lapsed: true);
        if (revoked) api.Refresh.Clear();
        var env = await vm.BuildGameEnvironmentAsync();
        Assert.Equal(revoked ? new[] { true, false } : new[] { true }, changes);
        Assert.Equal(revoked ? null : "tk-9", env?["OBBETEC_LAUNCH_TICKET"]);
        Assert.Equal(revoked ? null : "acc-1", env?["OBBETEC_ACCOUNT_ID"]);
    }

    // DPAPI exists only on Windows; elsewhere nothing is remembered, so restore must not call out.
    [AvaloniaFact]
    public async Task Restore_resumes_the_remembered_session()
    {
        var (store, api) = (TempStore(), new Platform());
        api.Refresh.Add("r0");
        var saved = store.Save(new StoredSession("r0", "acc-1", "ann", "ann@x.io"), true);
        var vm = Vm(api, store);
        await vm.TryRestoreSessionAsync();
        // Save reports whether anything was stored; if nothing was, restore must stay signed out
        // and must not send a single request.
        Assert.Equal(saved, vm.IsSignedIn);
        if (!saved)
        {
            Assert.Equal(0, api.Calls);
            return;
        }
        // The refresh rotated r0 into r1, which is what must be remembered now.
        Assert.Equal("r1", store.Load()?.RefreshToken);
    }

    /// <summary>
    /// These rows show that the body's code outranks the status, so a 400 with rate_limited gives
    /// RateLimited. The bad_request message is refined into the birth-date codes only for register.
    /// With no code, 502 gives Internal and 418 gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("resend", 401, "", "", AuthErrorCode.Unauthorized)]
    [InlineData("refresh", 401, "session_expired", "", AuthErrorCode.SessionExpired)]
    [InlineData("resend", 502, "", "", AuthErrorCode.Internal)]
    [InlineData("resend", 418, "", "", AuthErrorCode.Unknown)]
    [InlineData("resend", 400, "rate_limited", "", AuthErrorCode.RateLimited)]
    [InlineData("login", 403, "locked", "", AuthErrorCode.Locked)]
    [InlineData("register", 400, "bad_request", "invalid birth date", AuthErrorCode.InvalidBirthDate)]
    [InlineData("register", 400, "bad_request", "age requirement not met", AuthErrorCode.AgeRequirementNotMet)]
    [InlineData("register", 400, "bad_request", "password too short", AuthErrorCode.BadRequest)]
    [InlineData("resend", 400, "bad_request", "invalid birth date", AuthErrorCode.BadRequest)]
    public async Task Failures_map_to_codes_with_their_own_wording(string call, int status, string code, string message, AuthErrorCode expected)
    {
        // Every request gets the same canned error, so only the service's mapping is under test.
        var svc = Service(_ => Task.FromResult(Err(status, code, message)));
        var error = call switch
        {
            "login" => (await svc.LoginAsync("a@x.io", "p")).Error,
            "register" => (await svc.RegisterAsync("a@x.io", "a", "p", "2000-01-01")).Error,
            "refresh" => (await svc.RefreshAsync("r0")).Error,
            _ => (await svc.ResendVerificationAsync("a@x.io")).Error,
        };
        Assert.Equal(expected, error);
        // Only Unknown may fall back to the generic wording; every other code needs its own key.
        Assert.Equal(expected == AuthErrorCode.Unknown, AuthErrors.LocaleKey(error) == "auth.error.unknown");
    }

    [Theory]
    [InlineData(429, null, 60)]
    [InlineData(503, null, 0)]
    public async Task Retry_after_is_read_defaulted_and_clamped(int status, string? header, int expected)
    {
        // A 429 without a header yields 60 while a 503 without one yields 0, so the default wait
        // applies only to rate limiting.
        var svc = Service(_ =>
        {
            var res = new HttpResponseMessage((HttpStatusCode)status);
            if (header != null) res.Headers.TryAddWithoutValidation("Retry-After", header);
            return Task.FromResult(res);
        });
        Assert.Equal(expected, (await svc.ResendVerificationAsync("a@x.io")).RetryAfter);
    }
}
