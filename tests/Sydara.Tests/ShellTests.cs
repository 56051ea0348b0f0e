/*
 * Checks the BlazorRoutes permission check without a browser. Each NavigateAsync call builds a
 * fresh BlazorRoutes and uses reflection to fill its non-public injected properties with fakes for
 * authentication, the group permission map, the menu repository and navigation. It then calls the
 * private HandleNavigateAsync with a NavigationContext built the same way. The recording
 * navigation manager keeps the last URI it was sent, so null means the route passed and a value
 * means a redirect. The menu fake answers for one group, "bh", which holds two items.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Sydara.Components;
using Sydara.Permissions;
using Sydara.Schema;

namespace Sydara.Tests;

/// <summary>The route ACL that BlazorRoutes runs before every navigation, driven without a browser.</summary>
public class ShellTests
{
    /// <summary>
    /// The menu proxy uses both items in its group answer and in its key lookups, so changing a key
    /// changes what every path under "/bh" resolves to.
    /// </summary>
    private static readonly NavMenuItemView HoaDonBan = new("HoaDonBan", "Hóa đơn bán", 1, null, null, null);
    private static readonly NavMenuItemView DonHangBan = new("DonHangBan", "Đơn hàng bán", 2, null, null, null);

    /// <summary>Menu "bh" with two items; what NavMenuRepository answers for it.</summary>
    public class MenuProxy : DispatchProxy
    {
        /// <summary>
        /// Dispatches on the interface method name and throws NotSupportedException for any
        /// repository method not listed here. The group reference answers only for "bh". The group
        /// lookup returns "bh" whatever its argument. The by-path lookup takes the group first and
        /// the item second, so ("bh", "donhangban") gives DonHangBan.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(INavMenuRepository.FindNavMenuGroupReference) => (string)args![0]! == "bh" ? new NavMenuGroupReferenceView("bh", "Bán hàng") : null,
            nameof(INavMenuRepository.FindNavMenuGroup) => new NavMenuGroupView("bh", "Bán hàng", "bh", NavMenuKind.MenuItem, [HoaDonBan, DonHangBan]),
            nameof(INavMenuRepository.FindNavMenuItemReference) => Find((string)args![0]!),
            nameof(INavMenuRepository.FindNavMenuItemReferenceByPath) => (string)args![0]! == "bh" ? Find((string)args[1]!) : null,
            _ => throw new NotSupportedException(method.Name),
        };

        /// <summary>
        /// Ignores case when matching keys, so "hoadonban" finds HoaDonBan; an unknown key yields
        /// null.
        /// </summary>
        private static NavMenuItemReferenceView? Find(string key) =>
            new[] { HoaDonBan, DonHangBan }.Where(i => string.Equals(i.EntityKey, key, StringComparison.OrdinalIgnoreCase))
                .Select(i => new NavMenuItemReferenceView("bh", "Bán hàng", i)).FirstOrDefault();
    }

    /// <summary>
    /// Returns the given group-to-keys map as runtime data; a save call throws, which fails the
    /// test.
    /// </summary>
    private sealed class Acl(Dictionary<int, HashSet<string>> allow) : IGroupAclPermissionStore
    {
        public Task<GroupAclRuntimeData> GetRuntimeDataAsync(CancellationToken cancellationToken = default) => Task.FromResult(new GroupAclRuntimeData(allow));
        public Task SavePermissionsAsync(GroupAclPermissionDocument document, string updatedBy, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private sealed class FixedAuth(ClaimsPrincipal user) : AuthenticationStateProvider
    {
        public override Task<AuthenticationState> GetAuthenticationStateAsync() => Task.FromResult(new AuthenticationState(user));
    }

    private sealed class RecordingNav : NavigationManager
    {
        public string? Target;
        /// <summary>
        /// NavigationManager must be initialized with a base URI before it can be used.
        /// NavigateToCore stores the URI in Target instead of navigating.
        /// </summary>
        public RecordingNav() => Initialize("http://app/", "http://app/");
        protected override void NavigateToCore(string uri, NavigationOptions options) => Target = uri;
    }

    private static ClaimsPrincipal User(params (string Type, string Value)[] claims) =>
        new(new ClaimsIdentity(claims.Select(c => new Claim(c.Type, c.Value)), "test"));

    /// <summary>
    /// Group 2 named "ban hang" is neither of the super-admin forms used below, so its access
    /// depends only on the map.
    /// </summary>
    private static readonly ClaimsPrincipal Seller = User(("UserId", "7"), ("GroupId", "2"), ("GroupName", "ban hang"));

    /// <summary>Runs HandleNavigateAsync for the path; returns where it redirected, or null when it let the route through.</summary>
    private static async Task<string?> NavigateAsync(string path, ClaimsPrincipal user, Dictionary<int, HashSet<string>> allow)
    {
        var routes = new BlazorRoutes();
        var nav = new RecordingNav();
        // Looks up a non-public instance property by name; if the property is renamed, GetProperty
        // returns null and the call throws.
        void Set(string name, object value) =>
            typeof(BlazorRoutes).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(routes, value);
        Set("AuthStateProvider", new FixedAuth(user));
        Set("GroupAclPermissionStore", new Acl(allow));
        Set("NavMenuRepository", DispatchProxy.Create<INavMenuRepository, MenuProxy>());
        Set("Nav", nav);
        // NavigationContext is built through its non-public constructor, with the path and a token
        // that never cancels.
        var context = (NavigationContext)Activator.CreateInstance(typeof(NavigationContext), BindingFlags.NonPublic | BindingFlags.Instance,
            null, [path, CancellationToken.None], null)!;
        // Awaits the Task returned by the private handler, so any redirect is recorded before
        // Target is read.
        await (Task)typeof(BlazorRoutes).GetMethod("HandleNavigateAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(routes, [context])!;
        return nav.Target;
    }

    /// <summary>
    /// For example, Allow(2, "menu:bh/hoadonban") gives group 2 that one key and leaves every other
    /// group out of the map.
    /// </summary>
    private static Dictionary<int, HashSet<string>> Allow(int group, params string[] keys) => new() { [group] = new(keys) };

    [Fact]
    public async Task GroupAllowedOnlyOneItemIsSentToNotFoundForTheOther()
    {
        var allow = Allow(2, "menu:bh/hoadonban");
        Assert.Null(await NavigateAsync("/bh/HoaDonBan", Seller, allow));
        // Extra segments and a query string after the item still match the item's key.
        Assert.Null(await NavigateAsync("/bh/HoaDonBan/edit/5?x=1", Seller, allow));
        Assert.Equal("/not-found", await NavigateAsync("/bh/DonHangBan", Seller, allow));
        // The group page alone opens when one of its items is allowed, and is denied when none is.
        Assert.Null(await NavigateAsync("/bh", Seller, allow));
        // A key allowed only under another group does not open "/bh".
        Assert.Equal("/not-found", await NavigateAsync("/bh", Seller, Allow(2, "menu:dm/hanghoa")));
    }

    [Fact]
    public async Task PermissionOnTheMenuGroupOpensEveryPageUnderIt()
    {
        var allow = Allow(2, "menugroup:bh");
        Assert.Null(await NavigateAsync("/bh/DonHangBan", Seller, allow));
        Assert.Null(await NavigateAsync("/bh", Seller, allow));
    }

    [Fact]
    public async Task GroupMissingFromTheMapIsDeniedButSuperAdminsAndOpenCasesPass()
    {
        // The map holds only group 5, so Seller's group 2 has no entry.
        var otherGroupOnly = Allow(5, "menugroup:bh");
        Assert.Equal("/not-found", await NavigateAsync("/bh/HoaDonBan", Seller, otherGroupOnly));
        // Super-admin by GroupType 3 or by GroupName "admin".
        Assert.Null(await NavigateAsync("/bh/HoaDonBan", User(("GroupId", "2"), ("GroupType", "3")), otherGroupOnly));
        // " Admin " passes, so the group name is matched after trimming and without regard to
        // case.
        Assert.Null(await NavigateAsync("/bh/HoaDonBan", User(("GroupId", "2"), ("GroupName", " Admin ")), otherGroupOnly));
        // An empty permission map allows everything; so do users without a group and signed-out users.
        Assert.Null(await NavigateAsync("/bh/HoaDonBan", Seller, []));
        // Has a UserId but no GroupId claim.
        Assert.Null(await NavigateAsync("/bh/HoaDonBan", User(("UserId", "7")), otherGroupOnly));
        // An identity without an authentication type is signed out.
        Assert.Null(await NavigateAsync("/bh/HoaDonBan", new ClaimsPrincipal(new ClaimsIdentity()), otherGroupOnly));
    }

    [Fact]
    public async Task ExemptPathsAndRoutesOutsideTheMenuAreNotChecked()
    {
        var otherGroupOnly = Allow(5, "menugroup:bh");
        // With Seller denied under "bh", every one of these paths still passes because none is
        // checked.
        foreach (var path in new[] { "/", "/login", "/login/google-popup-complete", "/not-found", "/error", "/_content/x.css", "/settings/company" })
            Assert.Null(await NavigateAsync(path, Seller, otherGroupOnly));
    }
}
