/*
 * Navigation menu contract: runtime menus per context, base and current group lists, lookups of
 * groups and items by id, entity key or path, saving designer menu groups, menu schema config and
 * ACL permissions, and group icons by id. NavMenuKind names the menu kinds, with two aliases.
 */
using Sydara.Permissions;

namespace Sydara.Schema;

public interface INavMenuRepository
{
    Task<NavMenuRuntimeData> GetRuntimeMenusAsync(string context, CancellationToken cancellationToken = default);
    IReadOnlyList<NavMenuGroupView> GetBaseNavMenuGroups();
    IReadOnlyList<NavMenuGroupView> GetNavMenuGroups();
    (IReadOnlyList<NavMenuGroupView> Groups, IReadOnlyDictionary<int, HashSet<string>> GroupPermissionCache) GetNavMenuGroupsAndPermissions();
    /// <summary>
    /// Unlike FindNavMenuGroupReference, the return type is not nullable.
    /// </summary>
    NavMenuGroupView FindNavMenuGroup(string groupId);
    NavMenuGroupReferenceView? FindNavMenuGroupReference(string groupId);
    NavMenuItemReferenceView? FindNavMenuItemReference(string entityKey, string? menuItemKey = null);
    NavMenuItemReferenceView? FindNavMenuItemReferenceByPath(string groupId, string path);
    Task UpsertMenuGroupsAsync(IEnumerable<DesignerMenuGroupConfig> groups, string updatedBy, CancellationToken cancellationToken = default);
    Task SaveMenuSchemaConfigAsync(MenuSchemaDesignerConfigDocument document, string updatedBy, CancellationToken cancellationToken = default);
    Task SavePermissionsAsync(GroupAclPermissionDocument document, string updatedBy, CancellationToken cancellationToken = default);
    string GetNavGroupIcon(string id);
}

public enum NavMenuKind
{
    /// <summary>
    /// Group and Dm below share the values of MasterDetail and Categories, so a switch cannot list
    /// both names of a pair as separate cases.
    /// </summary>
    MasterDetail,
    Categories,
    Custom,
    MenuItem,
    Document,
    Managed,
    /// <summary>The entity-key groups that GroupMenuPage lists as "/{MenuId}/{EntityKey}".</summary>
    Group = MasterDetail,
    /// <summary>The categories group ("dm").</summary>
    Dm = Categories,
}
