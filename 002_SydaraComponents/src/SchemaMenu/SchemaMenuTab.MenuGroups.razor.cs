/*
 * Backs the menu-group part of a schema designer tab: the editable group rows in _menuGroupRows
 * decide which entities appear in which menu group, and edits to them are written back into the
 * designer document stored as _menuSchemaJson. Callers change the rows first, then
 * SyncAndPersistMenuDocumentFromGroupRowsAsync validates them, copies them into a freshly
 * deserialized document and persists it, and RefreshAssignedMenuGroupId then realigns the group
 * dropdown with _selectedEntityKey. The id "settings" is refused as a target at every entry point.
 * Creating or cloning custom entities through the key overlay feeds into the same persistence
 * path, and helpers format preview rows and quote SQL identifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Sydara.Components.SchemaMenu
{
    public partial class SchemaMenuTab : ComponentBase
    {
        /// <summary>
        /// Maps a dynamic row to Name/Value cells. Supports objects that
        /// implement <see cref="IDictionary{TKey,TValue}"/> (e.g. ExpandoObject); ordering by name.
        /// </summary>
        private static List<ListPreviewCell> MapDynamicRowToCells(object? row)
        {
            // A null row yields no cells rather than throwing, so the preview shows an empty row.
            if (row == null)
                return new List<ListPreviewCell>();

            // Only string-keyed dictionaries such as ExpandoObject produce cells; any other row
            // type ends in the catch below and yields an empty list.
            IDictionary<string, object?>? dict = row as IDictionary<string, object?>;
            if (dict == null)
            {
                try
                {
                    dict = (IDictionary<string, object?>)row;
                }
                catch
                {
                    return new List<ListPreviewCell>();
                }
            }

            // Keys are sorted case-insensitively, so a row with keys "b" then "A" produces cells
            // A, b whatever the insertion order.
            return dict
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new ListPreviewCell { Name = kv.Key, Value = FormatPreviewCell(kv.Value) })
                .ToList();
        }

        private static string FormatPreviewCell(object? value)
        {
            // Database nulls (DBNull) and CLR nulls both render as empty text.
            if (value == null || value is DBNull)
                return string.Empty;

            // Invariant culture keeps numbers and dates the same for every user locale, e.g. 1.5
            // renders as "1.5", never "1,5".
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>SQL Server bracketed quoting so reserved keywords and odd column names are valid in the preview SELECT.</summary>
        private static string BracketSqlIdentifier(string name)
        {
            // Validation runs before quoting, so a rejected name fails here and never reaches the
            // SQL text.
            SqlIdentifierValidator.EnforceValid(name, "name");
            // Each closing bracket is doubled, e.g. a]b becomes [a]]b], so the name cannot end the
            // quoted identifier early.
            return "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
        }

        /// <summary>
        /// Creates new group, item, list and Query dictionary objects, so the document built from
        /// the result holds no references to the editable rows. The copied Query dictionary always
        /// uses case-insensitive keys, whatever comparer the source used.
        /// </summary>
        internal static List<DesignerMenuGroupConfig> CloneMenuGroups(IEnumerable<DesignerMenuGroupConfig> source) =>
            source.Select(g => new DesignerMenuGroupConfig
            {
                Id = g.Id,
                Title = g.Title,
                Items = g.Items.Select(i => new DesignerMenuItemConfig
                {
                    MenuItemKey = i.MenuItemKey,
                    Mode = i.Mode,
                    Level = i.Level,
                    EntityKey = i.EntityKey,
                    Title = i.Title,
                    Path = i.Path,
                    Href = i.Href,
                    Icon = i.Icon,
                    Order = i.Order,
                    Query = i.Query == null
                        ? null
                        : new Dictionary<string, string>(i.Query, StringComparer.OrdinalIgnoreCase)
                }).ToList()
            }).ToList();

        /// <summary>Removes the menu row from the source group and appends it to the target group with the next <see cref="DesignerMenuItemConfig.Order"/>.</summary>
        private void MoveMenuItemToGroup(DesignerMenuGroupConfig? sourceGroup, DesignerMenuItemConfig? item, string? targetGroupId)
        {
            // Any missing argument makes the move a no-op.
            if (sourceGroup == null || item == null || string.IsNullOrWhiteSpace(targetGroupId))
                return;

            var target = _menuGroupRows.FirstOrDefault(x => string.Equals(x.Id, targetGroupId, StringComparison.OrdinalIgnoreCase));
            // An unknown target id, or a target that is the source group itself, does nothing; the
            // id match here is case-insensitive but does not trim.
            if (target == null || ReferenceEquals(target, sourceGroup))
                return;

            // The item must really be in the source group; when Remove finds nothing the target is
            // left untouched, so an item never ends up in two groups this way.
            if (!sourceGroup.Items.Remove(item))
                return;

            // The order is computed before the item is added, so the item's previous order does
            // not count towards the target's maximum.
            var nextOrder = NextMenuItemOrderAfterExisting(target);
            item.Order = nextOrder;
            target.Items.Add(item);
        }

        private static int NextMenuItemOrderAfterExisting(DesignerMenuGroupConfig group)
        {
            // An empty group starts numbering at 10.
            if (group.Items.Count == 0)
                return 10;
            // Items without an Order count as 0; orders 10, 30 and null give 30 + 10 = 40, leaving
            // gaps of 10 between items.
            var max = group.Items.Select(x => x.Order ?? 0).DefaultIfEmpty(0).Max();
            return max + 10;
        }

        /// <summary>
        /// Target group for a newly created entity: prefer <paramref name="preferredMenuGroupId"/> when it exists on the document; otherwise reuse a <c>custom</c> group or create one.
        /// </summary>
        private static DesignerMenuGroupConfig ResolveMenuGroupForNewEntity(MenuSchemaDesignerConfigDocument doc, string? preferredMenuGroupId)
        {
            // A null or blank preference is treated as no preference.
            var pref = (preferredMenuGroupId ?? "").Trim();
            // The reserved settings group is never chosen even when preferred, so such requests
            // fall through to the custom group.
            if (pref.Length > 0 && !string.Equals(pref, "settings", StringComparison.OrdinalIgnoreCase))
            {
                // Stored ids are trimmed before comparing, so a group id " sales " matches the
                // preference "sales".
                var existing = doc.MenuGroups.FirstOrDefault(x => string.Equals((x.Id ?? "").Trim(), pref, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                    return existing;
            }

            // An existing custom group is reused; only when none exists is one created and
            // appended, which changes the passed document.
            var grp = doc.MenuGroups.FirstOrDefault(x => string.Equals((x.Id ?? "").Trim(), "custom", StringComparison.OrdinalIgnoreCase));
            if (grp == null)
            {
                grp = new DesignerMenuGroupConfig { Id = "custom", Title = "Custom", Items = new List<DesignerMenuItemConfig>() };
                doc.MenuGroups.Add(grp);
            }

            return grp;
        }

        /// <summary>
        /// Throws instead of returning a flag, so SyncAndPersistMenuDocumentFromGroupRowsAsync
        /// stops before any document is built or saved.
        /// </summary>
        private void EnsureMenuGroupsValid()
        {
            foreach (var g in _menuGroupRows)
            {
                if (string.IsNullOrWhiteSpace(g.Id))
                    throw new InvalidOperationException("Menu group id cannot be empty.");
                // Trimmed, case-insensitive check, so " Settings " is rejected as well.
                if (string.Equals(g.Id.Trim(), "settings", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Custom menu group id cannot be 'settings'.");
            }
        }

        /// <summary>Keeps the assign-to-group dropdown aligned with <see cref="_selectedEntityKey"/> and that entity’s menu membership.</summary>
        private void RefreshAssignedMenuGroupId()
        {
            // Cleared first, so no selection or an entity that is in no menu leaves the dropdown
            // empty.
            _assignedMenuGroupIdForEditor = null;
            if (string.IsNullOrWhiteSpace(_selectedEntityKey))
                return;

            // Uses the first match only; if an entity sits in several groups, the later ones are
            // not shown.
            if (TryFindMenuItemForEntity(_selectedEntityKey, out var group, out _) && group != null && !string.IsNullOrWhiteSpace(group.Id))
                _assignedMenuGroupIdForEditor = group.Id;
        }

        /// <summary>First menu row (any group) whose <see cref="DesignerMenuItemConfig.EntityKey"/> matches.</summary>
        private bool TryFindMenuItemForEntity(string entityKey, out DesignerMenuGroupConfig? group, out DesignerMenuItemConfig? item)
        {
            group = null;
            item = null;
            // Keys are trimmed on both sides and compared case-insensitively; a blank key never
            // matches.
            var ek = (entityKey ?? "").Trim();
            if (ek.Length == 0)
                return false;

            // Groups and their items are scanned in list order and the first hit wins.
            foreach (var g in _menuGroupRows)
            {
                foreach (var i in g.Items)
                {
                    if (string.Equals((i.EntityKey ?? "").Trim(), ek, StringComparison.OrdinalIgnoreCase))
                    {
                        group = g;
                        item = i;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Read-only label for the assign-to-menu autocomplete: title when set, always shows id in parentheses.</summary>
        private string FormatMenuGroupAutocompleteLabel(string? groupId)
        {
            // A blank id gives an empty label.
            if (string.IsNullOrWhiteSpace(groupId))
                return "";
            var g = _menuGroupRows.FirstOrDefault(x => string.Equals(x.Id, groupId, StringComparison.OrdinalIgnoreCase));
            // An id with no matching group is shown unchanged.
            if (g == null)
                return groupId;
            // Title "Sales" with id "sales_grp" gives "Sales (sales_grp)"; an untitled group gives
            // "sales_grp (sales_grp)".
            var title = string.IsNullOrWhiteSpace(g.Title) ? g.Id : g.Title;
            return $"{title} ({g.Id})";
        }

        /// <summary>
        /// Filters groups client-side: every whitespace-separated token must appear in the group id or title (case-insensitive).
        /// Empty input returns all groups except reserved <c>settings</c>.
        /// </summary>
        private Task<IEnumerable<string>> SearchAssignableMenuGroupsAsync(string? value, CancellationToken token)
        {
            // Cancellation is checked once at the start; the filtering itself runs synchronously.
            token.ThrowIfCancellationRequested();
            var raw = (value ?? "").Trim();
            // Input "sal grp" yields the tokens "sal" and "grp", and a group must match both.
            var tokens = raw.Length == 0
                ? Array.Empty<string>()
                : raw.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Groups with a blank id and the reserved settings id are dropped whether or not
            // search text is given.
            IEnumerable<DesignerMenuGroupConfig> q = _menuGroupRows.Where(g =>
                !string.IsNullOrWhiteSpace(g.Id) &&
                !string.Equals(g.Id.Trim(), "settings", StringComparison.OrdinalIgnoreCase));

            if (tokens.Length > 0)
            {
                q = q.Where(g =>
                {
                    var gid = g.Id ?? "";
                    var t = g.Title ?? "";
                    foreach (var part in tokens)
                    {
                        // Each token may match either the id or the title, so "sal" found in the
                        // title and "grp" found in the id still passes.
                        if (!gid.Contains(part, StringComparison.OrdinalIgnoreCase)
                            && !t.Contains(part, StringComparison.OrdinalIgnoreCase))
                            return false;
                    }

                    return true;
                });
            }

            // Ordered by display title (the id when untitled); ids differing only in case collapse
            // to the first one.
            var results = q
                .OrderBy(g => string.IsNullOrWhiteSpace(g.Title) ? g.Id : g.Title, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            // The query is deferred, so it runs against _menuGroupRows as they are when the caller
            // enumerates it.
            return Task.FromResult<IEnumerable<string>>(results);
        }

        /// <summary>Add, change, or remove the selected entity from exactly one designer menu group.</summary>
        private async Task OnMenuGroupForEntityChanged(string? value)
        {
            // Ignored while another operation holds the busy flag or when no entity is selected.
            if (string.IsNullOrWhiteSpace(_selectedEntityKey) || _tabBusy)
                return;

            await RunWithBusyAsync(async () =>
            {
                try
                {
                    // Clearing the autocomplete removes the entity from its menu group.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        await RemoveEntityFromMenuGroupsAsync(_selectedEntityKey);
                        return;
                    }

                    await AssignSelectedEntityToMenuGroupAsync(value);
                }
                catch (Exception ex)
                {
                    // Errors are shown instead of rethrown, and the dropdown is re-synced from the
                    // current rows.
                    Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
                    RefreshAssignedMenuGroupId();
                }
            });
        }

        private static void EnsureSchemaOverrideForEntity(MenuSchemaDesignerConfigDocument doc, string entityKey, string schemaJson)
        {
            // The key is trimmed and looked up case-insensitively; an existing override gets its
            // JSON replaced, so this adds at most one row per key.
            var ek = entityKey.Trim();
            var row = doc.SchemaOverrides.Find(x => string.Equals(x.EntityKey, ek, StringComparison.OrdinalIgnoreCase));
            if (row == null)
                doc.SchemaOverrides.Add(new DesignerSchemaOverrideConfig { EntityKey = ek, SchemaJson = schemaJson });
            else
                row.SchemaJson = schemaJson;
        }

        /// <summary>
        /// Steps run in a fixed order: validate rows, reload the stored document so its other
        /// sections survive, replace its groups with a copy of the rows, apply the optional
        /// mutation, persist, then refresh previews.
        /// </summary>
        private async Task SyncAndPersistMenuDocumentFromGroupRowsAsync(Action<MenuSchemaDesignerConfigDocument>? mutateDoc = null)
        {
            EnsureMenuGroupsValid();

            // A JSON literal null deserializes to null and falls back to an empty document.
            var doc = JsonSerializer.Deserialize<MenuSchemaDesignerConfigDocument>(_menuSchemaJson, JsonOpts)
                      ?? new MenuSchemaDesignerConfigDocument();
            doc.MenuGroups = CloneMenuGroups(_menuGroupRows);
            // The callback runs after the groups are replaced, so it only needs to touch other
            // sections such as schema overrides.
            mutateDoc?.Invoke(doc);

            await PersistAndRefreshAsync(doc);
            ReloadPreview();
            // The list preview is reloaded only while it is visible.
            if (_showSchemaPreview)
                await LoadListPreviewAsync();
        }

        /// <summary>Removes this entity from every group. Orphan schema rows under <see cref="MenuSchemaDesignerConfigDocument.SchemaOverrides"/> are left as-is (may still resolve entity JSON).</summary>
        private async Task RemoveEntityFromMenuGroupsAsync(string entityKey)
        {
            // An entity in no menu causes no save; only the dropdown is re-synced.
            if (!TryFindMenuItemForEntity(entityKey, out var group, out var item) || group == null || item == null)
            {
                RefreshAssignedMenuGroupId();
                return;
            }

            // Only the first matching item is removed, and the rows must change before persisting
            // because the sync step reads them.
            group.Items.Remove(item);
            await SyncAndPersistMenuDocumentFromGroupRowsAsync(null);
            RefreshAssignedMenuGroupId();
            Snackbar.Add(L["SchemaMenuDesigner_Msg_RemovedFromMenu"], Severity.Info);
        }

        private async Task AssignSelectedEntityToMenuGroupAsync(string targetGroupIdRaw)
        {
            var ek = _selectedEntityKey.Trim();
            var targetGroupId = targetGroupIdRaw.Trim();
            // Assigning to the reserved settings group is refused with a warning and nothing is
            // saved.
            if (string.Equals(targetGroupId, "settings", StringComparison.OrdinalIgnoreCase))
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_MenuGroupSettingsForbidden"], Severity.Warning);
                RefreshAssignedMenuGroupId();
                return;
            }

            // Unlike MoveMenuItemToGroup, this match trims the stored id.
            var target = _menuGroupRows.FirstOrDefault(x => string.Equals(x.Id?.Trim(), targetGroupId, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_MenuGroupNotFound"], Severity.Error);
                RefreshAssignedMenuGroupId();
                return;
            }

            // The return value is unused; sourceGroup and item stay null when the entity is in no
            // menu.
            TryFindMenuItemForEntity(ek, out var sourceGroup, out var item);
            if (sourceGroup != null && item != null)
            {
                // Already in the target group, so nothing is saved.
                if (string.Equals(sourceGroup.Id?.Trim(), target.Id?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    RefreshAssignedMenuGroupId();
                    return;
                }
            }

            // The schema JSON is gathered before any row changes, so if these awaits throw,
            // _menuGroupRows is still unchanged.
            var schemaJson = await GetCurrentSchemaJsonForKeyAsync(ek);
            if (string.IsNullOrWhiteSpace(schemaJson))
            {
                // Fallback chain: the stored schema, then the schema built from the editor, then
                // the one-column minimal schema.
                var s = await BuildEntitySchemaFromEditorAsync();
                schemaJson = s != null
                    ? JsonSerializer.Serialize(s, JsonOpts)
                    : JsonSerializer.Serialize(BuildMinimalCustomEntitySchema(ek), JsonOpts);
            }

            if (sourceGroup != null && item != null)
            {
                // An existing item is moved, keeping its key, mode and title and getting a new
                // order at the end of the target.
                MoveMenuItemToGroup(sourceGroup, item, target.Id);
            }
            else
            {
                // A new item uses the trimmed entity key as menu key, entity key and path; its
                // title is the editor title or, when blank, the key.
                target.Items.Add(new DesignerMenuItemConfig
                {
                    MenuItemKey = ek,
                    Mode = "custom",
                    Level = 0,
                    EntityKey = ek,
                    Title = string.IsNullOrWhiteSpace(_entityTitle) ? ek : _entityTitle.Trim(),
                    Path = ek,
                    Order = NextMenuItemOrderAfterExisting(target)
                });
            }

            // The saved document gets a schema override for the entity, so it carries the entity's
            // schema JSON alongside its menu entry.
            await SyncAndPersistMenuDocumentFromGroupRowsAsync(doc =>
            {
                EnsureSchemaOverrideForEntity(doc, ek, schemaJson);
            });
            RefreshAssignedMenuGroupId();
            Snackbar.Add(L["SchemaMenuDesigner_Msg_MenuGroupAssigned"], Severity.Success);
        }

        private async Task CreateCustomEntityAsync()
        {
            await CreateCustomEntityAsync(_newEntityKeyDraft);
        }

        private async Task CreateCustomEntityAsync(string keyInput)
        {
            // Normalizing only trims, so blank or whitespace input is caught here.
            var key = NormalizeEntityKey(keyInput);
            if (string.IsNullOrWhiteSpace(key))
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_EntityKeyInvalid"], Severity.Warning);
                return;
            }

            // Keys may contain only letters, digits and underscores.
            if (!IsValidNewEntityKey(key))
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_EntityKeyInvalid"], Severity.Warning);
                return;
            }

            EntitySchema minimal;
            try
            {
                // With a clone source set, the new entity starts as a copy of that schema under
                // the new key.
                if (!string.IsNullOrWhiteSpace(_cloneSourceEntityKey))
                {
                    // Case-insensitive, so cloning "Orders" to "orders" is refused too.
                    if (string.Equals(_cloneSourceEntityKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        Snackbar.Add(L["SchemaMenuDesigner_Msg_CloneSameEntity"], Severity.Warning);
                        return;
                    }

                    var source = await GetResolvedEntitySchemaForKeyAsync(_cloneSourceEntityKey);
                    if (source == null)
                    {
                        // A source schema that cannot be resolved is reported with its key.
                        Snackbar.Add(L["Shared_Msg_Error", _cloneSourceEntityKey], Severity.Error);
                        return;
                    }

                    minimal = DeepCloneEntitySchema(source, key);
                }
                else
                    minimal = BuildMinimalCustomEntitySchema(key);
            }
            catch (Exception ex)
            {
                Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
                return;
            }

            // The new entity goes to the clone source's group when it has one that is not
            // settings; otherwise no preference is passed.
            string? preferredMenuGroupId = null;
            if (!string.IsNullOrWhiteSpace(_cloneSourceEntityKey) &&
                TryFindMenuItemForEntity(_cloneSourceEntityKey, out var cloneGroup, out _) &&
                cloneGroup != null &&
                !string.IsNullOrWhiteSpace(cloneGroup.Id) &&
                !string.Equals(cloneGroup.Id.Trim(), "settings", StringComparison.OrdinalIgnoreCase))
            {
                preferredMenuGroupId = cloneGroup.Id.Trim();
            }

            // On a failed save the success message is skipped.
            var ok = await TryPersistNewCustomEntityAsync(minimal, key, preferredMenuGroupId);
            if (!ok)
                return;

            Snackbar.Add(!string.IsNullOrWhiteSpace(_cloneSourceEntityKey)
                ? L["SchemaMenuDesigner_Msg_CustomEntityCreatedFromClone"]
                : L["SchemaMenuDesigner_Msg_CustomEntityCreated"], Severity.Success);
        }

        /// <summary>
        /// Builds a one-column schema whose string primary key "ID1" is editable and whose list
        /// query returns zero rows of that column, giving the list a typed shape without data.
        /// </summary>
        private static EntitySchema BuildMinimalCustomEntitySchema(string entityKey)
        {
            var ek = entityKey.Trim();
            return new EntitySchema
            {
                EntityKey = ek,
                Title = ek,
                PrimaryKey = "ID1",
                Columns = new List<EntityColumn>
                {
                    new()
                    {
                        Name = "ID1",
                        DataType = "string",
                        Editor = "text",
                        Primary = true,
                        Editable = true
                    }
                },
                List = new EntityListDefinition
                {
                    Sql = "SELECT TOP 0 CAST(NULL AS nvarchar(200)) AS ID1",
                    ShowColumns = new List<string> { "ID1" }
                }
            };
        }

        /// <summary>
        /// Only trims; character checks are done by IsValidNewEntityKey.
        /// </summary>
        private static string NormalizeEntityKey(string? raw)
            => (raw ?? "").Trim();

        private void OpenCloneEntityKeyOverlay()
        {
            // Cloning needs a selected entity to copy from.
            if (_tabBusy || string.IsNullOrWhiteSpace(_selectedEntityKey))
                return;
            _entityKeyOverlayMode = EntityKeyOverlayMode.Clone;
            _entityKeyOverlayDraft = "";
            _entityKeyOverlayTitle = L["SchemaMenuDesigner_Btn_Clone"].ToString();
            _entityKeyOverlayDescription = L["SchemaMenuDesigner_Help_Clone"].ToString();
            _entityKeyOverlayLabel = L["SchemaMenuDesigner_Field_CloneNewEntityKey"].ToString();
            _showEntityKeyOverlay = true;
        }

        private void OpenCreateEntityKeyOverlay()
        {
            if (_tabBusy)
                return;
            _entityKeyOverlayMode = EntityKeyOverlayMode.Create;
            _entityKeyOverlayDraft = "";
            _entityKeyOverlayTitle = L["SchemaMenuDesigner_Btn_CreateCustomEntity"].ToString();
            // The description is shown only when a clone source is set.
            _entityKeyOverlayDescription = !string.IsNullOrWhiteSpace(_cloneSourceEntityKey)
                ? L["SchemaMenuDesigner_Field_CloneFrom"].ToString()
                : "";
            _entityKeyOverlayLabel = L["SchemaMenuDesigner_Field_NewEntityKey"].ToString();
            _showEntityKeyOverlay = true;
        }

        /// <summary>
        /// Resetting the mode to None makes a later save fall through the switch without action.
        /// </summary>
        private void CloseEntityKeyOverlay()
        {
            _showEntityKeyOverlay = false;
            _entityKeyOverlayDraft = "";
            _entityKeyOverlayMode = EntityKeyOverlayMode.None;
        }

        private async Task SaveEntityKeyOverlayAsync()
        {
            if (_tabBusy)
                return;
            var key = NormalizeEntityKey(_entityKeyOverlayDraft);
            // A blank draft keeps the overlay open without a message.
            if (string.IsNullOrWhiteSpace(key))
                return;

            var success = false;
            switch (_entityKeyOverlayMode)
            {
                case EntityKeyOverlayMode.Clone:
                    await CloneEditorToNewEntityAsync(key);
                    // Success is inferred from state: the key must now be listed and selected;
                    // otherwise the overlay stays open so the key can be corrected.
                    success = _entityKeys.Exists(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase))
                              && string.Equals(_selectedEntityKey, key, StringComparison.OrdinalIgnoreCase);
                    break;
                case EntityKeyOverlayMode.Create:
                    await CreateCustomEntityAsync(key);
                    success = _entityKeys.Exists(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase))
                              && string.Equals(_selectedEntityKey, key, StringComparison.OrdinalIgnoreCase);
                    break;
            }

            if (success)
                CloseEntityKeyOverlay();
        }

        /// <summary>
        /// char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII; "Order_2"
        /// passes, "Order-2" fails.
        /// </summary>
        private static bool IsValidNewEntityKey(string key)
        {
            if (key.Length == 0)
                return false;
            foreach (var c in key)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                    return false;
            }

            return true;
        }

        private Task OnSchemaTreeSelectionChanged(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Task.CompletedTask;
            // Values that are not known entity keys are ignored, so only entity keys change the
            // selection.
            if (!_entityKeys.Exists(k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase)))
                return Task.CompletedTask;
            return OnSelectedEntityChanged(value);
        }
    }
}
