using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Sydara.Auth;

namespace Sydara.Maui.Auth;

/// <summary>
/// The desktop app's one signed-in principal: Blazor's authentication state, the principal updater
/// the sign-in flows call, and the CurrentUser the data layer reads. Registered once as a singleton,
/// so the app's starters and every web view see the same user.
/// </summary>
public sealed class MauiAuthenticationStateProvider : AuthenticationStateProvider, IAuthPrincipalUpdater
{
    private ClaimsPrincipal _currentUser = new(new ClaimsIdentity());

    public ClaimsPrincipal CurrentUser => _currentUser;

    public override Task<AuthenticationState> GetAuthenticationStateAsync() =>
        Task.FromResult(new AuthenticationState(_currentUser));

    public void ReplacePrincipal(ClaimsPrincipal principal)
    {
        _currentUser = principal;
        NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(principal)));
    }
}
