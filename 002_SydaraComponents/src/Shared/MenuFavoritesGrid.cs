/*
 * Renders the user's favorite menu entries as a grid of cards. It builds its markup by hand with
 * RenderTreeBuilder and reads all data from the injected favorites service. Rendering has three
 * states: a spinner until the service reports it is loaded, an info alert when there are no
 * favorite hrefs, and otherwise an outlined panel with one card per href in the service's order,
 * narrowed by the search text when it is not blank. OnInitialized subscribes to the service's
 * change event and starts a load only if none is loaded or running, and Dispose removes that
 * subscription. Each card gets its icon by reflection over the filled Material icon set, kept in a
 * static cache, and its remove button goes back to the service.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Sydara.Resources;
using Sydara.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Shared;

/// <summary>
/// Мини-сетка избранных пунктов из левого меню; подгружает список через <see cref="NavMenuFavoritesService" />.
/// </summary>
public class MenuFavoritesGrid : ComponentBase, IDisposable
{
  /// <summary>
  /// SVG element markup passed to MudIcon when a favorite has no icon name or the name does not
  /// resolve.
  /// </summary>
  private const string DefaultNavItemIcon =
    "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M21,8H3V4h18V8z M21,10H3v4h18V10z M21,16H3v4h18V16z\"/>";

  /// <summary>
  /// SVG element markup for the remove button on every card.
  /// </summary>
  private const string RemoveFavoriteIcon =
    "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 17.27 18.18 21l-1.64-7.03L22 9.24l-7.19-.61L12 2 9.19 8.63 2 9.24l5.46 4.73L5.82 21z\"/>";

  /// <summary>
  /// Emitted after every render state. It hides the remove button until the card is hovered or
  /// focused, shows it always on devices without hover, and truncates titles with an ellipsis.
  /// </summary>
  private const string FavoritesStyleMarkup = """
    <style>
        .menu-favorites-outer--compact {
            padding: 14px 16px !important;
        }

        .menu-favorites-loading {
            display: flex;
            align-items: center;
            justify-content: center;
            min-height: 72px;
        }

        .menu-favorites-grid {
            display: grid;
            grid-template-columns: repeat(auto-fill, minmax(140px, 1fr));
            gap: 12px;
        }

        .menu-favorites-grid--compact {
            grid-template-columns: repeat(auto-fill, minmax(88px, 1fr));
            gap: 10px;
        }

        .menu-favorite-card {
            min-height: 0;
            min-width: 0;
            overflow: hidden;
        }

        .menu-favorite-card:not(.menu-favorite-card--compact) {
            min-height: 132px;
        }

        .menu-favorite-card--compact {
            min-height: 0;
        }

        .menu-favorite-stack {
            width: 100%;
            min-width: 0;
        }

        .menu-favorite-header-row {
            width: 100%;
            min-width: 0;
            flex-wrap: nowrap;
            gap: 2px;
        }

        .menu-favorite-remove {
            opacity: 0;
            transform: scale(0.95);
            transition: opacity 120ms ease, transform 120ms ease;
        }

        .menu-favorite-card:hover .menu-favorite-remove,
        .menu-favorite-card:focus-within .menu-favorite-remove {
            opacity: 1;
            transform: scale(1);
        }

        @media (hover: none) {
            .menu-favorite-remove {
                opacity: 1;
                transform: scale(1);
            }
        }

        .menu-favorite-avatar {
            background: rgba(105, 108, 255, 0.12);
            color: var(--mud-palette-primary);
        }

        .menu-favorite-title-host,
        .menu-favorite-subtitle-host {
            width: 100%;
            min-width: 0;
        }

        .menu-favorite-card--compact .menu-favorite-title-host {
            margin-bottom: 0;
            padding-bottom: 0;
        }

        .menu-favorite-title {
            display: block;
            width: 100%;
            min-width: 0;
            max-width: 100%;
            overflow: hidden;
            text-overflow: ellipsis;
            white-space: nowrap;
        }

        .menu-favorite-card--compact .menu-favorite-title {
            line-height: 1.2;
            margin-bottom: 0;
        }

        .menu-favorite-subtitle {
            display: block;
            width: 100%;
            min-width: 0;
            max-width: 100%;
            overflow: hidden;
            text-overflow: ellipsis;
            white-space: nowrap;
        }
    </style>
    """;

  /// <summary>
  /// Shared source of truth for load state, ordered hrefs, per-href metadata and the change event;
  /// this component keeps no copy of the list.
  /// </summary>
  [Inject]
  private NavMenuFavoritesService Favorites { get; set; } = default!;

  [Inject]
  private IStringLocalizer<SharedResource> L { get; set; } = default!;

  /// <summary>
  /// True — плотная сетка для панели быстрого меню (полоски слева).
  /// </summary>
  [Parameter]
  public bool Compact { get; set; }

  /// <summary>
  /// Не использовать, оставлено для совместимости с разметкой.
  /// </summary>
  [Parameter]
  public bool ShowTitle { get; set; } = true;

  /// <summary>
  /// Не использовать, оставлено для совместимости с разметкой.
  /// </summary>
  [Parameter]
  public string Title { get; set; } = "";

  /// <summary>
  /// Kept trimmed by OnSearchChanged. While it is blank, FilteredFavoriteHrefs returns the service
  /// list unchanged.
  /// </summary>
  private string _search = "";

  /// <inheritdoc />
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    // Each branch uses its own sequence range (0–4, 10–13, 20–24), with the stylesheet at 30. This
    // lets the renderer's diff tell the branches apart when the state switches, for example from
    // spinner to grid.
    if (!Favorites.IsLoaded)
    {
      builder.OpenComponent<MudPaper>(0);
      builder.AddComponentParameter(1, "Class", Compact ? "menu-favorites-outer--compact" : "pa-4");
      builder.AddComponentParameter(2, "Elevation", 0);
      builder.AddComponentParameter(3, "Outlined", true);
      // Sequence numbers inside a RenderFragment lambda start again at 0 because each fragment is
      // diffed in its own frame scope.
      builder.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
      {
        paper.OpenElement(0, "div");
        paper.AddAttribute(1, "class", "menu-favorites-loading");
        paper.OpenComponent<MudProgressCircular>(2);
        paper.AddComponentParameter(3, "Indeterminate", true);
        paper.AddComponentParameter(4, "Size", Size.Small);
        paper.CloseComponent();
        paper.CloseElement();
      }));
      builder.CloseComponent();
    }
    else if (Favorites.OrderedFavoriteHrefs.Count == 0)
    {
      // Loaded with zero favorites shows the alert bare, without the outlined panel used by the
      // other two states.
      builder.OpenComponent<MudAlert>(10);
      builder.AddComponentParameter(11, "Severity", Severity.Info);
      builder.AddComponentParameter(12, "Dense", true);
      builder.AddAttribute(13, "ChildContent", (RenderFragment)(alert =>
        alert.AddContent(0, (string)L["MenuFavorites_Empty"])));
      builder.CloseComponent();
    }
    else
    {
      builder.OpenComponent<MudPaper>(20);
      builder.AddComponentParameter(21, "Class", Compact ? "menu-favorites-outer--compact" : "pa-4");
      builder.AddComponentParameter(22, "Elevation", 0);
      builder.AddComponentParameter(23, "Outlined", true);
      builder.AddAttribute(24, "ChildContent", (RenderFragment)(paper =>
      {
        // Read when the fragment runs, so the filter uses whatever _search holds at render time.
        IReadOnlyList<string> hrefs = FilteredFavoriteHrefs;
        // The search excluded every favorite: show the same empty alert, but inside the panel.
        if (hrefs.Count == 0)
        {
          paper.OpenComponent<MudAlert>(0);
          paper.AddComponentParameter(1, "Severity", Severity.Info);
          paper.AddComponentParameter(2, "Dense", true);
          paper.AddAttribute(3, "ChildContent", (RenderFragment)(alert =>
            alert.AddContent(0, (string)L["MenuFavorites_Empty"])));
          paper.CloseComponent();
          // Return here so no empty grid div is emitted after the alert.
          return;
        }

        paper.OpenElement(10, "div");
        paper.AddAttribute(11, "class", Compact ? "menu-favorites-grid menu-favorites-grid--compact" : "menu-favorites-grid");
        foreach (string href in hrefs)
        {
          RenderFavoriteCard(paper, href);
        }

        paper.CloseElement();
      }));
      builder.CloseComponent();
    }

    // Added after the state branches, so the styles are present in all three states.
    builder.AddMarkupContent(30, FavoritesStyleMarkup);
  }

  private void RenderFavoriteCard(RenderTreeBuilder builder, string href)
  {
    // The boolean result is ignored; meta stays null when the service has no entry for the href.
    // For example, href "/reports" with no entry gets title "/reports", an empty group and the
    // default icon.
    Favorites.TryGetEntry(href, out NavMenuFavoriteEntry? meta);
    string title = !string.IsNullOrWhiteSpace(meta?.Title) ? meta!.Title : href;
    string groupTitle = meta?.GroupTitle ?? "";
    // Resolved once per card render, outside the nested fragments that capture it. Repeated names
    // come from the static cache.
    string itemIcon = ResolveCustomNavItemIcon(meta?.IconName);

    builder.OpenComponent<MudPaper>(0);
    builder.AddComponentParameter(1, "Outlined", true);
    builder.AddComponentParameter(2, "Class", Compact ? "menu-favorite-card menu-favorite-card--compact pa-2" : "menu-favorite-card pa-3");
    builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
    {
      card.OpenComponent<MudStack>(0);
      card.AddComponentParameter(1, "Spacing", 1);
      card.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
      card.AddComponentParameter(3, "Class", "menu-favorite-stack");
      card.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
      {
        stack.OpenComponent<MudStack>(0);
        stack.AddComponentParameter(1, "Row", true);
        stack.AddComponentParameter(2, "Spacing", 0);
        stack.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
        stack.AddComponentParameter(4, "Justify", (Justify?)Justify.Center);
        stack.AddComponentParameter(5, "Class", "menu-favorite-header-row");
        stack.AddAttribute(6, "ChildContent", (RenderFragment)(header =>
        {
          header.OpenComponent<MudAvatar>(0);
          // Compact mode shrinks the avatar from Large to Small and its icon from Medium to Small.
          header.AddComponentParameter(1, "Size", Compact ? Size.Small : Size.Large);
          header.AddComponentParameter(2, "Class", "menu-favorite-avatar");
          header.AddAttribute(3, "ChildContent", (RenderFragment)(avatar =>
          {
            avatar.OpenComponent<MudIcon>(0);
            avatar.AddComponentParameter(1, "Icon", itemIcon);
            avatar.AddComponentParameter(2, "Size", Compact ? Size.Small : Size.Medium);
            avatar.CloseComponent();
          }));
          header.CloseComponent();

          header.OpenComponent<MudTooltip>(4);
          header.AddComponentParameter(5, "Text", (string)L["MenuFavorites_TooltipRemove"]);
          header.AddAttribute(6, "ChildContent", (RenderFragment)(tooltip =>
          {
            tooltip.OpenComponent<MudIconButton>(0);
            tooltip.AddComponentParameter(1, "Icon", RemoveFavoriteIcon);
            tooltip.AddComponentParameter(2, "Color", Color.Warning);
            tooltip.AddComponentParameter(3, "Size", Size.Small);
            tooltip.AddComponentParameter(4, "Class", "menu-favorite-remove");
            tooltip.AddComponentParameter(5, "aria-label", (string)L["MenuFavorites_TooltipRemove"]);
            // The lambda captures this card's href, so each button removes only its own favorite.
            // Because the callback's receiver is this component, Blazor re-renders it once the
            // removal task completes.
            tooltip.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(href)));
            tooltip.CloseComponent();
          }));
          header.CloseComponent();
        }));
        stack.CloseComponent();

        stack.OpenElement(7, "div");
        stack.AddAttribute(8, "class", "menu-favorite-title-host");
        // The title is truncated by CSS, so the tooltip carries the full text.
        stack.OpenComponent<MudTooltip>(9);
        stack.AddComponentParameter(10, "Text", title);
        stack.AddAttribute(11, "ChildContent", (RenderFragment)(tooltip =>
        {
          tooltip.OpenComponent<MudLink>(0);
          tooltip.AddComponentParameter(1, "Href", href);
          tooltip.AddComponentParameter(2, "Typo", Typo.button);
          tooltip.AddComponentParameter(3, "Class", "menu-favorite-title mud-text-center");
          tooltip.AddAttribute(4, "ChildContent", (RenderFragment)(link => link.AddContent(0, title)));
          tooltip.CloseComponent();
        }));
        stack.CloseComponent();
        stack.CloseElement();

        // The group subtitle appears only in non-compact mode and only when the group title is
        // non-empty.
        if (!Compact && !string.IsNullOrEmpty(groupTitle))
        {
          stack.OpenElement(12, "div");
          stack.AddAttribute(13, "class", "menu-favorite-subtitle-host");
          stack.OpenComponent<MudText>(14);
          stack.AddComponentParameter(15, "Typo", Typo.button);
          stack.AddComponentParameter(16, "Color", Color.Secondary);
          stack.AddComponentParameter(17, "Class", "mud-text-center menu-favorite-subtitle");
          stack.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(0, groupTitle)));
          stack.CloseComponent();
          stack.CloseElement();
        }
      }));
      card.CloseComponent();
    }));
    builder.CloseComponent();
  }

  /// <inheritdoc />
  protected override void OnInitialized()
  {
    // Subscribing before the load starts means a change raised while loading still re-renders this
    // component.
    Favorites.FavoritesChanged += OnFavoritesChanged;

    // Another instance may already be loading. In that case this one stays on the spinner until
    // FavoritesChanged or a parent render updates it.
    if (!Favorites.IsLoaded && !Favorites.IsLoading)
    {
      // The load runs without being awaited so initialization is not blocked; LoadFavoritesAsync
      // does its own re-render.
      _ = LoadFavoritesAsync();
    }
  }

  private async Task LoadFavoritesAsync()
  {
    try
    {
      await Favorites.EnsureFavoritesLoadedAsync();
    }
    finally
    {
      // Re-renders after a failed load as well, so the spinner gives way to the empty state.
      // InvokeAsync moves the re-render onto the renderer's context, because the await may
      // resume elsewhere.
      await InvokeAsync(StateHasChanged);
    }
  }

  /// <summary>
  /// The event may be raised off the renderer's context, so the re-render is routed through
  /// InvokeAsync. Dispose detaches this handler so the service stops calling a disposed component.
  /// </summary>
  private void OnFavoritesChanged()
    => _ = InvokeAsync(StateHasChanged);

  /// <inheritdoc />
  public void Dispose()
    => Favorites.FavoritesChanged -= OnFavoritesChanged;

  private async Task RemoveAsync(string href)
    => await Favorites.RemoveAsync(href);

  /// <summary>
  /// A null value becomes an empty string, which disables filtering.
  /// </summary>
  private void OnSearchChanged(string value)
    => _search = value?.Trim() ?? "";

  /// <summary>
  /// Returns the service's list itself when there is no search, and a new list otherwise, so a
  /// filtered result never aliases service state.
  /// </summary>
  private IReadOnlyList<string> FilteredFavoriteHrefs
  {
    get
    {
      if (!string.IsNullOrWhiteSpace(_search))
      {
        IReadOnlyList<string> filtered = Favorites.OrderedFavoriteHrefs
          .Where(MatchesSearch)
          .ToList();
        return filtered;
      }

      return Favorites.OrderedFavoriteHrefs;
    }
  }

  /// <summary>
  /// A match is a case-insensitive substring of the display title, the group title or the href. For
  /// example, query "rep" matches a favorite titled "Reports".
  /// </summary>
  private bool MatchesSearch(string href)
  {
    // Trimmed again so this method does not depend on how _search was set. An empty query accepts
    // every href.
    string query = _search.Trim();
    if (query.Length == 0)
    {
      return true;
    }

    Favorites.TryGetEntry(href, out NavMenuFavoriteEntry? meta);
    // Uses the same title fallback as RenderFavoriteCard, so search matches what the card
    // displays.
    string title = !string.IsNullOrWhiteSpace(meta?.Title) ? meta!.Title : href;
    string group = meta?.GroupTitle ?? "";

    return title.Contains(query, StringComparison.OrdinalIgnoreCase)
      || group.Contains(query, StringComparison.OrdinalIgnoreCase)
      || href.Contains(query, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Static, so it is shared by every instance and every circuit; hence the concurrent dictionary.
  /// The keys ignore case to match the case-insensitive field lookup, so "star" and "Star" share
  /// one entry.
  /// </summary>
  private static readonly ConcurrentDictionary<string, string> NavItemIconCache = new (StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Иконка пункта меню: имя из MudBlazor.Icons.Material.Filled (например <c>Star</c>), иначе дефолтная иконка списка.
  /// </summary>
  private static string ResolveCustomNavItemIcon(string? iconName)
  {
    if (string.IsNullOrWhiteSpace(iconName))
    {
      return DefaultNavItemIcon;
    }

    // The trimmed name is the cache key, so " Star " and "Star" also hit the same entry.
    string trimmed = iconName.Trim();
    if (NavItemIconCache.TryGetValue(trimmed, out string? cached))
    {
      return cached;
    }

    // Searches public static fields ignoring case, so "star" resolves to the Star field.
    FieldInfo? field = typeof(Icons.Material.Filled)
      .GetField(trimmed, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
    // Only a non-empty string field counts as an icon; any other field or value falls through to
    // the default.
    if (field is not null && field.FieldType == typeof(string)
      && field.GetValue(null) is string fromMetadata
      && !string.IsNullOrEmpty(fromMetadata))
    {
      NavItemIconCache[trimmed] = fromMetadata;
      return fromMetadata;
    }

    // Caching the default as well means an unknown name costs one reflection lookup, not one per
    // render.
    NavItemIconCache[trimmed] = DefaultNavItemIcon;
    return DefaultNavItemIcon;
  }
}
