using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Sydara.Auth;

namespace Sydara.Maui.Auth;

/// <summary>
/// Desktop Google sign-in by handoff: the system browser runs the Google flow on the web host
/// (ExternalLogin:GoogleStartUrl), which opens a session and calls back
/// <c>vn.sydara.app://oauth/callback?username=..&amp;session=..[&amp;returnUrl=..]</c> (or <c>?error=..</c>).
/// The app checks that session and signs the user in with it, as a remembered login is restored.
/// </summary>
public sealed class MauiExternalLoginHandoffService : IExternalLoginHandoffService
{
    /// <summary>
    /// Accepted callback URIs, shared by every instance because TryHandleCallback is static; the
    /// byte value is unused. ConsumeAsync removes a URI, so each callback signs in at most once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> AcceptedCallbacks = new();
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _config;
    private readonly IAuthPrincipalUpdater _principalUpdater;
    private readonly IStringLocalizer<Sydara.Resources.SharedResource> _l;
    private TaskCompletionSource<ExternalLoginResult>? _pending;

    public MauiExternalLoginHandoffService(IServiceScopeFactory scopeFactory, IConfiguration config, IAuthPrincipalUpdater principalUpdater,
        IStringLocalizer<Sydara.Resources.SharedResource> l)
    {
        _l = l;
        _scopeFactory = scopeFactory;
        _config = config;
        _principalUpdater = principalUpdater;
    }

    /// <summary>True for the app's own OAuth callback URI; the URI is then kept for CompleteProtocolCallbackAsync.</summary>
    public static bool TryHandleCallback(Uri uri)
    {
        if (!NativeAuthConstants.IsSupportedRedirectScheme(uri.Scheme) ||
            !string.Equals(uri.Host, "oauth", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.AbsolutePath.TrimEnd('/'), "/callback", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Keyed by the whole absolute URI, so only that exact string is accepted later. The same
        // URI delivered twice before it is consumed still counts once.
        AcceptedCallbacks[uri.AbsoluteUri] = 0;
        return true;
    }

    public async Task<ExternalLoginResult> SignInWithGoogleAsync(CancellationToken cancellationToken = default)
    {
        var startUrl = _config["ExternalLogin:GoogleStartUrl"];
        if (string.IsNullOrWhiteSpace(startUrl))
        {
            return ExternalLoginResult.Fail("Google sign-in is not configured (ExternalLogin:GoogleStartUrl).");
        }

        // Continuations run asynchronously, so TrySetResult in CompleteProtocolCallbackAsync does
        // not run the waiting sign-in inline on the callback's thread.
        var pending = new TaskCompletionSource<ExternalLoginResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A new sign-in cancels any earlier one still waiting. The earlier caller's WaitAsync then
        // throws and returns the "not completed" failure.
        Interlocked.Exchange(ref _pending, pending)?.TrySetCanceled();
        var separator = startUrl.Contains('?') ? '&' : '?';
        await Browser.Default.OpenAsync(
            new Uri($"{startUrl}{separator}returnUrl={Uri.EscapeDataString(NativeAuthConstants.MauiRedirectUri)}"),
            BrowserLaunchMode.External);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Both the five-minute limit and the caller's token end as the same failure. _pending is
        // left set, so a late callback completes a task nobody awaits.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        try
        {
            return await pending.Task.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            return ExternalLoginResult.Fail("Google sign-in was not completed.");
        }
    }

    public async Task<ExternalLoginResult> CompleteProtocolCallbackAsync(Uri uri)
    {
        var result = await ConsumeAsync(uri);
        // The login page shows a failure as it is: the web host's codes (and this check's own) become their messages.
        if (!result.Success && result.Error is { } code)
            result = ExternalLoginResult.Fail(code switch
            {
                "missing" => _l["Login_Error_MissingCredentials"], "invalid" => _l["Login_Error_InvalidSecurityToken"],
                "noemail" => _l["Login_Error_GoogleNoEmail"], "notprovisioned" => _l["Login_Error_GoogleNotProvisioned"], _ => code,
            });
        // A callback that no SignInWithGoogleAsync waits for still signs in; the caller navigates.
        Interlocked.Exchange(ref _pending, null)?.TrySetResult(result);
        return result;
    }

    private async Task<ExternalLoginResult> ConsumeAsync(Uri uri)
    {
        // Consumed before the query is read, so error callbacks are also single use.
        if (!AcceptedCallbacks.TryRemove(uri.AbsoluteUri, out _))
        {
            return ExternalLoginResult.Fail("Unknown or already used sign-in callback.");
        }

        var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
        if (query.TryGetValue("error", out var error) && !string.IsNullOrWhiteSpace(error))
        {
            // The raw code is passed on; CompleteProtocolCallbackAsync shows codes it does not map
            // exactly as they are.
            return ExternalLoginResult.Fail(error.ToString());
        }

        var username = query.TryGetValue("username", out var u) ? u.ToString() : "";
        var sessionId = query.TryGetValue("session", out var s) ? s.ToString() : "";
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(sessionId))
        {
            return ExternalLoginResult.Fail("missing");
        }

        using var scope = _scopeFactory.CreateScope();
        var sessions = scope.ServiceProvider.GetRequiredService<IAuthSessionStore>();
        if (!await sessions.IsActiveAsync(sessionId))
        {
            return ExternalLoginResult.Fail("invalid");
        }

        var user = await scope.ServiceProvider.GetRequiredService<IAuthUserRepository>().GetByUsernameAsync(username);
        if (user is null)
        {
            return ExternalLoginResult.Fail("notprovisioned");
        }

        var principal = SydaraAuthSessionPrincipal.WithSessionId(SydaraAuthClaims.CreateCookiePrincipal(user), sessionId);
        // As the password sign-in: the active profile's database claims, and the sign-in event.
        var active = scope.ServiceProvider.GetService<Sydara.Desktop.DesktopSettingsService>()?.GetActiveMauiProfileName();
        // Matched by profile name, ignoring case. With no active profile or no match, the
        // principal carries no database selection.
        var database = (await scope.ServiceProvider.GetRequiredService<IAccessibleDatabaseProvider>().GetForUserAsync(user.UserId))
            .FirstOrDefault(d => string.Equals(d.ProfileName, active, StringComparison.OrdinalIgnoreCase));
        if (database is not null)
            principal = principal.WithDatabaseSelection(database.Id, database.DataSource, database.InitialCatalog);
        // The user is signed in before the notification is written. If AddAsync throws, the new
        // principal stays in place.
        _principalUpdater.ReplacePrincipal(principal);
        await scope.ServiceProvider.GetRequiredService<Sydara.Notifications.ISysNotifyService>()
            .AddAsync(1001, user.Username, null, $"{user.Username} đăng nhập", user.Username);
        return ExternalLoginResult.Ok(LoginRedirect.GetPostLoginPath(query.TryGetValue("returnUrl", out var r) ? r.ToString() : null));
    }
}
