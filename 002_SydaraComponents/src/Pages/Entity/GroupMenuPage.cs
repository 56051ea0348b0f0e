/*
 * Lists the entries of one navigation menu group, chosen by the /{MenuId} route, as a responsive
 * grid of icon-and-link cards. OnParametersSet reloads the items and titles only when MenuId
 * changes, compared case-insensitively. It drops any item whose link can't be derived and records
 * an error when the group isn't found. BuildRenderTree then shows the error, an empty-state note,
 * or the grid. Icon names from the menu data become MudBlazor Material Filled SVG strings through
 * reflection, and the results sit in a static cache shared across instances.
 */
using Sydara.Components.Shared;
using Sydara.Resources;
using Sydara.Schema;
using System.Collections.Concurrent;
using System.Reflection;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Pages.Entity;

/// <summary>Trang chọn nghiệp vụ trong một nhóm menu /{MenuId} (DM, QT, …).</summary>
[Authorize]
[Route("/{MenuId}")]
public class GroupMenuPage : ComponentBase
{
    /// <summary>
    /// Shared by every page instance and thread and keyed case-insensitively by trimmed icon name.
    /// Unknown names are cached as the fallback too, so repeated lookups of the same name skip
    /// reflection.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> IconCache
        = new(StringComparer.OrdinalIgnoreCase);

    [Inject] private INavMenuRepository NavMenuRepository { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Parameter] public string MenuId { get; set; } = "";

