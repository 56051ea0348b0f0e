using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Sydara.Resources;

namespace Sydara.Components.Auth;

/// <summary>
/// Reusable helper component to trigger a forced navigation from protected pages
/// back to the login page.
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    protected override void OnInitialized()
    {
        // A base-relative path is empty at the app root, so "/" is used. For example, "orders/5"
        // becomes "/orders/5", which is escaped to "%2Forders%2F5".
        var relative = Nav.ToBaseRelativePath(Nav.Uri);
        var returnUrl = string.IsNullOrWhiteSpace(relative) ? "/" : "/" + relative;
        // forceLoad makes a full browser request, so the login page is served fresh by the server
        // rather than through client-side routing.
        Nav.NavigateTo("/login?returnUrl=" + Uri.EscapeDataString(returnUrl), forceLoad: true);
    }
}
