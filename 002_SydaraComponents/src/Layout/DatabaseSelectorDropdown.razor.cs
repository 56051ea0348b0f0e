/*
 * Renders a dropdown that lets the signed-in user switch between the databases they may access.
 * The list is loaded at most once, either on initialization or when the dropdown opens, and two
 * flags make repeated or overlapping load requests return early. The initial choice comes from the
 * "DatabaseId" claim, falling back to the first entry. Picking another entry either replaces the
 * in-process principal and navigates home, under desktop hosting, or does a full-page navigation
 * to an account endpoint carrying the chosen id and a return path.
 */
using System.Globalization;
using System.Linq;
using Sydara.Auth;
using Sydara.Hosting;
using Sydara.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.Security.Claims;

namespace Sydara.Components.Layout;

public class DatabaseSelectorDropdown : ComponentBase
{
    [Inject] private IAuthPrincipalUpdater AuthPrincipalUpdater { get; set; } = null!;
    [Inject] private IAccessibleDatabaseProvider AccessibleDatabaseProvider { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    private List<AccessibleDatabaseInfo> _accessibleDatabases = new();
    private string _selectedDatabaseId = "";
    private bool _databaseLoading;
    private bool _databaseLoadAttempted;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "px-4 pb-2");
        builder.AddAttribute(2, "style", "min-width: 200px;");
        // Keeps clicks inside the select from bubbling, so an enclosing element's click handler
        // does not also fire.
        builder.AddEventStopPropagationAttribute(3, "onclick", true);
        builder.OpenComponent<MudSelect<string>>(4);
        builder.AddComponentParameter(5, "Dense", true);
        builder.AddComponentParameter(6, "Margin", Margin.Dense);
        builder.AddComponentParameter(7, "Variant", Variant.Outlined);
        builder.AddComponentParameter(8, "Value", _selectedDatabaseId);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, OnDatabaseChanged));
        builder.AddComponentParameter(10, "OpenChanged", EventCallback.Factory.Create<bool>(this, OnDatabaseSelectOpenChangedAsync));
        builder.AddComponentParameter(11, "ToStringFunc", new Func<string, string>(DatabaseIdToDisplayName));
        // Before the first load attempt the select stays enabled so that opening it can start a
        // load; afterwards it is disabled unless at least two databases are available.
        builder.AddComponentParameter(12, "Disabled", _databaseLoading || (_databaseLoadAttempted && !(_accessibleDatabases.Count > 1)));
        builder.AddComponentParameter(13, "Class", "mt-1");
        builder.AddComponentParameter(14, "Style", "width: 100%;");
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(itemsBuilder =>
        {
            // With no databases, one placeholder item with an empty value shows the app name,
            // matching how DatabaseIdToDisplayName renders an empty value.
            if (_accessibleDatabases.Count == 0)
            {
                itemsBuilder.OpenComponent<MudSelectItem<string>>(16);
                itemsBuilder.AddComponentParameter(17, "Value", string.Empty);
                itemsBuilder.AddComponentParameter(18, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.AddContent(19, L["AppName"].Value);
                }));
                itemsBuilder.CloseComponent();
                return;
            }

            foreach (var db in _accessibleDatabases)
            {
                itemsBuilder.OpenComponent<MudSelectItem<string>>(20);
                // Ids are compared as invariant-culture strings throughout, so item values, the
                // claim value and the ValueChanged argument must all use this formatting.
                itemsBuilder.AddComponentParameter(21, "Value", db.Id.ToString(CultureInfo.InvariantCulture));
                itemsBuilder.AddComponentParameter(22, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.AddContent(23, db.DisplayName);
                }));
                itemsBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await EnsureDatabasesLoadedAsync();
    }

    private async Task OnDatabaseSelectOpenChangedAsync(bool open)
    {
        if (!open)
        {
            return;
        }

        await EnsureDatabasesLoadedAsync();
    }

    private async Task EnsureDatabasesLoadedAsync()
    {
        // _databaseLoadAttempted is set even when loading throws, so a failed load is not retried
        // by reopening the dropdown.
        if (_databaseLoadAttempted || _databaseLoading)
        {
            return;
        }

        _databaseLoading = true;
        // Re-renders now so the select shows as disabled while the provider call is pending.
        await InvokeAsync(StateHasChanged);
        try
        {
            await LoadAccessibleDatabasesAsync();
        }
        finally
        {
            // Runs in finally so the flags and the re-render happen even if the provider throws;
            // the exception still propagates to the caller.
            _databaseLoadAttempted = true;
            _databaseLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task LoadAccessibleDatabasesAsync()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        // Prefers the "UserId" claim and falls back to NameIdentifier; a missing or non-numeric
        // value becomes 0 and is still passed to the provider.
        var userIdClaim = user.FindFirst("UserId")?.Value ?? user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        var userId = int.TryParse(userIdClaim, out var uid) ? uid : 0;
        var accessible = await AccessibleDatabaseProvider.GetForUserAsync(userId);
        _accessibleDatabases = accessible.ToList();
        var selectedDbIdFromClaims = user.FindFirst("DatabaseId")?.Value;
        // For example, a claim of "7" with databases 3 and 7 selects 7, a claim of "9" falls back
        // to 3, and an empty list leaves the selection empty.
        var selected = _accessibleDatabases.FirstOrDefault(x => string.Equals(x.Id.ToString(CultureInfo.InvariantCulture), selectedDbIdFromClaims, StringComparison.Ordinal))
            ?? _accessibleDatabases.FirstOrDefault();
        _selectedDatabaseId = selected?.Id.ToString(CultureInfo.InvariantCulture) ?? "";
    }

    private async Task OnDatabaseChanged(string value)
    {
        _selectedDatabaseId = value ?? string.Empty;
        var selected = _accessibleDatabases.FirstOrDefault(d => string.Equals(d.Id.ToString(CultureInfo.InvariantCulture), _selectedDatabaseId, StringComparison.Ordinal));
        // A value not in the loaded list, including the empty placeholder, only updates
        // _selectedDatabaseId and switches nothing.
        if (selected == null) return;

        if (SydaraHosting.IsDesktop)
        {
            var currentUser = (await AuthStateProvider.GetAuthenticationStateAsync()).User;
            var newUser = currentUser.WithDatabaseSelection(selected.Id, selected.DataSource, selected.InitialCatalog);
            AuthPrincipalUpdater.ReplacePrincipal(newUser);
            // forceLoad is false, so the page is not reloaded and the principal just replaced in
            // memory stays in effect.
            Nav.NavigateTo("/", forceLoad: false);
        }
        else
        {
            // For example, if the current address is "orders?x=1" relative to the base,
            // redirectUri becomes "/orders?x=1" and is escaped into the query string; forceLoad
            // sends a real request so the server endpoint handles it.
            var currentRelative = Nav.ToBaseRelativePath(Nav.Uri);
            var redirectUri = string.IsNullOrWhiteSpace(currentRelative) ? "/" : "/" + currentRelative;
            Nav.NavigateTo($"/account/select-database?databaseId={selected.Id}&redirectUri={Uri.EscapeDataString(redirectUri)}", forceLoad: true);
        }
    }

    private string DatabaseIdToDisplayName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return L["AppName"];
        }

        // An id not found in the list is displayed as the raw id string.
        return _accessibleDatabases.FirstOrDefault(d => string.Equals(d.Id.ToString(CultureInfo.InvariantCulture), value, StringComparison.Ordinal))?.DisplayName ?? value;
    }
}
