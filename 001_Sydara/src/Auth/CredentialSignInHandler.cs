/*
 * The settings, database provider and notify collaborators are optional, and each step that needs
 * one is skipped when it is null. Both failure results return before a session is created, so a
 * rejected attempt leaves no session row, settings change or principal switch.
 */
using Sydara.Auth;
using Sydara.Desktop;
using Sydara.Notifications;

namespace Sydara.Application.Services.Auth;

/// <summary>
/// Checks the password against the stored hash, opens a sys_AuthSessions row, remembers the login
/// in the desktop settings when asked (or forgets it), then replaces the current principal, which
/// carries the active profile's database as a switch would, and records the sign-in (sys_Notify 1001).
/// </summary>
public sealed class CredentialSignInHandler(
    IAuthUserRepository users,
    IPasswordHasher passwordHasher,
    IAuthSessionStore sessions,
    IAuthPrincipalUpdater principalUpdater,
    DesktopSettingsService? desktopSettings = null,
    IAccessibleDatabaseProvider? databases = null,
    ISysNotifyService? notifications = null) : ICredentialSignInHandler
{
    public async Task<CredentialSignInResult> SignInAsync(string username, string password, bool rememberMe, CancellationToken cancellationToken = default)
    {
        // A blank user name or an empty password is refused without a lookup. The password is
        // checked with IsNullOrEmpty and is never trimmed, so a password of spaces goes on to
        // verification.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return CredentialSignInResult.Fail(CredentialSignInFailureKind.MissingCredentials);

        var user = await users.GetByUsernameAsync(username.Trim(), cancellationToken).ConfigureAwait(false);
        // An unknown user and a wrong password give the same failure kind. A missing hash or salt
        // is passed as an empty string.
        if (user is null || !passwordHasher.Verify(password, user.PasswordHash ?? "", user.PasswordSalt ?? ""))
            return CredentialSignInResult.Fail(CredentialSignInFailureKind.InvalidCredentials);

        var principal = SydaraAuthClaims.CreateCookiePrincipal(user);
        var session = await sessions.CreateAsync(new AuthSessionCreateRequest
        {
            UserKey = SydaraAuthSessionPrincipal.GetUserKey(principal),
            UserId = SydaraAuthSessionPrincipal.GetUserId(principal),
            Username = SydaraAuthSessionPrincipal.GetUsername(principal),
            DisplayName = SydaraAuthSessionPrincipal.GetDisplayName(principal),
            AuthType = principal.Identity?.AuthenticationType ?? "Cookies",
            DatabaseName = SydaraAuthSessionPrincipal.GetDatabaseName(principal),
            UserAgent = "desktop",
            ExpiresAtUtc = AuthSessionRequestBuilder.ResolveExpiresAtUtc()
        }, cancellationToken).ConfigureAwait(false);
        // The session id comes from the stored record, so it can be placed on the principal only
        // after CreateAsync returns.
        principal = SydaraAuthSessionPrincipal.WithSessionId(principal, session.SessionId);
        var active = desktopSettings?.GetActiveMauiProfileName();
        // The profile active in the desktop settings selects, case-insensitively, one of the
        // databases the user may access. With no provider, no active profile or no match, the
        // database selection is not changed.
        var database = databases is null ? null : (await databases.GetForUserAsync(user.UserId, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(d => string.Equals(d.ProfileName, active, StringComparison.OrdinalIgnoreCase));
        if (database is not null)
            principal = principal.WithDatabaseSelection(database.Id, database.DataSource, database.InitialCatalog);

        if (desktopSettings is not null)
        {
            // Remembering stores the user name and the session id; declining only saves the
            // preference as false.
            if (rememberMe)
                desktopSettings.SaveDesktopRememberedLoginSession(user.Username, session.SessionId);
            else
                desktopSettings.SaveDesktopRememberedLoginPreference(false);
        }

        // Reached only if every await above succeeded; an earlier exception leaves the previous
        // principal in place, though a session row may already exist.
        principalUpdater.ReplacePrincipal(principal);
        // Written after the principal switch, so an exception here reaches the caller while the
        // user is already signed in.
        if (notifications is not null)
            await notifications.AddAsync(1001, user.Username, null, $"{user.Username} đăng nhập", user.Username, cancellationToken).ConfigureAwait(false);
        return CredentialSignInResult.Ok();
    }
}
