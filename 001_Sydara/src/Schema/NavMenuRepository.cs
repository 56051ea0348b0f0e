/*
 * Builds the navigation menu by merging code-defined base groups from the schema provider with
 * groups and items stored in sys_MenuGroup and sys_MenuItem, and persists designer and permission
 * documents. LoadRuntimeData and LoadRuntimeDataAsync run one three-statement batch that yields
 * designer group configs plus a map from group principal id to normalized permission keys.
 * GetRuntimeNavGroupsAndPermissions and FindNavMenuGroup overlay those configs on the base groups:
 * runtime items win on duplicate keys, items sort by order then title, and "settings" is left as
 * coded. The single-reference lookups query the database first and, on no row or any exception,
 * fall back to the base groups. Saves validate the whole document before writing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Initialize;
using Sydara.Permissions;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Schema {
/// <summary>Nav menus, structure designer, and core menu schema tables / persistence.</summary>
public sealed class NavMenuRepository : INavMenuRepository
    {
        /// <summary>
        /// Connection factory; every database method here creates, opens and disposes its own
        /// connection, so no connection is shared between calls.
        /// </summary>
        private readonly AppDatabase _appDb;
        /// <summary>
        /// Receives the group upsert and the group/item save; this class adds validation in front
        /// of the save but does no SQL for those tables itself.
        /// </summary>
        private readonly ISchemaMenuRepository _menuSchemaRepository;
        /// <summary>
        /// Supplies the base (code) menu groups that act as the starting list for merges and as the
        /// fallback when the database has no row or fails.
        /// </summary>
        private readonly SchemaProvider _schemaProvider;
        private readonly ILogger<NavMenuRepository> _log;

        public NavMenuRepository(
            AppDatabase appDb,
            ISchemaMenuRepository schemaMenuRepository,
            SchemaProvider schemaProvider,
            ILogger<NavMenuRepository> log)
        {
            _appDb = appDb;
            _menuSchemaRepository = schemaMenuRepository;
            _schemaProvider = schemaProvider;
            _log = log;
        }

        /// <summary>
        /// Returns the raw designer configs and permission map without merging them onto the base
        /// groups; context is only written to the log.
        /// </summary>
        public async Task<NavMenuRuntimeData> GetRuntimeMenusAsync(string context, CancellationToken cancellationToken = default)
        {
            _log.LogInformation("Nav menu runtime data loading {context}", context);
            return await LoadRuntimeDataAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Base code menus (embedded + code patches), no sys_ runtime merge.</summary>
        public IReadOnlyList<NavMenuGroupView> GetBaseNavMenuGroups() => _schemaProvider.GetBaseNavMenuGroups();

        /// <summary>Maps PRG group id to Material icon name (Nav menu, not DB).</summary>
        public string GetNavGroupIcon(string id) => id.ToLowerInvariant() switch
        {
            "bh" => "PointOfSale",
            "mh" => "ShoppingCart",
            "kho" => "Inventory2",
            "thuchi" => "AccountBalanceWallet",
            "dm" => "Storage",
            "congno" => "ReceiptLong",
            "crm" => "SupportAgent",
            "settings" => "AdminPanelSettings",
            _ => "Folder"
        };

        /// <summary>
        /// Discards the permission map; each call reloads the runtime menu from the database
        /// because nothing is cached here.
        /// </summary>
        public IReadOnlyList<NavMenuGroupView> GetNavMenuGroups() => GetRuntimeNavGroupsAndPermissions().Groups;

        /// <summary>Nav groups + group permission cache in one runtime load.</summary>
        public (IReadOnlyList<NavMenuGroupView> Groups, IReadOnlyDictionary<int, HashSet<string>> GroupPermissionCache) GetNavMenuGroupsAndPermissions()
            => GetRuntimeNavGroupsAndPermissions();

        /// <summary>
        /// Resolves one group with the same overlay rules as GetRuntimeNavGroupsAndPermissions, but
        /// without the group reordering step, and falls back to the base group alone when the
        /// database cannot be read.
        /// </summary>
        public NavMenuGroupView? FindNavMenuGroup(string groupId)
        {
            _log.LogInformation("FindNavMenuGroup {GroupId}", groupId);
            // Null, empty or whitespace ids return null before any lookup.
            var groupTarget = (groupId ?? "").Trim();
            if (groupTarget.Length == 0)
            {
                return null;
            }

            // May stay null when the id exists only in the database; the loop below then builds a
            // Custom group from the runtime rows.
            NavMenuGroupView? found = _schemaProvider.GetBaseNavMenuGroups()
                .ToList()
                .FirstOrDefault(g => string.Equals(g.Id, groupTarget, StringComparison.OrdinalIgnoreCase));
            // Embedded/code "settings" menu (Users, Permissions, …) must stay listed; sys_MenuGroup owns display order only.
            if (string.Equals(groupTarget, "settings", StringComparison.OrdinalIgnoreCase))
            {
                // Runtime rows are never applied to "settings", so its items and title stay
                // exactly as coded.
                return found;
            }

            NavMenuRuntimeData runtimeData;
            try
            {
                // Any load failure is logged as a warning and the base result is returned as is.
                runtimeData = GetRuntimeMenus();
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "FindNavMenuGroup while finding group {GroupId}", groupTarget);
                return found;
            }

            if (runtimeData.MenuGroups.Count == 0)
            {
                return found;
            }

            // The loop does not stop at the first match: if several runtime rows share this id,
            // each one merges into the result of the previous one.
            foreach (var designerMenuGroup in runtimeData.MenuGroups)
            {
                var id = designerMenuGroup.Id.Trim();
                if (!string.Equals(id, groupTarget, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The index passed is the item's position within the runtime group and feeds the
                // default order and the fallback entity key; items with no derivable href come
                // back null and are dropped.
                var customItems = designerMenuGroup.Items
                    .Select((x, index) => BuildCustomItem(id, x, index))
                    .Where(x => x is not null)
                    .Cast<NavMenuItemView>()
                    .ToList();

                // No base group exists, so the runtime group stands alone as Custom kind, with its
                // id used for both Id and Key.
                if (found is null)
                {
                    var title = string.IsNullOrWhiteSpace(designerMenuGroup.Title) ? id : designerMenuGroup.Title.Trim();
                    found = new NavMenuGroupView(
                        Id: id,
                        Title: title,
                        Key: id,
                        Kind: NavMenuKind.Custom,
                        Items: customItems);
                }
                else
                {
                    // Runtime items are placed before base items so that GroupBy(...).First()
                    // keeps the stored row when both share a merge key.
                    var mergedItems = customItems.ToList();
                    mergedItems.AddRange(found.Items);
                    mergedItems = mergedItems
                        .GroupBy(RuntimeNavItemMergeKey, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .ToList();
                    // Items sort by Order ascending; equal orders are ordered by Title, ignoring
                    // case.
                    mergedItems.Sort((a, b) =>
                    {
                        if (a.Order == b.Order)
                        {
                            return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                        }

                        return a.Order.CompareTo(b.Order);
                    });

                    // The with-expression keeps the base group's Id, Key and Kind; only Items and,
                    // when the runtime title is non-blank, Title change.
                    found = found with
                    {
                        Items = mergedItems,
                        Title = string.IsNullOrWhiteSpace(designerMenuGroup.Title) ? found.Title : designerMenuGroup.Title.Trim()
                    };
                }
            }

            _log.LogInformation("FindNavMenuGroup {GroupId}, found: {Found}", groupId, found != null);
            return found;
        }

        /// <summary>
        /// Looks up an active group by key in the database and returns its trimmed id and title; if
        /// there is no row, or the query throws, it returns the first base group whose id matches
        /// ignoring case.
        /// </summary>
        public NavMenuGroupReferenceView? FindNavMenuGroupReference(string groupId)
        {
            _log.LogInformation("NavMenuRef {GroupId}", groupId);
            var groupTarget = (groupId ?? "").Trim();
            if (groupTarget.Length == 0)
            {
                return null;
            }

            try
            {
                // The connection is disposed when the try block ends, before the base fallback
                // runs.
                using var conn = _appDb.CreateConnection("NavMenuRef");
                conn.Open();
                var row = conn.QueryFirstOrDefault<NavMenuGroupReferenceRow>(
                    """
                    SELECT TOP (1)
                        GroupKey AS GroupId,
                        Title AS GroupTitle
                    FROM dbo.sys_MenuGroup
                    WHERE ISNULL(IsActive, 1) = 1
                      AND GroupKey = @GroupId
                    ORDER BY DisplayOrder, ID
                    """,
                    new { GroupId = groupTarget });

                // A row with a blank GroupKey counts as not found and falls through to the base
                // groups.
                if (row is not null &&
                    !string.IsNullOrWhiteSpace(row.GroupId))
                {
                    var id = row.GroupId.Trim();
                    // A blank stored title falls back to the group key, e.g. key "bh" with NULL
                    // Title yields ("bh", "bh").
                    var title = string.IsNullOrWhiteSpace(row.GroupTitle) ? id : row.GroupTitle.Trim();
                    return new NavMenuGroupReferenceView(id, title);
                }
            }
            catch (Exception ex)
            {
                // Database errors are logged only at Debug level and never surface to the caller.
                _log.LogDebug(ex, "NavMenuRef lookup failed for group {GroupId}.", groupTarget);
            }

            // Fall back to base (code) menu groups.
            var baseGroups = _schemaProvider.GetBaseNavMenuGroups();
            for (int i = 0; i < baseGroups.Count; i++)
            {
                var group = baseGroups[i];
                if (string.Equals(group.Id, groupTarget, StringComparison.OrdinalIgnoreCase))
                {
                    // Base values are returned as stored in code, without trimming.
                    return new NavMenuGroupReferenceView(group.Id, group.Title);
                }
            }

            _log.LogWarning("NavMenuRef for group {GroupId} not found", groupId);
            return null;
        }

        /// <summary>
        /// Finds the first active item for an entity, optionally narrowed by menu item key, in an
        /// active group; ties go to the lowest item DisplayOrder then ID.
        /// </summary>
        public NavMenuItemReferenceView? FindNavMenuItemReference(string entityKey, string? menuItemKey = null)
        {
            _log.LogInformation("NavMenuItemRef for entity {EntityKey} menuItemKey {MenuItemKey}", entityKey, menuItemKey);
            var entityTarget = (entityKey ?? "").Trim();
            if (entityTarget.Length == 0)
            {
                return null;
            }

            // A blank menuItemKey becomes null, which makes the SQL "@MenuItemKey IS NULL" branch
            // true so any item key matches.
            var itemKeyTarget = string.IsNullOrWhiteSpace(menuItemKey) ? null : menuItemKey!.Trim();

            try
            {
                using var conn = _appDb.CreateConnection("NavMenuItemRef");
                conn.Open();
                var row = conn.QueryFirstOrDefault<NavMenuItemReferenceRow>(
                    """
                    SELECT TOP (1)
                        g.GroupKey AS GroupId,
                        g.Title AS GroupTitle,
                        i.EntityKey,
                        i.Title AS ItemTitle,
                        i.DisplayOrder AS ItemOrder,
                        i.Href,
                        i.Icon,
                        i.MenuPath
                    FROM dbo.sys_MenuItem i
                    INNER JOIN dbo.sys_MenuGroup g ON g.ID = i.MenuGroupID
                    WHERE ISNULL(i.IsActive, 1) = 1
                      AND ISNULL(g.IsActive, 1) = 1
                      AND i.EntityKey = @EntityKey
                      AND (@MenuItemKey IS NULL OR i.MenuItemKey = @MenuItemKey)
                    ORDER BY i.DisplayOrder, i.ID
                    """,
                    new
                    {
                        EntityKey = entityTarget,
                        MenuItemKey = itemKeyTarget
                    });

                if (row is not null &&
                    !string.IsNullOrWhiteSpace(row.GroupId))
                {
                    // Blank stored values fall back in a chain: entity to the requested key, title
                    // to the entity.
                    var entity = string.IsNullOrWhiteSpace(row.EntityKey) ? entityTarget : row.EntityKey.Trim();
                    var title = string.IsNullOrWhiteSpace(row.ItemTitle) ? entity : row.ItemTitle.Trim();
                    // Non-positive stored orders become 10, e.g. DisplayOrder 0 or -5 gives Order
                    // 10.
                    var item = new NavMenuItemView(
                        EntityKey: entity,
                        Title: title,
                        Order: row.ItemOrder <= 0 ? 10 : row.ItemOrder,
                        Href: row.Href?.Trim(),
                        Icon: row.Icon?.Trim(),
                        Path: row.MenuPath?.Trim());

                    _log.LogInformation("NavMenuItemRef for entity {EntityKey} found {GroupTitle}.", entityKey, row.GroupTitle);
                    return new NavMenuItemReferenceView(
                        GroupId: row.GroupId.Trim(),
                        GroupName: string.IsNullOrWhiteSpace(row.GroupTitle) ? row.GroupId.Trim() : row.GroupTitle.Trim(),
                        Item: item);
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "NavMenuItemRef lookup failed for entity {EntityKey}.", entityTarget);
            }

            // The base fallback matches EntityKey only and ignores menuItemKey; the first group in
            // base order that holds the entity wins.
            IReadOnlyList<NavMenuGroupView> groups = _schemaProvider.GetBaseNavMenuGroups();
            _log.LogInformation("NavMenuItemRef {EntityKey} load from groups {Count}", entityKey, groups.Count);
            for (int gi = 0; gi < groups.Count; gi++)
            {
                var group = groups[gi];
                for (int ii = 0; ii < group.Items.Count; ii++)
                {
                    var item = group.Items[ii];
                    if (string.Equals(item.EntityKey, entityTarget, StringComparison.OrdinalIgnoreCase))
                    {
                        _log.LogInformation("NavMenuItemRef {EntityKey} found {GroupTitle}.", entityKey, group.Title);
                        return new NavMenuItemReferenceView(
                            GroupId: group.Id,
                            GroupName: group.Title,
                            Item: item);
                    }
                }
            }

            _log.LogWarning("NavMenuItemRef {EntityKey} not found", entityKey);
            return null;
        }

        /// <summary>
        /// Finds an item by group key and menu path; the path is trimmed of spaces and slashes
        /// first, so "/orders/" is looked up as "orders", and either argument blank returns null.
        /// </summary>
        public NavMenuItemReferenceView? FindNavMenuItemReferenceByPath(string groupId, string path)
        {
            _log.LogInformation("Finding NavMenuItemRefPath for group {GroupId} path {Path}", groupId, path);
            var groupTarget = (groupId ?? "").Trim();
            var pathTarget = (path ?? "").Trim().Trim('/');
            if (groupTarget.Length == 0 || pathTarget.Length == 0)
            {
                return null;
            }

            try
            {
                using var conn = _appDb.CreateConnection("NavMenuItemRefPath");
                conn.Open();
                // The stored MenuPath must equal the slash-trimmed value, so rows saved with a
                // leading or trailing slash are not matched here.
                var row = conn.QueryFirstOrDefault<NavMenuItemReferenceRow>(
                    """
                    SELECT TOP (1)
                        g.GroupKey AS GroupId,
                        g.Title AS GroupTitle,
                        i.EntityKey,
                        i.Title AS ItemTitle,
                        i.DisplayOrder AS ItemOrder,
                        i.Href,
                        i.Icon,
                        i.MenuPath
                    FROM dbo.sys_MenuItem i
                    INNER JOIN dbo.sys_MenuGroup g ON g.ID = i.MenuGroupID
                    WHERE ISNULL(i.IsActive, 1) = 1
                      AND ISNULL(g.IsActive, 1) = 1
                      AND g.GroupKey = @GroupId
                      AND i.MenuPath = @MenuPath
                    ORDER BY i.DisplayOrder, i.ID
                    """,
                    new
                    {
                        GroupId = groupTarget,
                        MenuPath = pathTarget
                    });

                if (row is not null &&
                    !string.IsNullOrWhiteSpace(row.GroupId))
                {
                    // Without a stored EntityKey the item is keyed by the requested path.
                    var entity = string.IsNullOrWhiteSpace(row.EntityKey) ? pathTarget : row.EntityKey!.Trim();
                    var title = string.IsNullOrWhiteSpace(row.ItemTitle) ? entity : row.ItemTitle!.Trim();
                    var item = new NavMenuItemView(
                        EntityKey: entity,
                        Title: title,
                        Order: row.ItemOrder <= 0 ? 10 : row.ItemOrder,
                        Href: row.Href?.Trim(),
                        Icon: row.Icon?.Trim(),
                        Path: row.MenuPath?.Trim());

                    return new NavMenuItemReferenceView(
                        GroupId: row.GroupId.Trim(),
                        GroupName: string.IsNullOrWhiteSpace(row.GroupTitle) ? row.GroupId.Trim() : row.GroupTitle!.Trim(),
                        Item: item);
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "NavMenuItemRefPath DB lookup failed for group {GroupId} path {Path}.", groupTarget, pathTarget);
            }

            // Fall back to base (code) menu groups.
            var baseGroups = _schemaProvider.GetBaseNavMenuGroups();
            // In the base fallback only the group with the requested id is searched, and item
            // paths are compared to the trimmed path ignoring case.
            for (int gi = 0; gi < baseGroups.Count; gi++)
            {
                var group = baseGroups[gi];
                if (!string.Equals(group.Id, groupTarget, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                for (int ii = 0; ii < group.Items.Count; ii++)
                {
                    var item = group.Items[ii];
                    if (string.Equals(item.Path, pathTarget, StringComparison.OrdinalIgnoreCase))
                    {
                        return new NavMenuItemReferenceView(
                            GroupId: group.Id,
                            GroupName: group.Title,
                            Item: item);
                    }
                }
            }

            return null;
        }

        public async Task SaveMenuSchemaConfigAsync(
            MenuSchemaDesignerConfigDocument document,
            string updatedBy,
            CancellationToken cancellationToken = default)
        {
            // Validation throws InvalidOperationException, or a JSON exception for malformed
            // schema JSON, before any write, so a bad document leaves the tables untouched.
            ArgumentNullException.ThrowIfNull(document);

            ValidateMenuSchemaDocument(document);
            await SaveMenuSchemaTablesAsync(document, updatedBy, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpsertMenuGroupsAsync(
            IEnumerable<DesignerMenuGroupConfig> groups,
            string updatedBy,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(groups);
            // Unlike SaveMenuSchemaConfigAsync, no validation is done here, so a "settings" group
            // is not rejected at this layer.
            await _menuSchemaRepository.UpsertMenuGroupsAsync(groups, updatedBy, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Persists group menu permissions to sys_MenuPermission.</summary>
        public async Task SavePermissionsAsync(
            GroupAclPermissionDocument document,
            string updatedBy,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(document);

            // ValidatePermissionDocument rewrites each rule's Allow list (normalized and
            // deduplicated) in place, so it must run before the rows are saved.
            ValidatePermissionDocument(document);
            await SaveMenuPermissionRowsAsync(document, updatedBy, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Async twin of LoadRuntimeData with the same SQL and mapping; a change to either must be
        /// made in both.
        /// </summary>
        private async Task<NavMenuRuntimeData> LoadRuntimeDataAsync(CancellationToken cancellationToken)
        {
            await using var conn = _appDb.CreateConnection("loadMenus");
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            // The batch returns three result sets in a fixed order: active groups, active items,
            // and group permission rows.
            const string sql = """
                SELECT ID, GroupKey, Title, DisplayOrder, IsSystem
                FROM dbo.sys_MenuGroup
                WHERE ISNULL(IsActive, 1) = 1
                ORDER BY DisplayOrder, ID;

                SELECT ID, MenuGroupID, ParentMenuItemID, MenuLevel, DisplayOrder, IsCustom, MenuItemKey, EntityKey, Title, MenuPath, Href, Icon
                FROM dbo.sys_MenuItem
                WHERE ISNULL(IsActive, 1) = 1
                ORDER BY MenuGroupID, DisplayOrder, ID;

                SELECT PrincipalID, PermissionKey
                FROM dbo.sys_MenuPermission
                WHERE PrincipalType = 'group';
                """;

            using var multi = await conn.QueryMultipleAsync(
                new CommandDefinition(sql, cancellationToken: cancellationToken))
                .ConfigureAwait(false);

            // Results must be read in the same order as the statements in the batch.
            var groupRows = (await multi.ReadAsync<MenuGroupRow>().ConfigureAwait(false)).ToList();
            var itemRows = (await multi.ReadAsync<MenuItemRow>().ConfigureAwait(false)).ToList();
            var permissionRows = (await multi.ReadAsync<MenuPermissionRow>().ConfigureAwait(false)).ToList();
            // Items keep the SQL order (DisplayOrder, ID) inside each group; items whose
            // MenuGroupID matches no active group are never attached to a config.
            var itemsByGroupId = itemRows
                .GroupBy(x => x.MenuGroupID)
                .ToDictionary(g => g.Key, g => g.ToList());

            var cfgGroups = new List<DesignerMenuGroupConfig>();
            foreach (var g in groupRows)
            {
                // An active group with no active items still yields a config with an empty item
                // list.
                var items = itemsByGroupId.TryGetValue(g.ID, out var list) ? list : [];
                cfgGroups.Add(new DesignerMenuGroupConfig
                {
                    Id = g.GroupKey,
                    Title = g.Title,
                    Items = items.Select(i => new DesignerMenuItemConfig
                    {
                        MenuItemKey = i.MenuItemKey,
                        Mode = i.IsCustom ? "custom" : "default",
                        Level = i.MenuLevel,
                        EntityKey = i.EntityKey,
                        Title = i.Title,
                        Path = i.MenuPath,
                        Href = i.Href,
                        Icon = i.Icon,
                        Order = i.DisplayOrder

                    }).ToList(),
                });
            }

            // Maps principal id to a case-insensitive set of normalized permission keys; duplicate
            // keys for the same group collapse into one entry.
            var groupPermissionAllowSet = new Dictionary<int, HashSet<string>>();
            foreach (var row in permissionRows)
            {
                // Rows with a non-positive principal id are ignored, matching the skip rule used
                // when saving.
                if (row.PrincipalID <= 0)
                {
                    continue;
                }

                var key = GroupAclPermissionKeys.Normalize(row.PermissionKey);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                if (!groupPermissionAllowSet.TryGetValue((int)row.PrincipalID, out var set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    groupPermissionAllowSet[(int)row.PrincipalID] = set;
                }

                set.Add(key);
            }

            return new NavMenuRuntimeData(cfgGroups, groupPermissionAllowSet);
        }

        /// <summary>
        /// Synchronous load with logging around it; exceptions are not caught here, and every
        /// caller shown wraps the call in try/catch.
        /// </summary>
        private NavMenuRuntimeData GetRuntimeMenus()
        {
            _log.LogInformation("Nav menu runtime data loading");
            var runtimeData = LoadRuntimeData();
            _log.LogInformation("Nav menu runtime data loaded");
            return runtimeData;
        }

        /// <summary>
        /// Synchronous copy of LoadRuntimeDataAsync, used by the sync merge and lookup paths.
        /// </summary>
        private NavMenuRuntimeData LoadRuntimeData()
        {
            using var conn = _appDb.CreateConnection("loadMenus");
            conn.Open();

            const string sql = """
                SELECT ID, GroupKey, Title, DisplayOrder, IsSystem
                FROM dbo.sys_MenuGroup
                WHERE ISNULL(IsActive, 1) = 1
                ORDER BY DisplayOrder, ID;

                SELECT ID, MenuGroupID, ParentMenuItemID, MenuLevel, DisplayOrder, IsCustom, MenuItemKey, EntityKey, Title, MenuPath, Href, Icon
                FROM dbo.sys_MenuItem
                WHERE ISNULL(IsActive, 1) = 1
                ORDER BY MenuGroupID, DisplayOrder, ID;

                SELECT PrincipalID, PermissionKey
                FROM dbo.sys_MenuPermission
                WHERE PrincipalType = 'group';
                """;

            using var multi = conn.QueryMultiple(sql);
            var groupRows = multi.Read<MenuGroupRow>().ToList();
            var itemRows = multi.Read<MenuItemRow>().ToList();
            var permissionRows = multi.Read<MenuPermissionRow>().ToList();
            var itemsByGroupId = itemRows
                .GroupBy(x => x.MenuGroupID)
                .ToDictionary(g => g.Key, g => g.ToList());

            var cfgGroups = new List<DesignerMenuGroupConfig>();
            foreach (var g in groupRows)
            {
                var items = itemsByGroupId.TryGetValue(g.ID, out var list) ? list : [];
                cfgGroups.Add(new DesignerMenuGroupConfig
                {
                    Id = g.GroupKey,
                    Title = g.Title,
                    Items = items.Select(i => new DesignerMenuItemConfig
                    {
                        MenuItemKey = i.MenuItemKey,
                        Mode = i.IsCustom ? "custom" : "default",
                        Level = i.MenuLevel,
                        EntityKey = i.EntityKey,
                        Title = i.Title,
                        Path = i.MenuPath,
                        Href = i.Href,
                        Icon = i.Icon,
                        Order = i.DisplayOrder

                    }).ToList(),
                });
            }

            var groupPermissionAllowSet = new Dictionary<int, HashSet<string>>();
            foreach (var row in permissionRows)
            {
                if (row.PrincipalID <= 0)
                {
                    continue;
                }

                var key = GroupAclPermissionKeys.Normalize(row.PermissionKey);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                if (!groupPermissionAllowSet.TryGetValue((int)row.PrincipalID, out var set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    groupPermissionAllowSet[(int)row.PrincipalID] = set;
                }

                set.Add(key);
            }

            return new NavMenuRuntimeData(cfgGroups, groupPermissionAllowSet);
        }

        private IReadOnlyList<NavMenuGroupView> GetRuntimeNavGroups()
        {
            // Returns only the merged groups from the full load, discarding the permission map.
            return GetRuntimeNavGroupsAndPermissions().Groups;
        }

        /// <summary>Merges sys_MenuGroup/sys_MenuItem runtime menus onto code base list.</summary>
        private (IReadOnlyList<NavMenuGroupView> Groups, IReadOnlyDictionary<int, HashSet<string>> GroupPermissionCache) GetRuntimeNavGroupsAndPermissions()
        {
            _log.LogInformation("Nav menu GetRuntimeNavGroupsAndPermissions");
            // Works on a new list made by ToList, so the additions and reordering below do not
            // change the provider's list.
            var groups = _schemaProvider.GetBaseNavMenuGroups().ToList();
            NavMenuRuntimeData runtimeData;
            try
            {
                runtimeData = GetRuntimeMenus();
            }
            catch (Exception ex)
            {
                // On failure the permission map is empty, so no group receives any permission from
                // this load.
                _log.LogWarning(ex, "Runtime menu data unavailable; falling back to embedded/base nav menu.");
                return (groups, new Dictionary<int, HashSet<string>>());
            }

            if (runtimeData.MenuGroups.Count == 0)
            {
                // With no runtime groups the base list is returned in code order, but permissions
                // from the database are still returned.
                return (groups, runtimeData.GroupPermissionAllowSet);
            }

            // ToDictionary throws if two base groups have ids that differ only by case, so base
            // ids must be unique ignoring case.
            var byId = groups.ToDictionary(g => g.Id, StringComparer.OrdinalIgnoreCase);

            foreach (var override_ in runtimeData.MenuGroups)
            {
                var id = override_.Id.Trim();
                // Blank ids and "settings" are skipped, keeping the settings menu as coded;
                // ValidateMenuSchemaDocument also rejects saving such groups.
                if (id.Length == 0 ||
                    string.Equals(id, "settings", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var customItems = override_.Items
                    .Select((x, i) => BuildCustomItem(id, x, i))
                    .Where(x => x is not null)
                    .Cast<NavMenuItemView>()
                    .ToList();

                // A group known only from the database is appended at the end here; its final
                // position is set by the reorder below.
                if (!byId.TryGetValue(id, out var found))
                {
                    var title = string.IsNullOrWhiteSpace(override_.Title) ? id : override_.Title.Trim();
                    var custom = new NavMenuGroupView(
                        Id: id,
                        Title: title,
                        Key: id,
                        Kind: NavMenuKind.Custom,
                        Items: customItems);
                    byId[id] = custom;
                    groups.Add(custom);
                    continue;
                }

                // Runtime items first: e.g. a runtime item and a base item both with EntityKey
                // "orders" and Path "list" share the key "ek:orders|p:list", and the runtime one
                // is kept with its title.
                var merged = customItems.ToList();
                merged.AddRange(found.Items);
                // Same route/key may appear in base menu and runtime menu (e.g. reload sync) — keep first only, the stored row (it may retitle the item).
                merged = merged
                    .GroupBy(RuntimeNavItemMergeKey, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
                // Sorts by Order, then Title ignoring case when orders are equal.
                merged.Sort((a, b) =>
                {
                    if (a.Order == b.Order)
                    {
                        return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                    }

                    return a.Order.CompareTo(b.Order);
                });

                var updated = found with
                {
                    Items = merged,
                    Title = string.IsNullOrWhiteSpace(override_.Title) ? found.Title : override_.Title.Trim()
                };
                // Updating byId means a later runtime row with the same id merges into this
                // result, not into the original base group.
                byId[id] = updated;
                var pos = groups.FindIndex(g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase));
                if (pos >= 0)
                {
                    groups[pos] = updated;
                }
            }

            // Preserve sys_MenuGroup.DisplayOrder (nav order in DB) before forcing "settings" last.
            var runtimeOrder = runtimeData.MenuGroups
                .Select((g, i) => new { Id = g.Id?.Trim() ?? "", Index = i })
                .Where(x => x.Id.Length > 0 && !string.Equals(x.Id, "settings", StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Index, StringComparer.OrdinalIgnoreCase);
            // Groups found in the database are ordered by their first position in the runtime
            // list, which follows DisplayOrder then ID. Groups present only in code get
            // int.MaxValue and keep their base order after them. Example: base [bh, mh, kho,
            // settings] with DB [kho, bh] gives kho, bh, mh, settings.
            if (runtimeOrder.Count > 0)
            {
                groups = groups
                    .Select((g, i) => new { Group = g, BaseIndex = i })
                    .OrderBy(x => runtimeOrder.TryGetValue(x.Group.Id, out var o) ? o : int.MaxValue)
                    .ThenBy(x => x.BaseIndex)
                    .Select(x => x.Group)
                    .ToList();
            }

            // Keep "settings" last in the nav.
            var settingsPos = groups.FindIndex(x => string.Equals(x.Id, "settings", StringComparison.OrdinalIgnoreCase));
            // "settings" is moved to the end whatever the database order says; nothing moves when
            // it is already last or absent.
            if (settingsPos >= 0 && settingsPos != groups.Count - 1)
            {
                var st = groups[settingsPos];
                groups.RemoveAt(settingsPos);
                groups.Add(st);
            }

            return (groups, runtimeData.GroupPermissionAllowSet);
        }

        /// <summary>
        /// Turns one designer item into a nav item, deriving an href when none is stored. Example:
        /// group "bh", Path "/orders/", no EntityKey, no Href, Order null, index 2 gives href
        /// "/bh/orders", entity key "orders", title "orders" and order 30.
        /// </summary>
        private static NavMenuItemView? BuildCustomItem(string groupId, DesignerMenuItemConfig item, int index)
        {
            // A missing order defaults to (index + 1) * 10, so the first three items get 10, 20
            // and 30.
            var order = item.Order ?? ((index + 1) * 10);
            var entityKey = (item.EntityKey ?? "").Trim();
            var path = (item.Path ?? "").Trim().Trim('/');
            var href = (item.Href ?? "").Trim();
            // An explicit href wins; otherwise path is preferred over entity key to build
            // "/{groupId}/{segment}".
            if (href.Length == 0)
            {
                if (path.Length > 0)
                {
                    href = $"/{groupId}/{path}";
                }
                else if (entityKey.Length > 0)
                {
                    href = $"/{groupId}/{entityKey}";
                }
            }

            if (href.Length == 0)
            {
                // An item with no href, no path and no entity key cannot be linked and is dropped
                // by callers filtering out null.
                return null;
            }

            if (entityKey.Length == 0)
            {
                // The "custom{n}" key only arises when an explicit href is set without an entity
                // key or path, e.g. index 0 gives "custom1".
                entityKey = path.Length > 0 ? path : $"custom{index + 1}";
            }

            var title = string.IsNullOrWhiteSpace(item.Title) ? entityKey : item.Title.Trim();
            var customPath = path.Length > 0 ? path : null;
            return new NavMenuItemView(
                EntityKey: entityKey,
                Title: title,
                Order: order,
                Href: href,
                Icon: item.Icon?.Trim(),
                Path: customPath);
        }

        /// <summary>Same URL path in different groups is allowed; within one group one row per path.</summary>
        private static string RuntimeNavItemMergeKey(NavMenuItemView x)
        {
            // Builds the dedupe key used when merging runtime and base items. Entity key plus path
            // is used when both exist, then entity key alone, then path, then href, all
            // lowercased. For example EntityKey "Orders" with Path "/List/" gives
            // "ek:orders|p:list", and Path "reports" alone gives "p:reports".
            var ek = (x.EntityKey ?? "").Trim().ToLowerInvariant();
            var pathSegment = (x.Path ?? "").Trim().Trim('/').ToLowerInvariant();
            if (ek.Length > 0)
            {
                return pathSegment.Length > 0
                    ? "ek:" + ek + "|p:" + pathSegment
                    : "ek:" + ek;
            }

            if (pathSegment.Length > 0)
            {
                return "p:" + pathSegment;
            }

            // Items with no entity key and no path are keyed by href only, so two such items with
            // the same href collapse into one.
            var href = (x.Href ?? "").Trim().ToLowerInvariant();
            return "href:" + href;
        }

        /// <summary>
        /// sys_MenuColumn can lag behind Embedded clamps (code has Editable=false, DB still true after upsert).
        /// </summary>
        internal static List<EntityColumn>? TryClampEditableFalseFromEmbedded(
            List<EntityColumn>? embeddedColumns,
            List<EntityColumn>? runtimeColumns)
        {
            // Returns null when either list is null or empty or when nothing needed changing, so a
            // caller can keep the original list; any non-null result is a new list.
            if (embeddedColumns is null || embeddedColumns.Count == 0 || runtimeColumns is null || runtimeColumns.Count == 0)
            {
                return null;
            }

            // Names of columns the code marks read-only, trimmed and compared ignoring case.
            var readOnlyInCode = embeddedColumns
                .Where(c => !string.IsNullOrWhiteSpace(c.Name) && !c.Editable)
                .Select(c => c.Name.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var changed = false;
            var patched = new List<EntityColumn>(runtimeColumns.Count);
            foreach (var col in runtimeColumns)
            {
                // Columns without a name, not read-only in code, or already non-editable are
                // copied unchanged.
                if (string.IsNullOrWhiteSpace(col.Name) ||
                    !readOnlyInCode.Contains(col.Name.Trim()) ||
                    !col.Editable)
                {
                    patched.Add(col);
                    continue;
                }

                changed = true;
                // Only columns that are read-only in code but still editable at runtime are
                // replaced, e.g. code "Price" Editable=false with runtime "price" Editable=true
                // becomes Editable=false.
                patched.Add(col.WithEditable(false));
            }

            return changed ? patched : null;
        }

        private async Task SaveMenuSchemaTablesAsync(
            MenuSchemaDesignerConfigDocument menuSchemaDocument,
            string updatedBy,
            CancellationToken cancellationToken)
        {
            // Save menu group + item to sys_MenuGroup/sys_MenuItem
            await _menuSchemaRepository.SaveMenuGroupsAndItemsAsync(menuSchemaDocument, updatedBy, cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task SaveMenuPermissionRowsAsync(
            GroupAclPermissionDocument permissionDocument,
            string updatedBy,
            CancellationToken cancellationToken)
        {
            // Replaces every group permission row in one transaction: delete all, then insert from
            // the document. Disposing the transaction uncommitted rolls it back, so a failure
            // mid-way leaves the previous rows in place.
            await using var conn = _appDb.CreateConnection("menuPermissionSave");
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var tx = await conn.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // Deletes rows for every group, not only those in the document, so a group left out of
            // the document loses all of its permissions.
            await conn.ExecuteAsync(
                new CommandDefinition(
                    "DELETE FROM dbo.sys_MenuPermission WHERE PrincipalType = 'group';",
                    transaction: tx,
                    cancellationToken: cancellationToken))
                .ConfigureAwait(false);

            foreach (var rule in permissionDocument.GroupRules)
            {
                // Groups with a non-positive id are skipped; validation already rejects them, so
                // this only matters if validation is bypassed.
                if (rule.GroupId <= 0)
                {
                    continue;
                }

                foreach (var rawKey in rule.Allow)
                {
                    var key = GroupAclPermissionKeys.Normalize(rawKey);
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    // The normalized key is stored as-is and also split into group, item and CRUD
                    // columns by ParsePermissionGrant.
                    var parsed = ParsePermissionGrant(key);
                    await conn.ExecuteAsync(
                        new CommandDefinition(
                            """
                            INSERT INTO dbo.sys_MenuPermission
                                (PrincipalType, PrincipalID, PermissionKey, MenuGroupKey, MenuItemKey, CanView, CanCreate, CanEdit, CanDelete, UpdatedBy, UpdatedAgent)
                            VALUES
                                ('group', @PrincipalID, @PermissionKey, @MenuGroupKey, @MenuItemKey, @CanView, @CanCreate, @CanEdit, @CanDelete, @UpdatedBy, @UpdatedAgent);
                            """,
                            new
                            {
                                PrincipalID = rule.GroupId,
                                PermissionKey = key,
                                parsed.MenuGroupKey,
                                parsed.MenuItemKey,
                                parsed.CanView,
                                parsed.CanCreate,
                                parsed.CanEdit,
                                parsed.CanDelete,
                                UpdatedBy = updatedBy ?? "",
                                UpdatedAgent = "Sydara.MenuSchemaDesigner"
                            },
                            transaction: tx,
                            cancellationToken: cancellationToken))
                        .ConfigureAwait(false);
                }
            }

            // Nothing is visible to other connections until this commit succeeds.
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        private static void ValidateMenuSchemaDocument(MenuSchemaDesignerConfigDocument document)
        {
            // Throws on the first group with a blank id or the id "settings", which the runtime
            // merge also refuses to override.
            foreach (var group in document.MenuGroups)
            {
                if (string.IsNullOrWhiteSpace(group.Id))
                {
                    throw new InvalidOperationException("Menu group id cannot be empty.");
                }

                if (string.Equals(group.Id.Trim(), "settings", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Custom menu under 'settings' group is not allowed.");
                }
            }

            foreach (var item in document.SchemaOverrides)
            {
                if (string.IsNullOrWhiteSpace(item.EntityKey))
                {
                    throw new InvalidOperationException("schemaOverrides.entityKey cannot be empty.");
                }

                if (string.IsNullOrWhiteSpace(item.SchemaJson))
                {
                    throw new InvalidOperationException($"schemaOverrides[{item.EntityKey}] schemaJson cannot be empty.");
                }

                // JsonSerializer throws JsonException for malformed JSON, while the literal "null"
                // deserializes to null and reaches the check below.
                var parsed = JsonSerializer.Deserialize<EntitySchema>(item.SchemaJson, JsonOpts);
                if (parsed is null)
                {
                    throw new InvalidOperationException($"schemaOverrides[{item.EntityKey}] invalid JSON.");
                }

                // The override's own key replaces any entityKey inside the JSON before
                // EntitySchema.Validate runs.
                parsed.EntityKey = item.EntityKey.Trim();
                parsed.Validate();
            }
        }

        private static void ValidatePermissionDocument(GroupAclPermissionDocument document)
        {
            // Throws on the first rule with GroupId <= 0; rules before it have already been
            // rewritten.
            foreach (var rule in document.GroupRules)
            {
                if (rule.GroupId <= 0)
                {
                    throw new InvalidOperationException("groupRules.groupId must be > 0.");
                }

                // Rewrites Allow in place: e.g. [" Menu:BH/Orders ", "menu:bh/orders", ""] becomes
                // ["menu:bh/orders"].
                rule.Allow = rule.Allow
                    .Select(NormalizePermissionKey)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        public static string BuildPermissionKey(string groupId, string itemKey)
        {
            // Example: (" BH ", "Orders") gives "menu:bh/orders"; a null argument throws through
            // Trim.
            return $"menu:{groupId.Trim().ToLowerInvariant()}/{itemKey.Trim().ToLowerInvariant()}";
        }

        public static string NormalizePermissionKey(string key)
        {
            // Null becomes empty; otherwise the key is trimmed and lowercased with invariant
            // culture.
            return (key ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Only PropertyNameCaseInsensitive applies to the deserialization done in this file; the
        /// other settings affect writing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        private static PermissionGrant ParsePermissionGrant(string normalizedKey)
        {
            // Prefixes are matched ordinally, so the key must already be lowercased; e.g.
            // "menugroup:bh" gives group "bh" with view only.
            if (normalizedKey.StartsWith("menugroup:", StringComparison.Ordinal))
            {
                return new PermissionGrant(
                    normalizedKey["menugroup:".Length..].Trim(),
                    null,
                    CanView: true,
                    CanCreate: false,
                    CanEdit: false,
                    CanDelete: false);
            }

            if (normalizedKey.StartsWith("menu:", StringComparison.Ordinal))
            {
                // "menu:bh/orders" gives group "bh" and item "orders". Without a slash after the
                // first character the whole remainder is the item key, e.g. "menu:orders" or
                // "menu:/x" giving item "/x".
                var menuPath = normalizedKey["menu:".Length..];
                var slash = menuPath.IndexOf('/');
                return slash > 0
                    ? new PermissionGrant(
                        menuPath[..slash],
                        menuPath[(slash + 1)..],
                        CanView: true,
                        CanCreate: false,
                        CanEdit: false,
                        CanDelete: false)
                    : new PermissionGrant(null, menuPath, CanView: true, CanCreate: false, CanEdit: false, CanDelete: false);
            }

            if (normalizedKey.StartsWith("control:", StringComparison.Ordinal))
            {
                // "control:orders:edit" splits into ["control", "orders", "edit"], granting
                // CanEdit on item "orders"; segments after the third are ignored.
                var parts = normalizedKey.Split(':', StringSplitOptions.TrimEntries);
                var itemKey = parts.Length > 1 ? parts[1] : "";
                var action = parts.Length > 2 ? parts[2] : "";
                // An unknown or missing action still stores a row for the item, with every flag
                // false.
                return action switch
                {
                    "create" => new PermissionGrant(null, itemKey, CanView: false, CanCreate: true, CanEdit: false, CanDelete: false),
                    "edit" => new PermissionGrant(null, itemKey, CanView: false, CanCreate: false, CanEdit: true, CanDelete: false),
                    "delete" => new PermissionGrant(null, itemKey, CanView: false, CanCreate: false, CanEdit: false, CanDelete: true),
                    _ => new PermissionGrant(null, itemKey, CanView: false, CanCreate: false, CanEdit: false, CanDelete: false)
                };
            }

            // Keys with any other prefix are stored with no group or item key and view only.
            return new PermissionGrant(null, null, CanView: true, CanCreate: false, CanEdit: false, CanDelete: false);
        }

        /// <summary>
        /// Dapper maps result columns onto these properties by name.
        /// </summary>
        private sealed class MenuGroupRow
        {
            public string GroupKey { get; set; } = "";
            public long ID { get; set; }
            public string? Title { get; set; }
            public int DisplayOrder { get; set; }
            public bool IsSystem { get; set; }
        }

        private sealed class MenuItemRow
        {
            public long ID { get; set; }
            public long MenuGroupID { get; set; }
            public long? ParentMenuItemID { get; set; }
            public int MenuLevel { get; set; }
            public int DisplayOrder { get; set; }
            public bool IsCustom { get; set; }
            public string? MenuItemKey { get; set; }
            public string? EntityKey { get; set; }
            public string? Title { get; set; }
            public string? MenuPath { get; set; }
            public string? Href { get; set; }
            public string? Icon { get; set; }
        }

        private sealed class MenuPermissionRow
        {
            public long PrincipalID { get; set; }
            public string PermissionKey { get; set; } = "";
        }

        /// <summary>
        /// SQL aliases such as ItemTitle and ItemOrder must match these property names for Dapper
        /// to fill them.
        /// </summary>
        private sealed class NavMenuItemReferenceRow
        {
            public string? GroupId { get; set; }
            public string? GroupTitle { get; set; }
            public string? EntityKey { get; set; }
            public string? ItemTitle { get; set; }
            public int ItemOrder { get; set; }
            public string? Href { get; set; }
            public string? Icon { get; set; }
            public string? MenuPath { get; set; }
        }

        private sealed class NavMenuGroupReferenceRow
        {
            public string? GroupId { get; set; }
            public string? GroupTitle { get; set; }
        }

        /// <summary>
        /// Column values for one sys_MenuPermission insert; for "menu:" keys without a slash
        /// MenuGroupKey is null, and for "control:" keys it is always null.
        /// </summary>
        private sealed record PermissionGrant(
            string? MenuGroupKey,
            string? MenuItemKey,
            bool CanView,
            bool CanCreate,
            bool CanEdit,
            bool CanDelete);
    }
}
