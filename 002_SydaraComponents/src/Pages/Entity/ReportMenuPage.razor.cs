/*
 * Builds the report list page for a menu route. When the MenuId parameter changes, it looks up the
 * menu group, turns each entity key in the "reports" schema folder into a link to
 * "/{MenuId}/{entityKey}", sorts the links by title and composes a localized header. ResolveIcon
 * supplies default SVG markup when an icon is blank.
 */
using Sydara.Schema;
using Sydara.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Pages.Entity;

[Authorize]
[Route("/{MenuId}/report")]
public partial class ReportMenuPage : ComponentBase
{
    [Inject] private INavMenuRepository NavMenuRepository { get; set; } = default!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] private SchemaProvider SchemaProvider { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Parameter] public string MenuId { get; set; } = "";

    /// <summary>
    /// Starts as null so the first non-blank MenuId always loads.
    /// </summary>
    private string _lastMenuId = null!;
    private readonly List<NavMenuItemView> _reportItems = new();
    private string _pageTitle = "";
    private string _headerTitle = "";

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        if (string.IsNullOrWhiteSpace(MenuId))
        {
            return;
        }

        // Compared case-insensitively, so going from "Sales" to "sales" keeps the loaded items.
        if (string.Equals(_lastMenuId, MenuId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastMenuId = MenuId;
        // Cleared before the group lookup, so an unknown group leaves the list empty.
        _reportItems.Clear();

        var group = NavMenuRepository.FindNavMenuGroupReference(MenuId);
        if (group is null)
        {
            return;
        }

        var reportKeys = SchemaProvider.GetEntityKeysInFolder("reports");

        foreach (var key in reportKeys)
        {
            try
            {
                // If a key's schema fails to resolve, the empty catch drops that key and the loop
                // moves on to the next one.
                var entity = await SchemaMenuRepository.ResolveEntitySchemaAsync(key);
                // A blank title falls back to the raw key. Other titles are trimmed.
                var title = string.IsNullOrWhiteSpace(entity.Title) ? key : entity.Title.Trim();
                _reportItems.Add(new NavMenuItemView(
                    entity.EntityKey,
                    title,
                    0,
                    $"/{MenuId}/{entity.EntityKey}",
                    "Description", null));
            }
            catch
            {
            }
        }

        _reportItems.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
        var groupKey = $"Menu.{MenuId}";
        // A blank group title uses the localized resource for the menu, e.g. MenuId "sales" looks
        // up "Menu.sales".
        var groupTitle = string.IsNullOrWhiteSpace(group.GroupTitle) ? L[groupKey].Value : group.GroupTitle;
        _headerTitle = $"{groupTitle} - {L["Report"]}";
        _pageTitle = _headerTitle;
    }

    private static string ResolveIcon(string? icon)
    {
        if (!string.IsNullOrWhiteSpace(icon))
        {
            return icon;
        }

        // Default icon markup, returned for a null or whitespace icon.
        return "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z\"/>";
    }
}
