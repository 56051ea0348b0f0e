/*
 * Builds a MudBlazor breadcrumb trail from the browser's current path and rebuilds it whenever the
 * location changes. OnInitializedAsync subscribes a handler to NavigationManager.LocationChanged
 * and runs the first build, and Dispose removes that same handler. Each build tries the nav menu
 * repository for group/item routes first, then a fixed settings entry, then master-detail routes
 * whose first segment MasterDetailNav.IsPrefix accepts, and otherwise falls back to a lone
 * Dashboard crumb. The result goes into _items, which the render tree hands to MudBreadcrumbs, and
 * a re-render is requested through InvokeAsync.
 */
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Resources;

namespace Sydara.Components.Shared;

/// <summary>
/// Breadcrumb built from the current URL. <c>Dashboard</c> is always first (link home). Menu pages resolve from the
/// nav menu items; master-detail pages use <c>/{prefix}/{entityKey}</c> with the entity schema title.
/// </summary>
public class AppBreadcrumbs : ComponentBase, IDisposable
{
    /// <summary>
    /// Holds the exact delegate that was added, so Dispose can remove it; a fresh lambda would not
    /// match the subscription.
    /// </summary>
    private System.EventHandler<LocationChangedEventArgs>? _locationChangedHandler;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private INavMenuRepository NavMenuRepository { get; set; } = default!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Starts as an empty list, so a render that happens before the first build finishes shows no
    /// crumbs instead of failing on null.
    /// </summary>
    private IReadOnlyList<BreadcrumbItem> _items = Array.Empty<BreadcrumbItem>();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBreadcrumbs>(0);
        __builder.AddComponentParameter(1, nameof(MudBreadcrumbs.Items), _items);
        __builder.AddComponentParameter(2, nameof(MudBreadcrumbs.Class), "app-breadcrumbs");
        __builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The returned task is discarded, so the event handler does not wait for the rebuild to
        // finish.
        _locationChangedHandler = (_, __) => _ = BuildAsync();
        Nav.LocationChanged += _locationChangedHandler;

