/*
 * Reads group ACL runtime data and saves a permission document with its updating user;
 * GroupAclTargetType numbers targets: menu group 1, menu 2, control 3.
 */
namespace Sydara.Permissions;

public interface IGroupAclPermissionStore
{
    Task<GroupAclRuntimeData> GetRuntimeDataAsync(CancellationToken cancellationToken = default);

    Task SavePermissionsAsync(GroupAclPermissionDocument document, string updatedBy, CancellationToken cancellationToken = default);
}

public enum GroupAclTargetType
{
    MenuGroup = 1,
    Menu = 2,
    Control = 3,
}
