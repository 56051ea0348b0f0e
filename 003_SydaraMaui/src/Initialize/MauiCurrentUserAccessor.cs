/*
 * Supplies the app's current user by reading the principal from the MAUI authentication state
 * provider on each access.
 */
namespace Sydara.Maui.Initialize;

public sealed class MauiCurrentUserAccessor : Sydara.Initialize.ICurrentUserAccessor
{
    private Sydara.Maui.Auth.MauiAuthenticationStateProvider _authState;

    public MauiCurrentUserAccessor(Sydara.Maui.Auth.MauiAuthenticationStateProvider authState)
    {
        _authState = authState;
    }

    public System.Security.Claims.ClaimsPrincipal User => _authState.CurrentUser;
}