        await BuildAsync();
    }

    /// <summary>
    /// Breadcrumb shape from the current path; menu from the nav menu items and
    /// entity titles via <see cref="ISchemaMenuRepository"/> when possible.
    /// </summary>
    private async Task BuildAsync()
    {
        // AbsolutePath excludes query and fragment, and the trailing slash is trimmed: "/orders/"
        // becomes "/orders", while "/" trims to empty and is reset to "/".
        var uri = new Uri(Nav.Uri);
        var path = uri.AbsolutePath.TrimEnd('/');
        if (string.IsNullOrEmpty(path))
            path = "/";

        var cur = path.TrimEnd('/');
        if (string.IsNullOrEmpty(cur))
            cur = "/";

        try
        {
            // The third BreadcrumbItem argument is true only for the crumb of the current page,
            // which shows it as not clickable; on the root page Dashboard itself is that crumb.
            if (path == "/")
            {
                _items = new[]
                {
                    new BreadcrumbItem("Dashboard", "/", true)
                };
            }
            else
            {
                var fromMenu = await TryBuildFromNavMenuAsync(cur);
                if (fromMenu != null)
                {
                    _items = fromMenu;
                    // A menu match returns early, so it has to request its own re-render here
                    // instead of reaching the shared one at the end.
                    await InvokeAsync(StateHasChanged);
                    return;
                }

                // For example, "/md/Order%20Line/edit/42" splits into "md", "Order%20Line", "edit"
                // and "42", and the second segment is decoded to "Order Line" below.
                var segs = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (segs.Length >= 2 && MasterDetailNav.IsPrefix(segs[0]))
                {
                    var prefix = segs[0];
                    var decodedEntity = Uri.UnescapeDataString(segs[1]);
                    var entityTitle = decodedEntity;
                    // Any exception from the schema lookup leaves the decoded key as the displayed
                    // title.
                    try
                    {
                        var e = await SchemaMenuRepository.ResolveEntitySchemaAsync(decodedEntity, CancellationToken.None);
                        entityTitle = e.Title;
                    }
                    catch
                    {
                        /* keep raw key */
                    }

                    // A bare "/{prefix}/{entity}" list page gives two crumbs, with the entity as
                    // the current one.
                    if (segs.Length == 2)
                    {
                        _items = new BreadcrumbItem[]
                        {
                            new("Dashboard", "/", false),
                            new(entityTitle, $"/{prefix}/{Uri.EscapeDataString(decodedEntity)}", true)
                        };
                    }
                    else
                    {
                        var thirdRaw = segs[2];
                        var isEdit = thirdRaw.Equals("edit", StringComparison.OrdinalIgnoreCase);
                        var isNew = thirdRaw.Equals("new", StringComparison.OrdinalIgnoreCase);
                        // Edit needs a record id in the fourth segment; "/edit" without an id is
                        // neither edit nor new and falls to the Dashboard-only branch.
                        if (isEdit && segs.Length >= 4)
                        {
                            _items = new BreadcrumbItem[]
                            {
                                new("Dashboard", "/", false),
                                new(entityTitle, $"/{prefix}/{Uri.EscapeDataString(decodedEntity)}", false),
                                new("Edit", $"/{prefix}/{Uri.EscapeDataString(decodedEntity)}/edit/{Uri.EscapeDataString(Uri.UnescapeDataString(segs[3]))}", true)
                            };
                        }
                        else if (isNew)
                        {
                            _items = new BreadcrumbItem[]
                            {
                                new("Dashboard", "/", false),
                                new(entityTitle, $"/{prefix}/{Uri.EscapeDataString(decodedEntity)}", false),
                                new("Create", $"/{prefix}/{Uri.EscapeDataString(decodedEntity)}/new", true)
                            };
                        }
                        else
                        {
                            // Any other third segment, such as a record id, gets only the
                            // Dashboard crumb.
                            _items = new[]
                            {
                                new BreadcrumbItem("Dashboard", "/", false)
                            };
                        }
                    }
                }
                else
                {
                    _items = new[]
                    {
                        new BreadcrumbItem("Dashboard", "/", false)
                    };
                }
            }
        }
        catch
        {
            // Any exception from the menu lookup or the crumb building collapses the trail to a
            // Dashboard crumb.
            _items = new[] { new BreadcrumbItem("Dashboard", "/", false) };
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns null when neither a menu item nor the settings page matches, which tells BuildAsync
    /// to try master-detail routing next.
    /// </summary>
    private async Task<IReadOnlyList<BreadcrumbItem>?> TryBuildFromNavMenuAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var fromSegments = TryBuildFromNavMenuBySegments(path);
        if (fromSegments != null)
            return fromSegments;

        // The settings label comes from the resource key "Menu.settings" when present, otherwise
        // "Settings".
        if (path.Equals("/settings", StringComparison.OrdinalIgnoreCase))
        {
            return new[]
            {
                new BreadcrumbItem("Dashboard", "/", false),
                new BreadcrumbItem(ResolveI18nOrRaw("Menu.settings", "Settings"), "/settings", true)
            };
        }

        return null;
    }

    /// <summary>
    /// Resolves breadcrumb from the nav menu items when URL is <c>/{groupId}/{navEntityKey}</c>.
    /// </summary>
    private IReadOnlyList<BreadcrumbItem>? TryBuildFromNavMenuBySegments(string path)
    {
        // TrimEntries together with RemoveEmptyEntries also drops segments that are only
        // whitespace.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
            return null;

        var routeGroup = parts[0].Trim();
        var routeSegment = Uri.UnescapeDataString(parts[1]).Trim();
        if (routeGroup.Length == 0 || routeSegment.Length == 0)
            return null;

        // The first lookup uses only the item key and is accepted only when its group equals the
        // first URL segment; otherwise the group and segment are looked up together.
        var match = NavMenuRepository.FindNavMenuItemReference(routeSegment, null);
        if (match == null || !string.Equals(match.GroupId, routeGroup, StringComparison.OrdinalIgnoreCase))
        {
            match = NavMenuRepository.FindNavMenuItemReferenceByPath(routeGroup, routeSegment);
            if (match == null)
                return null;
        }

        // Wraps the single matched item in a group view so the href and title helpers, which take
        // a group, can be reused.
        var syntheticGroup = new NavMenuGroupView(
            match.GroupId,
            match.GroupTitle,
            match.GroupId,
            NavMenuKind.Managed,
            new[] { match.Item });

        var href = ResolveNavHref(syntheticGroup, match.Item);
        if (href == null)
            return null;

        var groupLabel = ResolveNavGroupTitle(syntheticGroup);
        var itemLabel = ResolveNavItemTitle(syntheticGroup, match.Item);

        // If the item's href is "/{groupId}", the item is the group's landing page and the group
        // crumb is left out: href "/sales" gives Dashboard > item, while "/sales/orders" gives
        // Dashboard > group > item.
        var rootDashboardHref = "/" + syntheticGroup.Id.Trim();
        if (string.Equals(rootDashboardHref, href, StringComparison.OrdinalIgnoreCase))
        {
            return new[]
            {
                new BreadcrumbItem("Dashboard", "/", false),
                new BreadcrumbItem(itemLabel, href, true)
            };
        }

        return new[]
        {
            new BreadcrumbItem("Dashboard", "/", false),
            new BreadcrumbItem(groupLabel, rootDashboardHref, false),
            new BreadcrumbItem(itemLabel, href, true)
        };
    }

    private string ResolveNavGroupTitle(NavMenuGroupView g) =>
        ResolveI18nOrRaw($"Menu.{g.Id}", g.Title);

    /// <summary>
    /// Tries the key "Menu.{group}.{entityKey}" first, then the item title used as a resource key
    /// itself, and finally the raw title.
    /// </summary>
    private string ResolveNavItemTitle(NavMenuGroupView g, NavMenuItemView item) =>
        ResolveI18nOrRaw(
            $"Menu.{g.Id}.{item.EntityKey}",
            ResolveI18nOrRaw(item.Title, item.Title));

    /// <summary>If resx has the key, use that; else use the stored title.</summary>
    private string ResolveI18nOrRaw(string key, string fallback)
    {
        var s = L[key];
        // ResourceNotFound is set when the localizer has no entry for the key, in which case the
        // stored fallback is returned.
        return s.ResourceNotFound ? fallback : s.Value;
    }

    private static string? ResolveNavHref(NavMenuGroupView g, NavMenuItemView item)
    {
        // An explicit Href wins and is given a leading slash if it lacks one, so "orders/list"
        // becomes "/orders/list".
        if (!string.IsNullOrWhiteSpace(item.Href))
        {
            var t = item.Href.Trim();
            if (t.Length == 0) return null;
            return t.StartsWith('/') ? t : ("/" + t);
        }

        // Without an Href the route is "/{group}/{escaped entity key}", the same shape that
        // TryBuildFromNavMenuBySegments parses.
        var group = g.Id.Trim();
        return "/" + group + "/" + Uri.EscapeDataString(item.EntityKey);
    }

    public void Dispose()
    {
        // The handler is null if initialization never ran, and then there is nothing to
        // unsubscribe.
        if (_locationChangedHandler != null)
            Nav.LocationChanged -= _locationChangedHandler;
    }
}
