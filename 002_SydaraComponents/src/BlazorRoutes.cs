/*
 * Builds the app's root render tree, which nests the router inside cascading authentication state
 * and an error boundary, and checks a group-based menu access list before each navigation. Before
 * a route renders, HandleNavigateAsync normalizes the path and resolves it to a nav-menu group and
 * optional item through the menu repository. It then looks up normalized permission keys in the
 * allow set that the permission store holds for the user's GroupId claim. A denied user is sent to
 * /not-found. Paths that are skipped or cannot be resolved, along with unauthenticated users and
 * super admins, pass through without a redirect.
 */
using Sydara.Components.Auth;
using Sydara.Components.Layout;
using Sydara.Permissions;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using NavigationContext = Microsoft.AspNetCore.Components.Routing.NavigationContext;

namespace Sydara.Components;

public class BlazorRoutes : ComponentBase
{
    /// <summary>
    /// Each frame carries a constant sequence number (0 to 38) that the renderer uses to diff trees
    /// between renders. A new frame needs its own unique number placed in source order, not a
    /// renumbering of the existing frames.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<CascadingAuthenticationState>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<ErrorBoundary>(2);
            __builder2.AddAttribute(3, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<Router>(4);
                __builder3.AddComponentParameter(5, "AppAssembly", typeof(BlazorRoutes).Assembly);
                // AdditionalAssemblies lets the Router find routable components outside this
                // assembly as well as in it.
                __builder3.AddComponentParameter(6, "AdditionalAssemblies", AdditionalAssemblies);
                // The Router awaits OnNavigateAsync before rendering the new route, so a redirect
                // issued by the ACL check happens before the denied page appears.
                __builder3.AddComponentParameter(7, "OnNavigateAsync", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<NavigationContext>((object)this, this.HandleNavigateAsync));
                __builder3.AddAttribute(8, "Found", (RenderFragment<RouteData>)((routeData) => new RenderFragment((__builder4) =>
                {
                    __builder4.OpenComponent<AuthorizeRouteView>(9);
                    __builder4.AddComponentParameter(10, "RouteData", routeData);
                    __builder4.AddComponentParameter(11, "DefaultLayout", typeof(MainLayout));
                    // AuthorizeRouteView renders this only when the route's own authorization
                    // requirements fail, and it sends the user to the login flow. The menu ACL
                    // below is a separate check.
                    __builder4.AddAttribute(12, "NotAuthorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => new RenderFragment((__builder5) =>
                    {
                        __builder5.OpenComponent<RedirectToLogin>(13);
                        __builder5.CloseComponent();
                    })));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(14, "\r\n                    ");
                    // After each navigation, focus moves to the page's first h1 element.
                    __builder4.OpenComponent<FocusOnNavigate>(15);
                    __builder4.AddComponentParameter(16, "RouteData", routeData);
                    __builder4.AddComponentParameter(17, "Selector", "h1");
                    __builder4.CloseComponent();
                })));
                __builder3.CloseComponent();
            }));
            // Shown when an exception escapes the routed content. LayoutView wraps it in
            // MainLayout so the error page keeps the normal shell, and the button links back to
            // "/".
            __builder2.AddAttribute(18, "ErrorContent", (RenderFragment<Exception>)((context) => new RenderFragment((__builder3) =>
            {
                __builder3.OpenComponent<LayoutView>(19);
                __builder3.AddComponentParameter(20, "Layout", typeof(MainLayout));
                __builder3.AddAttribute(21, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<MudContainer>(22);
                    __builder4.AddComponentParameter(23, "MaxWidth", MaxWidth.Medium);
                    __builder4.AddComponentParameter(24, "Class", "mt-10");
                    __builder4.AddAttribute(25, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.OpenComponent<MudAlert>(26);
                        __builder5.AddComponentParameter(27, "Severity", Severity.Error);
                        __builder5.AddComponentParameter(28, "Dense", true);
                        __builder5.AddAttribute(29, "ChildContent", (RenderFragment)((__builder6) =>
                        {
                            __builder6.AddMarkupContent(30, "\r\n                        An unexpected error occurred. Please reload the page.\r\n                    ");
                        }));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(31, "\r\n                    ");
                        __builder5.OpenComponent<MudButton>(32);
                        __builder5.AddComponentParameter(33, "Variant", Variant.Filled);
                        __builder5.AddComponentParameter(34, "Color", Color.Primary);
                        __builder5.AddComponentParameter(35, "Href", "/");
                        __builder5.AddComponentParameter(36, "Class", "mt-4");
                        __builder5.AddAttribute(37, "ChildContent", (RenderFragment)((__builder6) =>
                        {
                            __builder6.AddMarkupContent(38, "\r\n                        Back to dashboard\r\n                    ");
                        }));
                        __builder5.CloseComponent();
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            })));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    [Inject]
    private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;

    [Inject]
    private IGroupAclPermissionStore GroupAclPermissionStore { get; set; } = default!;

    [Inject]
    private INavMenuRepository NavMenuRepository { get; set; } = default!;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Parameter]
    public IEnumerable<System.Reflection.Assembly> AdditionalAssemblies { get; set; } = default!;

    /// <summary>
    /// Returning without a redirect lets navigation proceed. Access is allowed by a group-level
    /// key, an item-level key, or a fallback key built from the route path. Every other resolved
    /// case ends in RedirectDenied.
    /// </summary>
    private async Task HandleNavigateAsync(NavigationContext context)
    {
        // For example, " /Reports/Daily?x=1 " becomes "reports/daily". Later checks and the
        // fallback prefix comparison rely on this lowercase, slash-trimmed form.
        var path = NormalizePath(context.Path);
        if (ShouldSkipAcl(path))
        {
            return;
        }

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        // Unauthenticated users are left to AuthorizeRouteView and RedirectToLogin.
        if (user.Identity is not { IsAuthenticated: true })
        {
            return;
        }

        if (IsSuperAdmin(user))
        {
            return;
        }

        // Paths that map to no menu entry are outside this access list and are allowed.
        var match = TryResolveRouteMatch(path);
        if (match is null)
        {
            return;
        }

        // A missing, non-numeric, zero or negative GroupId claim skips the check.
        if (!int.TryParse(user.FindFirst("GroupId")?.Value, out var groupId) || groupId <= 0)
        {
            return;
        }

        // The request's cancellation token is passed through, so a newer navigation can cancel the
        // permission load.
        var runtime = await GroupAclPermissionStore.GetRuntimeDataAsync(context.CancellationToken);
        // If no group has any permissions loaded at all, access is not restricted.
        if (runtime.GroupPermissionAllowSet.Count == 0)
        {
            return;
        }

        // The allow set exists but holds no entry for this user's group, so the user is denied.
        if (!runtime.GroupPermissionAllowSet.TryGetValue(groupId, out var allowSet))
        {
            if (IsSuperAdmin(user))
            {
                return;
            }

            RedirectDenied(path);
            return;
        }

        // A group-level key grants every item in that menu group.
        var groupKey = GroupAclPermissionKeys.Normalize(GroupAclPermissionKeys.BuildMenuGroupKey(match.Value.Group.Id));
        if (allowSet.Contains(groupKey))
        {
            return;
        }

        // A single-segment path such as /my-menu resolved to a group with no item. Access is then
        // granted when the group contains any item the user may see.
        if (match.Value.Item is null)
        {
            if (!match.Value.Group.Items.Any(item =>
                    allowSet.Contains(
                        GroupAclPermissionKeys.Normalize(
                            GroupAclPermissionKeys.BuildMenuKeyForNavItem(match.Value.Group.Id, item)))))
            {
                RedirectDenied(path);
            }

            return;
        }

        // The item-level key is built from the group id and the matched item, then normalized the
        // same way as the stored keys.
        var navKey = GroupAclPermissionKeys.Normalize(
            GroupAclPermissionKeys.BuildMenuKeyForNavItem(match.Value.Group.Id, match.Value.Item));
        if (allowSet.Contains(navKey))
        {
            return;
        }

        // As a last resort, the route path itself is checked as a key, for items whose stored key
        // does not match the one built from the nav item.
        foreach (var fallback in BuildFallbackRouteKeys(match.Value.Group.Id, path))
        {
            if (allowSet.Contains(fallback))
            {
                return;
            }
        }

        RedirectDenied(path);
    }

    /// <summary>
    /// Skipping the redirect when already on not-found prevents a navigation loop. replace: true
    /// overwrites the denied entry in browser history, so Back does not return to it.
    /// </summary>
    private void RedirectDenied(string normalizedPath)
    {
        if (string.Equals(normalizedPath, "not-found", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Nav.NavigateTo("/not-found", forceLoad: false, replace: true);
    }

    private (NavMenuGroupView Group, NavMenuItemView? Item)? TryResolveRouteMatch(string normalizedPath)
    {
        return TryResolveRouteMatchFromSegments(normalizedPath);
    }

    /// <summary>
    /// Only the first two path segments are used. "reports" resolves to a group with all of its
    /// items, while "reports/daily/x" resolves to the item "daily" in group "reports".
    /// </summary>
    private (NavMenuGroupView Group, NavMenuItemView? Item)? TryResolveRouteMatchFromSegments(string normalizedPath)
    {
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return null;
        }

        // The path is already lowercased, so repository lookups receive lowercase tokens.
        var segments = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length == 0)
        {
            return null;
        }

        var first = segments[0].Trim();
        if (first.Length == 0)
        {
            return null;
        }

        if (segments.Length == 1)
        {
            // Resolve by group segment only (e.g. /my-menu).
            var group = NavMenuRepository.FindNavMenuGroupReference(first);
            if (group is null)
            {
                return null;
            }

            var groupView = new NavMenuGroupView(
                group.GroupId,
                group.GroupTitle,
                group.GroupId,
                NavMenuKind.MenuItem,
                NavMenuRepository.FindNavMenuGroup(group.GroupId).Items);
            return (groupView, null);
        }

        // The item token is URL-decoded, so "my%20item" becomes "my item".
        var itemIdToken = Uri.UnescapeDataString(segments[1]).Trim();
        if (itemIdToken.Length == 0)
        {
            return null;
        }

        // The item is first looked up by its id alone. The match is kept only if its group equals
        // the first segment, ignoring case; otherwise the lookup is retried by group and token
        // together.
        var reference = NavMenuRepository.FindNavMenuItemReference(itemIdToken, null);
        if (reference is null || !string.Equals(reference.GroupId, first, StringComparison.OrdinalIgnoreCase))
        {
            reference = NavMenuRepository.FindNavMenuItemReferenceByPath(first, itemIdToken);
            if (reference is null)
            {
                return null;
            }
        }

        // For an item match, the group view holds just that one item.
        var itemGroupView = new NavMenuGroupView(
            reference.GroupId,
            reference.GroupTitle,
            reference.GroupId,
            NavMenuKind.MenuItem,
            [reference.Item]);
        return (itemGroupView, reference.Item);
    }

    /// <summary>
    /// Exempts the root path, the login, not-found and error pages, and static or framework asset
    /// paths from the ACL. All comparisons are case-insensitive, and prefixes such as "css/" match
    /// only on whole folder segments.
    /// </summary>
    private static bool ShouldSkipAcl(string normalizedPath)
        => normalizedPath.Length == 0 ||
           normalizedPath.Equals("login", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.StartsWith("login/", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.Equals("not-found", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.Equals("error", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.StartsWith("_framework/", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.StartsWith("_content/", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.StartsWith("css/", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.StartsWith("js/", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.StartsWith("images/", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.StartsWith("img/", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.StartsWith("fonts/", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.StartsWith("icons/", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.StartsWith("lib/", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.Equals("favicon.ico", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.Equals("manifest.webmanifest", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.Equals("service-worker.js", StringComparison.OrdinalIgnoreCase) ||
           normalizedPath.Equals("service-worker.published.js", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whitespace, null or empty input yields "". Only the query string is removed before the
    /// surrounding slashes are trimmed and the result is lowercased.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        var p = path.Trim();
        var q = p.IndexOf('?');
        if (q >= 0)
        {
            p = p[..q];
        }

        return p.Trim('/').ToLowerInvariant();
    }

    /// <summary>
    /// For menuId "Reports" and path "reports/daily/x", the prefix is "reports/" and the segment is
    /// "daily/x". The result is one key, BuildMenuKey("Reports", "daily/x"), normalized. An ordinal
    /// comparison is enough here because both sides are already lowercase.
    /// </summary>
    private static IReadOnlyList<string> BuildFallbackRouteKeys(string menuId, string normalizedRoutePath)
    {
        if (string.IsNullOrWhiteSpace(menuId) || string.IsNullOrWhiteSpace(normalizedRoutePath))
        {
            return Array.Empty<string>();
        }

        var prefix = menuId.Trim().ToLowerInvariant() + "/";
        // A path that does not start with the group id yields no fallback keys, so the caller
        // denies access.
        if (!normalizedRoutePath.StartsWith(prefix, StringComparison.Ordinal))
        {
            return Array.Empty<string>();
        }

        var segment = normalizedRoutePath[prefix.Length..];
        if (string.IsNullOrWhiteSpace(segment))
        {
            return Array.Empty<string>();
        }

        var keys = new List<string>(2);
        keys.Add(GroupAclPermissionKeys.Normalize(GroupAclPermissionKeys.BuildMenuKey(menuId, segment)));
        return keys;
    }

    /// <summary>
    /// A user counts as a super admin when the GroupType claim parses to 3, or when the GroupName
    /// claim, trimmed, equals "admin" ignoring case.
    /// </summary>
    private static bool IsSuperAdmin(System.Security.Claims.ClaimsPrincipal user)
    {
        if (int.TryParse(user.FindFirst("GroupType")?.Value, out var gt)
            && gt == 3)
        {
            return true;
        }

        var groupName = user.FindFirst("GroupName")?.Value;
        return string.Equals(groupName?.Trim(), "admin", StringComparison.OrdinalIgnoreCase);
    }
}
