/*
 * Renders a navigation link with a star button beside it that passes the link's Href to the
 * injected favorites service. The star's icon and tooltip are read from the service on every
 * render. The component re-renders whenever the service raises FavoritesChanged. It subscribes in
 * OnInitialized and unsubscribes in Dispose, so those two calls bracket its lifetime.
 */
using Sydara.Resources;
using Sydara.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Shared;

public class NavMenuItemWithFavorite : ComponentBase, IDisposable
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per source position so the renderer's diff can match
        // frames between renders; reusing or reordering them would make it mismatch or rebuild
        // child components.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-nav-item-favorite d-flex align-center");

        builder.OpenComponent<MudNavLink>(2);
        builder.AddComponentParameter(3, "Href", Href);
        builder.AddComponentParameter(4, "Icon", Icon);
        builder.AddComponentParameter(5, "Class", "flex-grow-1 app-nav-item-favorite__link");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(link => link.AddContent(7, ChildContent)));
        builder.CloseComponent();

        builder.AddMarkupContent(8, "\r\n    ");

        builder.OpenComponent<MudTooltip>(9);
        builder.AddComponentParameter(10, "Text", Tooltip);
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(tip =>
        {
            tip.OpenComponent<MudIconButton>(12);
            tip.AddComponentParameter(13, "Icon", StarIcon);
            tip.AddComponentParameter(14, "Size", Size.Small);
            tip.AddComponentParameter(15, "Color", Color.Warning);
            tip.AddComponentParameter(16, "Class", "app-nav-item-favorite__btn pa-1");
            tip.AddComponentParameter(17, "aria-label", Tooltip);
            // Created with this as receiver, so once OnStarClick completes the component
            // re-renders and the star picks up the new state.
            tip.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStarClick));
            tip.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Favorites.FavoritesChanged += OnFavoritesChanged;
    }

    /// <summary>
    /// The event may fire outside this component's dispatcher, so StateHasChanged is marshalled
    /// through InvokeAsync rather than called directly.
    /// </summary>
    private void OnFavoritesChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Without this the service's event keeps a reference to this instance and keeps calling it
        // after the component is removed.
        Favorites.FavoritesChanged -= OnFavoritesChanged;
    }

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Inject]
    private NavMenuFavoritesService Favorites { get; set; } = default!;

    [Parameter] public string     Href       { get; set; } = "";
    [Parameter] public string     Icon       { get; set; } = "";
    [Parameter] public string     Title      { get; set; } = "";
    [Parameter] public string     GroupTitle { get; set; } = "";
    [Parameter] public string     IconName   { get; set; } = "";
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// StarIcon and Tooltip both query IsFavorite on each access, so one render calls it three
    /// times: once for the icon and twice for the tooltip text and aria-label.
    /// </summary>
    private string StarIcon => Favorites.IsFavorite(Href)
        ? Icons.Material.Filled.Star
        : Icons.Material.Outlined.StarBorder;

    private string Tooltip => Favorites.IsFavorite(Href)
        ? L["MenuFavorites_TooltipRemove"]
        : L["MenuFavorites_TooltipAdd"];

    private async Task OnStarClick()
    {
        // Metadata is only built when Href is not yet a favorite; otherwise live stays null. Even
        // then it is built only if at least one of Title, GroupTitle or IconName is non-blank. For
        // example, Title "Orders" with the other two empty gives ("Orders", "", ""), while all
        // three blank passes null.
        NavMenuFavoriteMeta? live = null;
        if (!Favorites.IsFavorite(Href))
        {
            if (!string.IsNullOrWhiteSpace(Title)
                || !string.IsNullOrWhiteSpace(GroupTitle)
                || !string.IsNullOrWhiteSpace(IconName))
            {
                live = new NavMenuFavoriteMeta(Title, GroupTitle, IconName);
            }
        }

        await Favorites.ToggleAsync(Href, live);
    }
}
