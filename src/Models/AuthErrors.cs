/*
 * Turns an AuthErrorCode into the auth.error.* localization key that holds its user-facing
 * wording. One stateless switch expression does the mapping.
 */
namespace GallaVan.Models;

/// <summary>
/// Maps <see cref="AuthErrorCode"/>s onto <c>auth.error.*</c> localization keys.
/// </summary>
public static class AuthErrors
{
    /// <summary>
    /// The localization key that carries the user-facing wording of
    /// <paramref name="code"/>.
    /// </summary>
    public static string LocaleKey(AuthErrorCode code)
    {
        // Some keys differ from the enum names: Conflict becomes conflict_account_taken, Gone
        // becomes link_expired and EmailNotVerified becomes email_unverified. Any value without an
        // arm falls through to auth.error.unknown, including a number cast to the enum, so the
        // method never throws.
        return code switch
        {
            AuthErrorCode.Network => "auth.error.network",
            AuthErrorCode.Unauthorized => "auth.error.unauthorized",
            AuthErrorCode.SessionExpired => "auth.error.session_expired",
            AuthErrorCode.EmailNotVerified => "auth.error.email_unverified",
            AuthErrorCode.Forbidden => "auth.error.forbidden",
            AuthErrorCode.NotFound => "auth.error.not_found",
            AuthErrorCode.Conflict => "auth.error.conflict_account_taken",
            AuthErrorCode.BadRequest => "auth.error.bad_request",
            AuthErrorCode.RateLimited => "auth.error.rate_limited",
            AuthErrorCode.Locked => "auth.error.locked",
            AuthErrorCode.Gone => "auth.error.link_expired",
            AuthErrorCode.Internal => "auth.error.internal",
            AuthErrorCode.InvalidBirthDate => "auth.error.invalid_birth_date",
            AuthErrorCode.AgeRequirementNotMet => "auth.error.age_requirement",
            AuthErrorCode.InvalidCredentials => "auth.error.invalid_credentials",
            _ => "auth.error.unknown",
        };
    }
}