    /// <summary>
    /// Holds copies of the group's items with Href filled in. Items without a derivable link are
    /// never added.
    /// </summary>
    private readonly List<NavMenuItemView> _menuItems = new();
    /// <summary>
    /// MenuId of the last load. The case-insensitive comparison means /DM and /dm share one load,
    /// and a group whose contents change is not reread until MenuId differs.
    /// </summary>
    private string? _lastMenuId;
    private string? _error;
    private string _pageTitle = "";
    private string _headerTitle = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _pageTitle);
            title.AddContent(3, " - ");
            title.AddContent(4, L["AppTitle"].Value);
        }));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(6);
        builder.AddComponentParameter(7, "Title", _headerTitle);
        builder.AddComponentParameter(8, "Icon",
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 18h18v-2H3v2zm0-5h18v-2H3v2zm0-7v2h18V6H3z\"/>");
        builder.CloseComponent();

        // The error replaces the grid but the page header above is still rendered.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(9);
            builder.AddComponentParameter(10, "Severity", Severity.Error);
            builder.AddComponentParameter(11, "Dense", true);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(alert => alert.AddContent(13, _error)));
            builder.CloseComponent();
            return;
        }

        // The empty-state note also appears when the group exists but every one of its items was
        // dropped for lacking a link.
        if (_menuItems.Count == 0)
        {
            builder.OpenComponent<MudAlert>(14);
            builder.AddComponentParameter(15, "Severity", Severity.Info);
            builder.AddComponentParameter(16, "Dense", true);
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(alert => alert.AddContent(18, L["NoData"].Value)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(19);
        builder.AddComponentParameter(20, "Class", "pa-3");
        builder.AddComponentParameter(21, "Outlined", true);
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudGrid>(23);
            paper.AddComponentParameter(24, "Spacing", 2);
            paper.AddAttribute(25, "ChildContent", (RenderFragment)(grid =>
            {
                foreach (var item in _menuItems)
                {
                    // Out of MudGrid's 12 columns, these sizes give 1 card per row on xs, 2 on sm
                    // (12/6), 3 on md (12/4) and 4 on lg (12/3).
                    grid.OpenComponent<MudItem>(26);
                    grid.AddComponentParameter(27, "xs", 12);
                    grid.AddComponentParameter(28, "sm", 6);
                    grid.AddComponentParameter(29, "md", 4);
                    grid.AddComponentParameter(30, "lg", 3);
                    grid.AddAttribute(31, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenComponent<MudPaper>(32);
                        cell.AddComponentParameter(33, "Class", "pa-3 d-flex align-center");
                        cell.AddComponentParameter(34, "Outlined", true);
                        cell.AddAttribute(35, "ChildContent", (RenderFragment)(card =>
                        {
                            card.OpenComponent<MudIcon>(36);
                            card.AddComponentParameter(37, "Icon", ResolveIcon(item.Icon));
                            card.AddComponentParameter(38, "Class", "me-2");
                            card.CloseComponent();

                            card.OpenComponent<MudLink>(40);
                            card.AddComponentParameter(41, "Href", item.Href);
                            card.AddAttribute(42, "ChildContent", (RenderFragment)(link => link.AddContent(43, item.Title)));
                            card.CloseComponent();
                        }));
                        cell.CloseComponent();
                    }));
                    grid.CloseComponent();
                }
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // A blank MenuId leaves the previously loaded items, error and titles untouched.
        if (string.IsNullOrWhiteSpace(MenuId)) return;
        if (string.Equals(_lastMenuId, MenuId, StringComparison.OrdinalIgnoreCase)) return;
        _lastMenuId = MenuId;

        // Stale items and errors from the previous group are cleared before the new lookup, so a
        // missing group shows no old cards.
        _menuItems.Clear();
        _error = null;

        var group = NavMenuRepository.FindNavMenuGroup(MenuId);
        if (group == null)
        {
            // The header and tab title fall back to the raw MenuId.
            _error = L["Không tìm thấy nhóm menu"];
            _headerTitle = MenuId;
            _pageTitle = _headerTitle;
            return;
        }

        foreach (var it in group.Items)
        {
            // The with-expression copies the record with the derived Href, leaving the group's own
            // item unchanged.
            var href = ResolveItemHref(group, it);
            if (!string.IsNullOrWhiteSpace(href))
                _menuItems.Add(it with { Href = href });
        }

        // Prefer schema title; else RESX Menu.{MenuId}.
        var menuResKey = "Menu." + MenuId;
        // For example, with MenuId "dm" and a blank group title, the title comes from resource key
        // "Menu.dm".
        var menuTitle = string.IsNullOrWhiteSpace(group.Title)
            ? L[menuResKey].Value
            : group.Title;
        _headerTitle = menuTitle;
        _pageTitle = menuTitle;
    }

    /// <summary>Returns a valid MudBlazor icon for <paramref name="iconName"/>, cached per icon name.</summary>
    private static string ResolveIcon(string? iconName)
    {
        // Default SVG returned for blank names and for names that match no Material Filled field.
        const string fallback = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M21,8H3V4h18V8z M21,10H3v4h18V10z M21,16H3v4h18V16z\"/>";
        if (string.IsNullOrWhiteSpace(iconName)) return fallback;
        // Trimming makes " Home " and "Home" share a cache entry.
        var key = iconName.Trim();
        if (IconCache.TryGetValue(key, out var cached)) return cached;

        // MudBlazor.Icons.Material.Filled – static string fields.
        var field = typeof(Icons.Material.Filled)
            .GetField(key, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);

        // The IgnoreCase binding flag lets a name that differs only in letter case still match.
        // Only static string fields qualify; any other match falls through to the fallback.
        if (field != null && field.FieldType == typeof(string))
        {
            var value = field.GetValue(null) as string;
            if (!string.IsNullOrWhiteSpace(value))
            {
                IconCache[key] = value;
                return value;
            }
        }

        // The miss is cached, so an unknown name costs one reflection lookup rather than one per
        // render.
        IconCache[key] = fallback;
        return fallback;
    }

    private string? ResolveItemHref(NavMenuGroupView group, NavMenuItemView item)
    {
        // JSON explicit href wins.
        if (!string.IsNullOrWhiteSpace(item.Href)) return item.Href;

        // /{MenuId} group (kind=group or dm): always use the current MenuId prefix.
        if (string.IsNullOrWhiteSpace(MenuId)) return null;
        // Returning null removes the item from the page. That happens when there is no explicit
        // href and either MenuId or the item's EntityKey is blank.
        if (string.IsNullOrWhiteSpace(item.EntityKey)) return null;

        // For example, MenuId "qt" and EntityKey "abc" in a Group or Dm group give "/qt/abc". Any
        // other group kind yields null.
        return group.Kind switch
        {
            NavMenuKind.Group or NavMenuKind.Dm => $"/{MenuId}/{item.EntityKey}",
            _ => null,
        };
    }
}
