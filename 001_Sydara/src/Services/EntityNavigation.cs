using Microsoft.AspNetCore.Components;

namespace Sydara.Services;

/// <summary>
/// Builds and follows the entity routes: list "/{prefix}/{key}", create "/{prefix}/{key}/new",
/// edit "/{prefix}/{key}/edit/{id}" and view "/{prefix}/{key}/view/{id}".
/// </summary>
public sealed class EntityNavigation
{
    private readonly NavigationManager _nav;

    public EntityNavigation(NavigationManager nav) => _nav = nav;

    /// <summary>
    /// entityKey is URL-escaped and null becomes empty. For example, (null, "Hang Hoa") gives
    /// "/dm/Hang%20Hoa". The prefix itself is not escaped.
    /// </summary>
    public static string GetListPath(string? prefix, string entityKey) =>
        $"/{Prefix(prefix)}/{Uri.EscapeDataString(entityKey ?? "")}";

    /// <summary>Without an id this is the create route.</summary>
    public static string GetEditPath(string? prefix, string entityKey, string? primaryKey = null) =>
        string.IsNullOrWhiteSpace(primaryKey)
            ? GetListPath(prefix, entityKey) + "/new"
            : GetListPath(prefix, entityKey) + "/edit/" + Uri.EscapeDataString(primaryKey.Trim());

    /// <summary>
    /// A null key still yields the "/view/" route with an empty last segment.
    /// </summary>
    public static string GetViewPath(string? prefix, string entityKey, string primaryKey) =>
        GetListPath(prefix, entityKey) + "/view/" + Uri.EscapeDataString((primaryKey ?? "").Trim());

    public void NavigateToList(string? prefix, string entityKey) => _nav.NavigateTo(GetListPath(prefix, entityKey));

    public void NavigateToEdit(string? prefix, string entityKey, string? primaryKey, bool replace = false) =>
        _nav.NavigateTo(GetEditPath(prefix, entityKey, primaryKey), forceLoad: false, replace: replace);

    public void NavigateToView(string? prefix, string entityKey, string primaryKey, bool replace = false) =>
        _nav.NavigateTo(GetViewPath(prefix, entityKey, primaryKey), forceLoad: false, replace: replace);

    /// <summary>
    /// A blank prefix falls back to "dm". Outer spaces and slashes are stripped, so " /crm/ "
    /// becomes "crm" and the route never gets a doubled slash.
    /// </summary>
    private static string Prefix(string? prefix) => string.IsNullOrWhiteSpace(prefix) ? "dm" : prefix.Trim().Trim('/');
}
