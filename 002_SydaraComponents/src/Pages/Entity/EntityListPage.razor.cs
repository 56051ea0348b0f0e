/*
 * Picks which list component to show for a menu entry and entity key. OnParametersSetAsync takes
 * the key from either route and may replace it, plus a fixed filter, through a nav-menu link
 * alias. It then sets a localized fallback title and resolves the schema to read its title and
 * ListType. BuildRenderTree reads the resulting key, filter and mode: SelectableEditList in edit
 * mode for "listedit", ReportList for "report", and EntityList otherwise.
 */
using Sydara.Resources;
using Sydara.Services;
using Sydara.Components.Views.ListView;
using Sydara.Schema;
using Sydara.Components.Views.MasterView;
using Sydara.Components.Views.ReportView;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Pages.Entity;

/// <summary>
/// Một thực thể (bảng / view) hiển thị dạng danh sách, danh sách sửa hoặc báo cáo tùy theo ListType của hồ sơ.
/// </summary>
[Authorize]
[Route("/{MenuId}/{EntityKey}")]
[Route("/{MenuId}/split/{Key}")]
public class EntityListPage : ComponentBase
{
    private enum PageViewMode
    {
        EntityList,
        ListEdit,
        Report
    }

    [Parameter] public string MenuId { get; set; } = "";
    [Parameter] public string EntityKey { get; set; } = "";
    [Parameter] public string Key { get; set; } = "";
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = null!;
    [Inject] private NavMenuProvider NavMenuProvider { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    /// <summary>
    /// Key actually rendered: either the trimmed route key or the EntityKey of a matching alias.
    /// </summary>
    private string _effectiveEntityKey = "";
    /// <summary>
    /// Filter from a matching alias; it is reset on every parameter set so it does not carry over
    /// to another menu entry.
    /// </summary>
    private string? _fixedFilter;
    private string _pageTitle = "";
    private PageViewMode _viewMode = PageViewMode.EntityList;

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

        if (_viewMode == PageViewMode.ListEdit)
        {
            builder.OpenComponent<SelectableEditList>(5);
            builder.AddComponentParameter(6, "EntityKey", _effectiveEntityKey);
            builder.AddComponentParameter(7, "EditMode", true);
            builder.AddComponentParameter(8, "FixedFilter", _fixedFilter);
            builder.CloseComponent();
            return;
        }

        if (_viewMode == PageViewMode.Report)
        {
            builder.OpenComponent<ReportList>(9);
            builder.AddComponentParameter(10, "EntityKey", _effectiveEntityKey);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntityList>(11);
        builder.AddComponentParameter(12, "EntityKey", _effectiveEntityKey);
        // The menu id is passed as the route prefix for EntityList's master-detail links.
        builder.AddComponentParameter(13, "MasterDetailRoutePrefix", MenuId);
        builder.AddComponentParameter(14, "FixedFilter", _fixedFilter);
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();

        // The first route fills EntityKey and the split route fills Key; EntityKey wins when both
        // are set. With neither set, the previous key, title and mode stay in place.
        var fromRoute = !string.IsNullOrWhiteSpace(EntityKey) ? EntityKey : Key;
        if (string.IsNullOrWhiteSpace(fromRoute))
            return;

        _effectiveEntityKey = fromRoute.Trim();
        NavMenuLinkAliasView? alias = null;
        _fixedFilter = null;
        var remainder = ResolveRouteTail(MenuId);
        // && binds tighter than ||, so the lookup first tries the whole path after the menu
        // segment (e.g. "split/Orders") and then the route key alone. A match counts only when its
        // EntityKey is non-blank.
        if ((!string.IsNullOrWhiteSpace(remainder)
                && NavMenuProvider.TryResolveLinkAlias(MenuId, remainder, out alias)
                || NavMenuProvider.TryResolveLinkAlias(MenuId, fromRoute, out alias))
            && alias is not null
            && !string.IsNullOrWhiteSpace(alias.EntityKey))
        {
            _effectiveEntityKey = alias.EntityKey;
            _fixedFilter = alias.FixedFilter;
        }
        // The resource named "<key>_Title" is the title unless the schema supplies a non-blank
        // one.
        _pageTitle = L[$"{_effectiveEntityKey}_Title"];
        _viewMode = PageViewMode.EntityList;

        try
        {
            var schema = await ResolveEntitySchemaAsync(_effectiveEntityKey);
            if (!string.IsNullOrWhiteSpace(schema.Title))
                _pageTitle = schema.Title;

            // ListType is trimmed and lowercased, so " ListEdit " selects ListEdit, while null or
            // any other value keeps EntityList.
            _viewMode = (schema.ListType?.Trim() ?? "").ToLowerInvariant() switch
            {
                "listedit" => PageViewMode.ListEdit,
                "report" => PageViewMode.Report,
                _ => PageViewMode.EntityList
            };
        }
        catch
        {
            // Leave unresolved schemas on the default data-table view.
        }
    }

    private async Task<EntitySchema> ResolveEntitySchemaAsync(string entityKey) =>
        await SchemaMenuRepository.ResolveEntitySchemaAsync(entityKey);

    /// <summary>
    /// Returns the path after "menuId/", compared without regard to case. For example, the path
    /// "/Sales/split/Orders/" with menuId "sales" trims to "Sales/split/Orders" and yields
    /// "split/Orders". It returns null for a blank menuId, an empty path, a prefix mismatch, or
    /// nothing after the prefix.
    /// </summary>
    private string? ResolveRouteTail(string menuId)
    {
        if (string.IsNullOrWhiteSpace(menuId))
            return null;

        var currentPath = Nav.ToAbsoluteUri(Nav.Uri).AbsolutePath.Trim('/');
        if (string.IsNullOrWhiteSpace(currentPath))
            return null;

        var menuPrefix = menuId.Trim().Trim('/') + "/";
        if (!currentPath.StartsWith(menuPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var tail = currentPath[menuPrefix.Length..].Trim();
        return string.IsNullOrWhiteSpace(tail) ? null : tail;
    }
}
