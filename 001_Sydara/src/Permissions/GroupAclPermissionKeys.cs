/*
 * Builds lowercase, trimmed permission-key strings in the forms menugroup:group, menu:group/item
 * and control:scope:action, and the permission store parses them back by prefix. A nav item gets
 * its menu segment from the first non-empty of its path, its entity key or the last segment of its
 * href.
 */
using Sydara.Schema;

namespace Sydara.Permissions;

/// <summary>
/// Canonical permission-key formatting (lowercase).
/// </summary>
public static class GroupAclPermissionKeys
{
    public static string BuildMenuGroupKey(string? groupId) =>
        "menugroup:" + (groupId ?? "").Trim().ToLowerInvariant();

    public static string BuildMenuKey(string? groupId, string? itemKey) =>
        "menu:" + (groupId ?? "").Trim().ToLowerInvariant() + "/" + (itemKey ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Unique menu token for a sys_nav item: path segment, then entity key, then href segment.
    /// </summary>
    public static string BuildMenuKeyForNavItem(string? groupId, NavMenuItemView item) =>
        BuildMenuKey(groupId, NavMenuItemDistinctSegment(item));

    /// <summary>
    /// Unlike the builders, this does not lowercase, but BuildMenuKey lowercases the result.
    /// Example: with an empty path and entity key and href "/app/orders/", the result is "orders".
    /// </summary>
    public static string NavMenuItemDistinctSegment(NavMenuItemView item)
    {
        var path = (item.Path ?? "").Trim().Trim('/');
        if (path.Length > 0)
        {
            return path;
        }

        var entityKey = (item.EntityKey ?? "").Trim();
        if (entityKey.Length > 0)
        {
            return entityKey;
        }

        var href = (item.Href ?? "").Trim().Trim('/');
        if (href.Length == 0)
        {
            return "";
        }

        var parts = href.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length > 0 ? parts[^1] : "";
    }

    /// <summary>
    /// Null scope and action give "control::".
    /// </summary>
    public static string BuildControlKey(string? scope, string? action) =>
        "control:" + (scope ?? "").Trim().ToLowerInvariant() + ":" + (action ?? "").Trim().ToLowerInvariant();

    public static string Normalize(string? key) => (key ?? "").Trim().ToLowerInvariant();
}
