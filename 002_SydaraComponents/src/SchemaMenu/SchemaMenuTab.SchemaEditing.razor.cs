/*
 * Edits one entity schema inside the designer tab, working on editor lists of tabs, summary
 * metrics, filter parameters, field stores, list columns and detail columns, each with a selected
 * item that must stay valid after adds and removals. Schemas are resolved from a matching override
 * in the menu document JSON first, then from the repository. A schema built from the editor starts
 * from a JSON round-trip copy of the resolved one, so editor values never touch the resolved
 * instance. On save, MergeSchemaJson writes back only the header keys and the chosen section into
 * the original JSON, so other stored sections and unmodelled properties survive. The clone helpers
 * give definitions their own collections so they can be edited without touching the source.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using Sydara.Schema;
using Sydara.Resources;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using MudBlazor;

namespace Sydara.Components.SchemaMenu;

public partial class SchemaMenuTab : ComponentBase
{
    /// <summary>
    /// Reconciles targetColumns with a list of names and keeps existing column objects and their
    /// settings. Non-blank names missing from the source are removed, blank-named columns are kept,
    /// and unseen names are appended as string/text columns. Example: target [Id, Name, ""] with
    /// source ["id ", "Total", "TOTAL"] gives unique names [id, Total]. Name is removed, Id and ""
    /// stay, and Total is appended, so the message reads "Removed 1 list column(s): Name. Added 1
    /// list column(s): Total".
    /// </summary>
    private void MergeColumnsFromColumnNames(
        List<EntityColumn> targetColumns,
        IReadOnlyList<string> sourceColumnNames,
        Action ensureSelectedAction,
        bool notify,
        string scope)
    {
        // Blank names are dropped and the rest trimmed, then deduplicated case-insensitively,
        // keeping the first spelling seen.
        var uniqueNames = sourceColumnNames
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var sourceNameSet = uniqueNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The matches are put in a list first, because removing from targetColumns while the Where
        // is still enumerating it would throw.
        var removedColumns = targetColumns
            .Where(c => !string.IsNullOrWhiteSpace(c.Name) && !sourceNameSet.Contains(c.Name))
            .ToList();
        foreach (var removed in removedColumns)
        {
            targetColumns.Remove(removed);
        }

        // Built after the removals and compared case-insensitively, so "ID" matches an existing
        // "Id" column, which keeps its own spelling.
        var existingNames = targetColumns
            .Select(c => c.Name)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var addedNames = new List<string>();
        foreach (var colName in uniqueNames)
        {
            if (existingNames.Contains(colName)) continue;

            targetColumns.Add(new EntityColumn
            {
                Name = colName,
                DataType = "string",
                Editor = "text"
            });
            addedNames.Add(colName);
        }

        // Runs even when nothing changed, so the selection is repaired before the early return.
        ensureSelectedAction();
        // A snackbar is shown only when notify is set and at least one column was added or
        // removed.
        if (!notify || (removedColumns.Count == 0 && addedNames.Count == 0)) return;

        var messageParts = new List<string>();
        if (removedColumns.Count > 0)
        {
            messageParts.Add($"Removed {removedColumns.Count} {scope} column(s): {string.Join(", ", removedColumns.Select(c => c.Name))}");
        }
        if (addedNames.Count > 0)
        {
            messageParts.Add($"Added {addedNames.Count} {scope} column(s): {string.Join(", ", addedNames)}");
        }

        Snackbar.Add(string.Join(". ", messageParts), Severity.Info);
    }

    /// <summary>
    /// In Existing mode this downloads the unsaved editor state; in other modes it downloads the
    /// resolved schema. Any exception, including one from the JS call, becomes a localized error
    /// snackbar.
    /// </summary>
    private async Task DownloadCurrentEntitySchemaJsonAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedEntityKey)) return;

        try
        {
            EntitySchema? schemaToDownload;
            if (_entityEditorMode == SchemaDesignerEntityMode.Existing)
            {
                schemaToDownload = await BuildEntitySchemaFromEditorAsync();
            }
            else
            {
                schemaToDownload = await GetResolvedEntitySchemaForKeyAsync(_selectedEntityKey);
            }

            if (schemaToDownload is null)
            {
                Snackbar.Add("Schema not found for selected entity.", Severity.Warning);
                return;
            }

            // A blank EntityKey is filled from the selection, and either value is trimmed, so the
            // file name and the JSON carry the same key.
            schemaToDownload.EntityKey = string.IsNullOrWhiteSpace(schemaToDownload.EntityKey)
                ? _selectedEntityKey.Trim()
                : schemaToDownload.EntityKey.Trim();

            var json = JsonSerializer.Serialize(schemaToDownload, JsonOpts);
            var fileName = string.IsNullOrWhiteSpace(schemaToDownload.EntityKey)
                ? "entity"
                : schemaToDownload.EntityKey;
            // Invokes the JS function registered as sydaraDownloadTextFile with the file name,
            // MIME type and JSON text.
            await JS.InvokeVoidAsync(
                "sydaraDownloadTextFile",
                $"{fileName}.schema.json",
                "application/json;charset=utf-8",
                json);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Does nothing for a blank key. It stops at the first item in any group whose trimmed
    /// EntityKey matches case-insensitively and switches that item to custom mode. Otherwise it
    /// appends a new item to the group with Id "custom", creating that group first if it is absent.
    /// </summary>
    private static void EnsureMenuItemForSchemaOverride(MenuSchemaDesignerConfigDocument doc, string entityKey, string schemaJson, string? titleFallback)
    {
        var key = (entityKey ?? "").Trim();
        if (key.Length == 0) return;

        foreach (var g in doc.MenuGroups)
        {
            foreach (var item in g.Items)
            {
                if (string.Equals((item.EntityKey ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    item.Mode = "custom";
                    return;
                }
            }
        }

        var customGroup = doc.MenuGroups.FirstOrDefault(x => string.Equals((x.Id ?? "").Trim(), "custom", StringComparison.OrdinalIgnoreCase));
        if (customGroup is null)
        {
            customGroup = new DesignerMenuGroupConfig
            {
                Id = "custom",
                Title = "Custom",
                Items = new List<DesignerMenuItemConfig>()
            };
            doc.MenuGroups.Add(customGroup);
        }

        // The title falls back to the trimmed key when no usable title is given.
        var title = string.IsNullOrWhiteSpace(titleFallback) ? key : titleFallback.Trim();
        customGroup.Items.Add(new DesignerMenuItemConfig
        {
            MenuItemKey = key,
            Mode = "custom",
            Level = 0,
            EntityKey = key,
            Title = title,
            Path = key,
            Order = NextMenuItemOrderAfterExisting(customGroup)
        });
    }

    /// <summary>
    /// Keys and values are trimmed and blank keys skipped. A later duplicate key overwrites the
    /// earlier value but keeps the first key's spelling. Example: ("A"," 1"), ("a","2"), (" ","x")
    /// gives {A: "2"}.
    /// </summary>
    private static Dictionary<string, string> ToDictionary(IEnumerable<KeyValueItem> items)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var key = (item.Key ?? "").Trim();
            if (string.IsNullOrWhiteSpace(key)) continue;
            dict[key] = (item.Value ?? "").Trim();
        }
        return dict;
    }

    /// <summary>
    /// Items with a blank parameter name are skipped along with all their mappings. A repeated
    /// parameter name replaces the earlier mapping dictionary as a whole rather than merging into
    /// it.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ToFieldStoresDictionary(IEnumerable<FieldStoreItem> items)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var paramName = (item.ParamName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(paramName)) continue;

            var valueMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mapping in item.ValueMappings)
            {
                var key = (mapping.Key ?? "").Trim();
                if (string.IsNullOrWhiteSpace(key)) continue;
                valueMapping[key] = (mapping.Value ?? "").Trim();
            }

            result[paramName] = valueMapping;
        }
        return result;
    }

    /// <summary>
    /// Scalar members are assigned directly, while the dropdown gets its own copy through
    /// CloneDropdown.
    /// </summary>
    private static EntityListParameterBinding CloneParameterBinding(EntityListParameterBinding item)
    {
        return new EntityListParameterBinding
        {
            Value = item.Value,
            Bind = item.Bind,
            Column = item.Column,
            Default = item.Default,
            LabelKey = item.LabelKey,
            Editor = item.Editor,
            Dropdown = CloneDropdown(item.Dropdown),
            Width = item.Width
        };
    }

    /// <summary>
    /// The JSON round-trip through JsonOpts builds a separate object graph, carrying only what
    /// JsonOpts serializes. A null dropdown stays null.
    /// </summary>
    private static EntityDropdownDefinition? CloneDropdown(EntityDropdownDefinition? dropdown)
    {
        if (dropdown is null) return null;
        return JsonSerializer.Deserialize<EntityDropdownDefinition>(JsonSerializer.Serialize(dropdown, JsonOpts), JsonOpts);
    }

    /// <summary>
    /// Parameters becomes a new case-insensitive dictionary, and each binding in it is cloned
    /// through CloneParameterBinding.
    /// </summary>
    private static EntityToolbarMetricDefinition CloneSummaryItem(EntityToolbarMetricDefinition item)
    {
        return new EntityToolbarMetricDefinition
        {
            Key = item.Key,
            Label = item.Label,
            Type = item.Type,
            Sql = item.Sql,
            Store = item.Store,
            Parameters = item.Parameters.ToDictionary(
                x => x.Key,
                x => CloneParameterBinding(x.Value),
                StringComparer.OrdinalIgnoreCase),
            Column = item.Column,
            PositiveColumn = item.PositiveColumn,
            NegativeColumn = item.NegativeColumn,
            Expression = item.Expression,
            Format = item.Format,
            Width = item.Width
        };
    }

    /// <summary>
    /// EnumMap is copied into a fresh case-insensitive dictionary, so editing the clone's map
    /// leaves the source map unchanged.
    /// </summary>
    private static EntityColumn CloneColumn(EntityColumn col)
    {
        return new EntityColumn
        {
            Name = col.Name,
            DataType = col.DataType,
            Editor = col.Editor,
            Dropdown = col.Dropdown,
            PopupKey = col.PopupKey,
            Format = col.Format,
            EnumMap = new Dictionary<string, string>(col.EnumMap, StringComparer.OrdinalIgnoreCase),
            Primary = col.Primary,
            Editable = col.Editable,
            Update = col.Update,
            EditableWhen = col.EditableWhen,
            Hidden = col.Hidden,
            QuickEdit = col.QuickEdit,
            Persist = col.Persist,
            Reference = col.Reference,
            Required = col.Required,
            DefaultValue = col.DefaultValue,
            MaxLength = col.MaxLength,
            Sortable = col.Sortable,
            Search = col.Search,
            Width = col.Width,
            FormGroup = col.FormGroup,
            Tab = col.Tab,
            Location = col.Location,
            Link = col.Link,
            NewMode = col.NewMode,
            UpdateMode = col.UpdateMode,
            DetailAggregate = col.DetailAggregate,
            Formatter = col.Formatter,
            StatusListType = col.StatusListType,
            StatusLabelColumn = col.StatusLabelColumn,
            StatusColorColumn = col.StatusColorColumn
        };
    }

    /// <summary>
    /// Returns the override's stored JSON text untouched when present, which keeps properties that
    /// EntitySchema does not model. Otherwise it serializes the resolved schema, and it returns
    /// null when neither exists.
    /// </summary>
    private async Task<string?> GetCurrentSchemaJsonForKeyAsync(string entityKey)
    {
        if (string.IsNullOrWhiteSpace(entityKey)) return null;

        var key = entityKey.Trim();
        // The menu document is re-parsed from _menuSchemaJson on every call; a JSON null
        // deserializes to an empty document.
        var menuDoc = JsonSerializer.Deserialize<MenuSchemaDesignerConfigDocument>(_menuSchemaJson, JsonOpts)
            ?? new MenuSchemaDesignerConfigDocument();
        var existingOverride = menuDoc.SchemaOverrides.FirstOrDefault(x =>
            string.Equals(x.EntityKey, key, StringComparison.OrdinalIgnoreCase));

        if (existingOverride is not null && !string.IsNullOrWhiteSpace(existingOverride.SchemaJson))
        {
            return existingOverride.SchemaJson;
        }

        var resolved = await GetResolvedEntitySchemaForKeyAsync(key);
        return resolved is null
            ? null
            : JsonSerializer.Serialize(resolved, JsonOpts);
    }

    /// <summary>
    /// Without original JSON the whole edited schema is returned. Otherwise only the header keys
    /// and the chosen section are replaced in the parsed original. Example: saving Tabs replaces
    /// "title" and "tabs" but leaves the original "columns" and any extra properties as stored.
    /// </summary>
    private static string MergeSchemaJson(string? originalSchemaJson, EntitySchema editedSchema, SchemaSaveSection section)
    {
        // The literal key names used by the merge helpers must match the property names JsonOpts
        // writes, because JsonObject lookups here are exact.
        var edited = JsonNode.Parse(JsonSerializer.Serialize(editedSchema, JsonOpts)) as JsonObject ?? new JsonObject();

        if (string.IsNullOrWhiteSpace(originalSchemaJson))
        {
            return edited.ToJsonString(JsonOpts);
        }

        var target = JsonNode.Parse(originalSchemaJson) as JsonObject ?? new JsonObject();
        MergeSchemaSectionJson(target, edited, section);
        return target.ToJsonString(JsonOpts);
    }

    private static void MergeSchemaSectionJson(JsonObject target, JsonObject edited, SchemaSaveSection section)
    {
        // These header keys, including the whole "list" object, are replaced for every section.
        CopyJsonKeys(
            target,
            edited,
            "entityKey",
            "title",
            "tableName",
            "primaryKey",
            "langKey",
            "softDelete",
            "maCongTo",
            "counterId1Column",
            "counterId2Column",
            "list");

        // A section value with no case below gets only the header copy.
        switch (section)
        {
            case SchemaSaveSection.All:
                CopyJsonKeys(target, edited, "tabs", "summary", "columns", "detail");
                CopyJsonListParameters(target, edited);
                break;
            case SchemaSaveSection.Tabs:
                CopyJsonKeys(target, edited, "tabs");
                break;
            case SchemaSaveSection.Summary:
                CopyJsonKeys(target, edited, "summary");
                break;
            case SchemaSaveSection.FilterParameters:
                CopyJsonListParameters(target, edited);
                break;
            case SchemaSaveSection.Columns:
                CopyJsonKeys(target, edited, "columns");
                break;
            case SchemaSaveSection.DetailColumns:
                CopyJsonDetailColumns(target, edited);
                break;
            case SchemaSaveSection.Detail:
                CopyJsonKeys(target, edited, "detail");
                break;
        }
    }

    /// <summary>
    /// Present keys are deep-cloned, because a JsonNode can have only one parent and assigning the
    /// source node itself would throw. Keys missing from the source are removed from the target, so
    /// deletions carry through.
    /// </summary>
    private static void CopyJsonKeys(JsonObject target, JsonObject source, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (source.TryGetPropertyValue(key, out var value))
            {
                target[key] = value?.DeepClone();
            }
            else
            {
                target.Remove(key);
            }
        }
    }

    /// <summary>
    /// Replaces only list.parameters and keeps the target's other list keys. A missing or
    /// non-object source list removes the target list entirely, and a non-object target list is
    /// replaced with a new object.
    /// </summary>
    private static void CopyJsonListParameters(JsonObject target, JsonObject source)
    {
        var targetList = target["list"] as JsonObject ?? new JsonObject();
        var sourceList = source["list"] as JsonObject;

        if (sourceList is null)
        {
            target.Remove("list");
            return;
        }

        if (sourceList.TryGetPropertyValue("parameters", out var parameters))
        {
            targetList["parameters"] = parameters?.DeepClone();
        }
        else
        {
            targetList.Remove("parameters");
        }

        target["list"] = targetList;
    }

    /// <summary>
    /// Does the same for detail.columns: other detail keys are kept, and a missing or non-object
    /// source detail removes the target's detail.
    /// </summary>
    private static void CopyJsonDetailColumns(JsonObject target, JsonObject source)
    {
        var sourceDetail = source["detail"] as JsonObject;
        if (sourceDetail is null)
        {
            target.Remove("detail");
            return;
        }

        var targetDetail = target["detail"] as JsonObject ?? new JsonObject();
        if (sourceDetail.TryGetPropertyValue("columns", out var detailColumns))
        {
            targetDetail["columns"] = detailColumns?.DeepClone();
        }
        else
        {
            targetDetail.Remove("columns");
        }

        target["detail"] = targetDetail;
    }

    private void AddTabsItem()
    {
        _tabsItems.Add(new KeyValueItem());
    }

    private void RemoveTabsItem(KeyValueItem item)
    {
        _tabsItems.Remove(item);
    }

    /// <summary>
    /// New summary metrics start as a "rowSum" metric with the "N0" format.
    /// </summary>
    private void AddSummaryItem()
    {
        _summaryItems.Add(new EntityToolbarMetricDefinition
        {
            Type = "rowSum",
            Format = "N0"
        });
    }

    private void RemoveSummaryItem(EntityToolbarMetricDefinition item)
    {
        _summaryItems.Remove(item);
    }

    private void AddFilterParamItem()
    {
        _filterParamItems.Add(new FilterParamItem());
    }

    private void RemoveFilterParamItem(FilterParamItem item)
    {
        _filterParamItems.Remove(item);
    }

    private void AddFieldStoreItem()
    {
        _fieldStoreItems.Add(new FieldStoreItem());
    }

    private void RemoveFieldStoreItem(FieldStoreItem item)
    {
        _fieldStoreItems.Remove(item);
    }

    /// <summary>
    /// Static because it mutates only the passed item's ValueMappings, not the component's lists.
    /// </summary>
    private static void AddFieldStoreMapping(FieldStoreItem item)
    {
        item.ValueMappings.Add(new KeyValueItem());
    }

    private static void RemoveFieldStoreMapping(FieldStoreItem item, KeyValueItem mapping)
    {
        item.ValueMappings.Remove(mapping);
    }

    /// <summary>
    /// The new column starts with a blank name and is selected at once so the editor shows it.
    /// MergeColumnsFromColumnNames does not remove blank-named columns.
    /// </summary>
    private void AddColumnItem()
    {
        var newCol = new EntityColumn
        {
            Name = "",
            DataType = "string",
            Editor = "text"
        };
        _columnsItems.Add(newCol);
        _selectedColumnItem = newCol;
    }

    /// <summary>
    /// The selection is repaired only when the removed column was the selected one.
    /// </summary>
    private void RemoveColumnItem(EntityColumn item)
    {
        _columnsItems.Remove(item);
        if (ReferenceEquals(_selectedColumnItem, item))
        {
            EnsureSelectedColumnItem();
        }
    }

    /// <summary>Removes whichever column is currently selected.</summary>
    private void RemoveSelectedColumnItem()
    {
        if (_selectedColumnItem is null)
        {
            return;
        }

        _columnsItems.Remove(_selectedColumnItem);
        EnsureSelectedColumnItem();
    }

    private void SelectColumnItem(EntityColumn item)
    {
        _selectedColumnItem = item;
    }

    /// <summary>Label for clickable column name lists; used when <see cref="EntityColumn.Name"/> is empty.</summary>
    private string FormatColumnListItemLabel(EntityColumn col)
    {
        // A whitespace-only name also counts as empty here after trimming.
        var name = (col.Name ?? "").Trim();
        return name.Length > 0 ? name : "(unnamed column)";
    }

    /// <summary>
    /// Keeps the current selection while it is still in the list and otherwise falls back to the
    /// first column. An empty list leaves the selection null despite the null-forgiving operator.
    /// </summary>
    private void EnsureSelectedColumnItem()
    {
        if (_selectedColumnItem is not null && _columnsItems.Contains(_selectedColumnItem))
        {
            return;
        }

        _selectedColumnItem = _columnsItems.FirstOrDefault()!;
    }

    /// <summary>
    /// Mirrors AddColumnItem for the detail grid, with its own list and selection.
    /// </summary>
    private void AddDetailColumnItem()
    {
        var newCol = new EntityColumn
        {
            Name = "",
            DataType = "string",
            Editor = "text"
        };
        _detailColumnsItems.Add(newCol);
        _selectedDetailColumnItem = newCol;
    }

    private void RemoveDetailColumnItem(EntityColumn item)
    {
        _detailColumnsItems.Remove(item);
        if (ReferenceEquals(_selectedDetailColumnItem, item))
        {
            EnsureSelectedDetailColumnItem();
        }
    }

    /// <summary>Removes whichever detail column is currently selected.</summary>
    private void RemoveSelectedDetailColumnItem()
    {
        if (_selectedDetailColumnItem is null)
        {
            return;
        }

        _detailColumnsItems.Remove(_selectedDetailColumnItem);
        EnsureSelectedDetailColumnItem();
    }

    private void SelectDetailColumnItem(EntityColumn item)
    {
        _selectedDetailColumnItem = item;
    }

    /// <summary>
    /// Mirrors EnsureSelectedColumnItem and can likewise leave the detail selection null.
    /// </summary>
    private void EnsureSelectedDetailColumnItem()
    {
        if (_selectedDetailColumnItem is not null && _detailColumnsItems.Contains(_selectedDetailColumnItem))
        {
            return;
        }

        _selectedDetailColumnItem = _detailColumnsItems.FirstOrDefault()!;
    }

    /// <summary>
    /// Passes the "list" scope and notify = true so the snackbar reports changes, with the
    /// list-column selection repaired through EnsureSelectedColumnItem.
    /// </summary>
    private void SyncColumnsFromSqlPreview()
    {
        MergeColumnsFromPreviewCells(
            _columnsItems,
            _listPreviewCells,
            () => EnsureSelectedColumnItem(),
            true,
            "list");
    }

    /// <summary>
    /// The match is trimmed and case-insensitive, so " Dropdown " counts as a dropdown editor.
    /// </summary>
    private static bool IsDropdownEditor(EntityColumn col) =>
        string.Equals((col.Editor ?? "").Trim(), "dropdown", StringComparison.OrdinalIgnoreCase);

    private static string GetColumnDropdownName(EntityColumn col) => col.Dropdown?.Name ?? "";

    /// <summary>
    /// Leaving the dropdown editor discards the column's dropdown definition. A null editor becomes
    /// an empty string, which also clears it.
    /// </summary>
    private static void SetColumnEditor(EntityColumn col, string? editor)
    {
        col.Editor = editor ?? string.Empty;
        if (!IsDropdownEditor(col))
            col.Dropdown = null;
    }

    /// <summary>
    /// Ignored unless the column uses the dropdown editor. A blank name clears Name and discards
    /// the whole definition only when source, description, badge, display columns, parameters and
    /// options are all empty. A non-blank name creates the definition if needed.
    /// </summary>
    private static void SetColumnDropdownName(EntityColumn col, string? name)
    {
        if (!IsDropdownEditor(col)) return;

        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            if (col.Dropdown != null)
            {
                col.Dropdown.Name = null;
                if (string.IsNullOrWhiteSpace(col.Dropdown.Source)
                    && string.IsNullOrWhiteSpace(col.Dropdown.DescriptionColumn)
                    && string.IsNullOrWhiteSpace(col.Dropdown.BadgeColumn)
                    && col.Dropdown.DisplayColumns.Count == 0
                    && col.Dropdown.Parameters.Count == 0
                    && col.Dropdown.Options.Count == 0)
                {
                    col.Dropdown = null;
                }
            }

            return;
        }

        col.Dropdown ??= new EntityDropdownDefinition();
        col.Dropdown.Name = trimmed;
    }

    /// <summary>
    /// DefaultValue can hold a string, a JsonElement from deserialization, or another boxed value.
    /// Example: JsonElement "abc" shows as abc without quotes, number 1.50 shows as its raw text
    /// "1.50", an object shows as raw JSON, and a decimal 1.5 shows as "1.5".
    /// </summary>
    private static string FormatColumnDefaultForEditor(EntityColumn col)
    {
        if (col.DefaultValue is null)
            return "";
        if (col.DefaultValue is string s)
            return s;
        if (col.DefaultValue is JsonElement je)
        {
            return je.ValueKind switch
            {
                JsonValueKind.String => je.GetString() ?? "",
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Number => je.GetRawText(),
                _ => je.GetRawText()
            };
        }

        return Convert.ToString(col.DefaultValue, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Tries bool, then long, then decimal, then falls back to a string, all culture-invariant.
    /// Example: "True" gives true, "007" gives 7L, "1,234.5" gives 1234.5m, and "abc" stays text. A
    /// string default that looks numeric therefore comes back as a number.
    /// </summary>
    private static void ParseColumnDefaultFromEditor(EntityColumn col, string? raw)
    {
        var t = (raw ?? "").Trim();
        if (t.Length == 0)
        {
            col.DefaultValue = null;
            return;
        }

        if (bool.TryParse(t, out var b))
        {
            col.DefaultValue = b;
            return;
        }

        if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var li))
        {
            col.DefaultValue = li;
            return;
        }

        if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var dec))
        {
            col.DefaultValue = dec;
            return;
        }

        col.DefaultValue = t;
    }

    /// <summary>Resolved schema for <see cref="_selectedEntityKey"/> (menu override first, then repository).</summary>
    private Task<EntitySchema?> GetResolvedEntitySchemaAsync() => GetResolvedEntitySchemaForKeyAsync(_selectedEntityKey);

    /// <summary>
    /// Falls back to a minimal custom schema when nothing resolves. The JSON round-trip means the
    /// editor fields are written onto a separate copy, not onto the resolved object.
    /// </summary>
    private async Task<EntitySchema?> BuildEntitySchemaFromEditorAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedEntityKey)) return null;
        var entityKey = _selectedEntityKey;

        var baseSchema = await GetResolvedEntitySchemaForKeyAsync(entityKey) ?? BuildMinimalCustomEntitySchema(entityKey);
        var schema = JsonSerializer.Deserialize<EntitySchema>(JsonSerializer.Serialize(baseSchema, JsonOpts), JsonOpts) ?? new EntitySchema();
        ApplyStructuredEditorFieldsToSchema(schema);

        return schema;
    }

    /// <summary>
    /// Shows live editor state only for an existing entity with a selected key; otherwise it
    /// previews the saved, resolved schema.
    /// </summary>
    private async Task<EntitySchema?> GetSchemaForPreviewAsync()
    {
        if (_entityEditorMode == SchemaDesignerEntityMode.Existing && !string.IsNullOrWhiteSpace(_selectedEntityKey))
        {
            return await BuildEntitySchemaFromEditorAsync();
        }

        return await GetResolvedEntitySchemaAsync();
    }

    /// <summary>Resolved schema for a designer entity key (menu override first, then repository).</summary>
    private async Task<EntitySchema?> GetResolvedEntitySchemaForKeyAsync(string entityKey)
    {
        // A matching override with non-empty JSON wins, and its EntityKey is forced to the trimmed
        // key. A KeyNotFoundException from the repository becomes null, while other exceptions
        // propagate.
        if (string.IsNullOrWhiteSpace(entityKey)) return null;

        var doc = JsonSerializer.Deserialize<MenuSchemaDesignerConfigDocument>(_menuSchemaJson, JsonOpts) ?? new MenuSchemaDesignerConfigDocument();
        var ov = doc.SchemaOverrides.FirstOrDefault(x => string.Equals(x.EntityKey, entityKey, StringComparison.OrdinalIgnoreCase));
        if (ov != null && !string.IsNullOrWhiteSpace(ov.SchemaJson))
        {
            var fromGrid = JsonSerializer.Deserialize<EntitySchema>(ov.SchemaJson, JsonOpts) ?? new EntitySchema();
            fromGrid.EntityKey = entityKey.Trim();
            return fromGrid;
        }

        try
        {
            return await SchemaMenuRepository.ResolveEntitySchemaAsync(entityKey);
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// The JSON round-trip yields an independent schema, which is then given the trimmed new key.
    /// </summary>
    private static EntitySchema DeepCloneEntitySchema(EntitySchema source, string newEntityKey)
    {
        var schema = JsonSerializer.Deserialize<EntitySchema>(JsonSerializer.Serialize(source, JsonOpts), JsonOpts) ?? new EntitySchema();
        schema.EntityKey = newEntityKey.Trim();
        return schema;
    }

    /// <summary>
    /// Forwards the draft key currently typed into the clone field.
    /// </summary>
    private Task CloneEditorToNewEntityAsync() => CloneEditorToNewEntityAsync(_cloneNewEntityKeyDraft);
}
