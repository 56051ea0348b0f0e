/*
 * Stores and reads group permission grants in dbo.sys_MenuPermission through Dapper. A save first
 * validates and normalizes the document. Then, in one transaction, it deletes every group row and
 * inserts one row per allowed key, with menu group/item keys and view/create/edit/delete flags
 * derived from the key's prefix. A load reads the group rows' keys back into a case-insensitive
 * set per group. A save therefore replaces all group grants rather than merging with them.
 */
using Dapper;
using Sydara.Initialize;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Sydara.Permissions;

public sealed class SysGroupAclPermissionStore : IGroupAclPermissionStore
{
    private readonly AppDatabase _appDb;

    public SysGroupAclPermissionStore(AppDatabase appDb)
    {
        _appDb = appDb;
    }

    public async Task<GroupAclRuntimeData> GetRuntimeDataAsync(CancellationToken cancellationToken = default)
        => await LoadRuntimeDataAsync(cancellationToken).ConfigureAwait(false);

    public async Task SavePermissionsAsync(
        GroupAclPermissionDocument document,
        string? updatedBy,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Validation runs before a connection opens, so a rule with GroupId <= 0 throws with
        // nothing deleted. It also rewrites each Allow list in place, normalized and
        // de-duplicated, so the loop below inserts no duplicate keys for a group.
        ValidatePermissionDocument(document);

        await using var conn = _appDb.CreateConnection("groupAclSave");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // The delete and all inserts share tx, so if an insert fails or is cancelled before
        // commit, disposal without commit rolls back and the previous grants stay.
        await conn.ExecuteAsync(new CommandDefinition("""
            DELETE FROM dbo.sys_MenuPermission WHERE PrincipalType = 'group';
            """, transaction: tx, cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        foreach (var rule in document.GroupRules)
        {
            // Validation already throws for such ids, so on a validated document this skip does
            // not trigger.
            if (rule.GroupId <= 0)
            {
                continue;
            }

            foreach (var raw in rule.Allow)
            {
                var key = GroupAclPermissionKeys.Normalize(raw);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // Example: "menu:sales/orders" gives MenuGroupKey "sales", MenuItemKey "orders"
                // and CanView true.
                var parsed = ParsePermissionGrant(key);
                await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO dbo.sys_MenuPermission
                        (PrincipalType, PrincipalID, PermissionKey, MenuGroupKey, MenuItemKey, CanView, CanCreate, CanEdit, CanDelete, UpdatedBy, UpdatedAgent)
                    VALUES
                        ('group', @PrincipalID, @PermissionKey, @MenuGroupKey, @MenuItemKey, @CanView, @CanCreate, @CanEdit, @CanDelete, @UpdatedBy, @UpdatedAgent);
                    """,
                    new
                    {
                        PrincipalID = rule.GroupId,
                        PermissionKey = key,
                        MenuGroupKey = parsed.MenuGroupKey,
                        MenuItemKey = parsed.MenuItemKey,
                        CanView = parsed.CanView,
                        CanCreate = parsed.CanCreate,
                        CanEdit = parsed.CanEdit,
                        CanDelete = parsed.CanDelete,
                        UpdatedBy = updatedBy ?? "",
                        UpdatedAgent = "Sydara.GroupAcl"
                    },
                    transaction: tx,
                    cancellationToken: cancellationToken))
                    .ConfigureAwait(false);
            }
        }

        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<GroupAclRuntimeData> LoadRuntimeDataAsync(CancellationToken cancellationToken)
    {
        await using var conn = _appDb.CreateConnection("groupAclLoad");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Only PrincipalID and PermissionKey are read, so the flag columns written on save have no
        // effect on the runtime set.
        var rows = await conn.QueryAsync<GroupPermissionRow>(new CommandDefinition("""
            SELECT PrincipalID, PermissionKey
            FROM dbo.sys_MenuPermission
            WHERE PrincipalType = 'group'
            """, cancellationToken: cancellationToken)).ConfigureAwait(false);

        var dict = new Dictionary<int, HashSet<string>>();
        foreach (var r in rows)
        {
            if (r.PrincipalID <= 0)
            {
                continue;
            }

            var key = GroupAclPermissionKeys.Normalize(r.PermissionKey);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            if (!dict.TryGetValue((int)r.PrincipalID, out var set))
            {
                // Keys are already lowercased by Normalize, so case-insensitive comparison adds no
                // further merging here.
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                dict[(int)r.PrincipalID] = set;
            }

            set.Add(key);
        }

        return new GroupAclRuntimeData(dict);
    }

    private static void ValidatePermissionDocument(GroupAclPermissionDocument document)
    {
        foreach (var r in document.GroupRules)
        {
            if (r.GroupId <= 0)
            {
                throw new InvalidOperationException("groupRules.groupId must be > 0.");
            }

            // Example: [" Menu:A/B ", "menu:a/b", ""] becomes ["menu:a/b"].
            r.Allow = r.Allow.Select(GroupAclPermissionKeys.Normalize).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// The prefix decides the grant. menugroup: and menu: keys give view only. control: keys set
    /// exactly one of create, edit or delete by the action, or none for any other action. A key
    /// with any other prefix gives view with no menu keys.
    /// </summary>
    private static PermissionGrant ParsePermissionGrant(string normalizedKey)
    {
        if (normalizedKey.StartsWith("menugroup:", StringComparison.Ordinal))
        {
            var menuGroupKey = normalizedKey.Substring("menugroup:".Length).Trim();
            return new PermissionGrant(menuGroupKey, null, true, false, false, false);
        }

        if (normalizedKey.StartsWith("menu:", StringComparison.Ordinal))
        {
            var rest = normalizedKey.Substring("menu:".Length);
            var slash = rest.IndexOf('/');
            if (slash > 0)
            {
                return new PermissionGrant(rest.Substring(0, slash), rest.Substring(slash + 1), true, false, false, false);
            }

            // If there is no slash, or the slash is at index 0, the whole remainder becomes the
            // item key with no group. For example, "menu:/x" gives item "/x".
            return new PermissionGrant(null, rest, true, false, false, false);
        }

        if (normalizedKey.StartsWith("control:", StringComparison.Ordinal))
        {
            // Example: "control:orders:edit" splits into ["control","orders","edit"], giving item
            // "orders" and CanEdit. Parts after the action are ignored.
            var parts = normalizedKey.Split(':', StringSplitOptions.TrimEntries);
            var itemKey = parts.Length > 1 ? parts[1] : "";
            var action = parts.Length > 2 ? parts[2] : "";
            return action switch
            {
                "create" => new PermissionGrant(null, itemKey, false, true, false, false),
                "edit" => new PermissionGrant(null, itemKey, false, false, true, false),
                "delete" => new PermissionGrant(null, itemKey, false, false, false, true),
                _ => new PermissionGrant(null, itemKey, false, false, false, false)
            };
        }

        return new PermissionGrant(null, null, true, false, false, false);
    }

    /// <summary>
    /// Dapper maps the selected columns onto these properties by name.
    /// </summary>
    private sealed class GroupPermissionRow
    {
        public long PrincipalID { get; set; }

        public string PermissionKey { get; set; } = "";
    }

    private sealed record PermissionGrant(
        string? MenuGroupKey,
        string? MenuItemKey,
        bool CanView,
        bool CanCreate,
        bool CanEdit,
        bool CanDelete);
}
