/*
 * Implements cloning an edited entity schema into a new custom entity, and the list and summary
 * previews of a schema menu designer component. Cloning checks the new key, builds a schema from
 * the editor, then adds a schema override and a menu item to a copy of the menu configuration JSON
 * before it persists, selects the new entity and reloads the editor. The list preview fetches one
 * row from inline SQL, a stored procedure or a generated single-row table query, in that order of
 * precedence, and stores it as cells for the view. The summary preview fetches up to 500 list rows
 * and evaluates each summary metric against them, passing earlier results to later metrics through
 * a shared dictionary. Both previews reset their state fields and re-render before querying, and
 * again once they finish.
 */
namespace Sydara.Components.SchemaMenu
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Sydara.Schema;
    using Dapper;
    using Microsoft.AspNetCore.Components;
    using MudBlazor;

    public partial class SchemaMenuTab
    {
        /// <summary>
        /// Guards run in order: a source entity must be selected, the normalized key must be
        /// non-blank and valid, and it must differ from the current key ignoring case. Each failure
        /// shows a warning and returns before the busy wrapper starts.
        /// </summary>
        private async Task CloneEditorToNewEntityAsync(string? keyInput)
        {
            if (string.IsNullOrWhiteSpace(_selectedEntityKey))
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_SelectEntityForClone"], Severity.Warning);
                return;
            }

            var key = NormalizeEntityKey(keyInput);

            if (string.IsNullOrWhiteSpace(key))
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_EntityKeyInvalid"], Severity.Warning);
                return;
            }

            if (!IsValidNewEntityKey(key))
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_EntityKeyInvalid"], Severity.Warning);
                return;
            }

            if (string.Equals(key, _selectedEntityKey, StringComparison.OrdinalIgnoreCase))
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_CloneSameAsCurrent"], Severity.Warning);
                return;
            }

            // The build and the persist run inside RunWithBusyAsync, so each return in the lambda
            // leaves only the lambda.
            await RunWithBusyAsync(async () =>
            {
                EntitySchema? built;
                try
                {
                    // A null schema means there is nothing to clone, and an exception is shown as
                    // an error; both stop before anything is persisted.
                    built = await BuildEntitySchemaFromEditorAsync();

                    if (built == null)
                    {
                        Snackbar.Add(L["SchemaMenuDesigner_Msg_SelectEntityForClone"], Severity.Warning);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);

                    return;
                }

                string? preferredMenuGroupId = null;

                // The clone goes into its source's menu group unless that group has no id or is
                // the "settings" group. In those cases preferredMenuGroupId stays null and the
                // choice is left to ResolveMenuGroupForNewEntity.
                if (TryFindMenuItemForEntity(_selectedEntityKey, out var srcGroup, out _))
                {
                    if (srcGroup != null
                        && !string.IsNullOrWhiteSpace(srcGroup.Id)
                        && !string.Equals(srcGroup.Id.Trim(), "settings", StringComparison.OrdinalIgnoreCase))
                    {
                        preferredMenuGroupId = srcGroup.Id.Trim();
                    }
                }

                if (!await TryPersistNewCustomEntityAsync(built, key, preferredMenuGroupId))
                {
                    return;
                }

                // Shown only when TryPersistNewCustomEntityAsync returned true, because that
                // method already reports its own failures.
                Snackbar.Add(L["SchemaMenuDesigner_Msg_CloneCreated"], Severity.Success);
            });
        }

        /// <summary>
        /// Repeats the normalization and validity checks on its own input. It then rejects keys
        /// already in _entityKeys, ignoring case. It returns false after showing a message on any
        /// failure, and true only after the document is persisted and the editor has switched to
        /// the new entity.
        /// </summary>
        private async Task<bool> TryPersistNewCustomEntityAsync(EntitySchema template, string key, string? preferredMenuGroupId = null)
        {
            var k = NormalizeEntityKey(key);

            if (string.IsNullOrWhiteSpace(k))
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_EntityKeyInvalid"], Severity.Warning);

                return false;
            }

            if (!IsValidNewEntityKey(k))
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_EntityKeyInvalid"], Severity.Warning);

                return false;
            }

            if (_entityKeys.Exists(e => string.Equals(e, k, StringComparison.OrdinalIgnoreCase)))
            {
                Snackbar.Add(L["SchemaMenuDesigner_Msg_EntityKeyExists"], Severity.Warning);

                return false;
            }

            try
            {
                // Overwrites the key on the caller's template before Validate, so validation and
                // the serialized JSON both use the final key.
                template.EntityKey = k;

                template.Validate();

                // Starts from the last loaded menu JSON. A JSON null literal gives an empty
                // document instead.
                var doc = JsonSerializer.Deserialize<MenuSchemaDesignerConfigDocument>(_menuSchemaJson, JsonOpts) ?? new MenuSchemaDesignerConfigDocument();

                // Group rows being edited replace the document's groups when there are any, so
                // they are saved with the new entity. An empty row list keeps the groups read from
                // the JSON.
                if (_menuGroupRows.Count > 0)
                {
                    doc.MenuGroups = CloneMenuGroups(_menuGroupRows);
                }

                // A second duplicate check, against the overrides stored in the document itself,
                // which catches a key there even if _entityKeys lacks it.
                if (doc.SchemaOverrides.Any(x => string.Equals(x.EntityKey, k, StringComparison.OrdinalIgnoreCase)))
                {
                    Snackbar.Add(L["SchemaMenuDesigner_Msg_EntityKeyExists"], Severity.Warning);

                    return false;
                }

                var schemaJson = JsonSerializer.Serialize(template, JsonOpts);
                doc.SchemaOverrides.Add(new DesignerSchemaOverrideConfig { EntityKey = k, SchemaJson = schemaJson });

                var targetGroup = ResolveMenuGroupForNewEntity(doc, preferredMenuGroupId);

                // Adds a level-0 "custom" item only if no item in the target group already points
                // at this key (trimmed, ignoring case), so the group gets no duplicate entry. The
                // key is used as item key, entity key and path, and the order places it after the
                // existing items.
                if (!targetGroup.Items.Any(x => string.Equals((x.EntityKey ?? string.Empty).Trim(), k, StringComparison.OrdinalIgnoreCase)))
                {
                    targetGroup.Items.Add(new DesignerMenuItemConfig
                    {
                        MenuItemKey = k,
                        Mode = "custom",
                        Level = 0,
                        EntityKey = k,
                        Title = template.Title,
                        Path = k,
                        Order = NextMenuItemOrderAfterExisting(targetGroup)
                    });
                }

                // Editor state is switched only after this call. If it throws, control goes to the
                // catch and the previous selection stays.
                await PersistAndRefreshAsync(doc);

                // Both key drafts are cleared and the mode is set to Edit, so the editor opens on
                // the clone. The preview reloads before the structured editor reloads from JSON.
                _selectedEntityKey = k;
                _newEntityKeyDraft = string.Empty;
                _cloneNewEntityKeyDraft = string.Empty;
                _entityEditorMode = SchemaDesignerEntityMode.Edit;
                ReloadPreview();

                await LoadStructuredFromJsonAsync();

                RefreshAssignedMenuGroupId();

                return true;
            }
            catch (Exception ex)
            {
                Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);

                return false;
            }
        }

        /// <summary>
        /// Clears every list and summary preview field and renders the loading state before
        /// querying, so results from a previously selected entity are not shown next to the new
        /// ones.
        /// </summary>
        private async Task LoadListPreviewAsync()
        {
            _listPreviewLoading = true;
            _listPreviewError = null;
            _listPreviewHint = null;
            _listPreviewSourceLabel = null;
            _listPreviewCells = new List<ListPreviewCell>();
            _listPreviewRow = null;
            _summaryPreviewRows = new List<SummaryPreviewMetricRow>();
            _summaryPreviewError = null;
            _summaryPreviewHint = null;
            await InvokeAsync(StateHasChanged);

            try
            {
                if (string.IsNullOrWhiteSpace(_selectedEntityKey))
                {
                    _listPreviewHint = L["SchemaMenuDesigner_ListPreview_SelectEntity"];

                    return;
                }

                var schema = await GetSchemaForPreviewAsync();

                if (schema?.List == null)
                {
                    _listPreviewHint = L["SchemaMenuDesigner_ListPreview_NoList"];

                    return;
                }

                var listDef = schema.List;
                var sql = listDef.Sql?.Trim();
                var store = listDef.Store?.Trim();
                // Bindings are built with the default page size of 1, since only the first row is
                // displayed.
                var previewParams = BuildPreviewListParameters(listDef);

                // Precedence is Sql, then Store, then the table columns. For example, when both
                // Sql and Store are set, only the SQL runs.
                if (!string.IsNullOrWhiteSpace(sql))
                {
                    _listPreviewSourceLabel = L["SchemaMenuDesigner_ListPreview_SourceSql"];

                    var row = (await SchemaMenuRepository.QueryListPreviewFromSqlAsync(
                        sql,
                        schema.SoftDelete,
                        previewParams)).FirstOrDefault();

                    _listPreviewCells = MapDynamicRowToCells(row);
                    SyncListPreviewRow();

                    // The empty-row hint covers both a missing row and a row that mapped to no
                    // cells.
                    if (row == null || _listPreviewCells.Count == 0)
                    {
                        _listPreviewHint = L["SchemaMenuDesigner_ListPreview_EmptyRow"];
                    }
                }
                else if (!string.IsNullOrWhiteSpace(store))
                {
                    _listPreviewSourceLabel = L["SchemaMenuDesigner_ListPreview_SourceStore", store];

                    // Runs the store as a stored procedure with the binding parameters and keeps
                    // only the first row returned.
                    var row = (await SchemaMenuRepository.QueryRowsAsync(
                        "schemaMenuDesignerListPreview",
                        store,
                        previewParams,
                        CommandType.StoredProcedure)).FirstOrDefault();

                    _listPreviewCells = MapDynamicRowToCells(row);
                    SyncListPreviewRow();

                    if (row == null || _listPreviewCells.Count == 0)
                    {
                        _listPreviewHint = L["SchemaMenuDesigner_ListPreview_EmptyRow"];
                    }
                }
                else if (!string.IsNullOrWhiteSpace(schema.TableName) && listDef.ShowColumns is { Count: > 0 })
                {
                    _listPreviewSourceLabel = L["SchemaMenuDesigner_ListPreview_SourceTable"];

                    // Column and table names pass through BracketSqlIdentifier. With columns Id
                    // and Name on table Orders, the statement takes the shape SELECT TOP 1 Id,
                    // Name FROM Orders, each name in its bracketed form, followed by any filter
                    // and ordering.
                    var cols = schema.GetListColumns().ToList();
                    var selectCols = string.Join(", ", cols.Select(c => BracketSqlIdentifier(c.Name)));
                    var tbl = BracketSqlIdentifier(schema.TableName);

                    var whereParts = new List<string>();

                    if (!string.IsNullOrWhiteSpace(schema.SoftDelete))
                    {
                        // The soft-delete column is trimmed and checked by SqlIdentifierValidator
                        // before use. A row counts as live when that column is NULL or 0, so with
                        // IsDeleted set only rows where IsDeleted is null or 0 are read.
                        var sd = schema.SoftDelete.Trim();

                        SqlIdentifierValidator.EnforceValid(sd, "softCol");

                        whereParts.Add("ISNULL(" + BracketSqlIdentifier(sd) + ", 0) = 0");
                    }

                    var whereSql = whereParts.Count > 0 ? " WHERE " + string.Join(" AND ", whereParts) : "";
                    var orderSql = string.IsNullOrWhiteSpace(listDef.OrderBy) ? "" : " ORDER BY " + listDef.OrderBy;
                    var innerSql = $"SELECT TOP 1 {selectCols} FROM {tbl}{whereSql}{orderSql}";

                    // No parameters are passed, because the generated statement holds every value
                    // it needs.
                    var row = (await SchemaMenuRepository.QueryRowsAsync(
                        "schemaMenuDesignerListPreview",
                        innerSql,
                        null,
                        CommandType.Text)).FirstOrDefault();

                    _listPreviewCells = MapDynamicRowToCells(row);
                    SyncListPreviewRow();

                    if (row == null || _listPreviewCells.Count == 0)
                    {
                        _listPreviewHint = L["SchemaMenuDesigner_ListPreview_EmptyRow"];
                    }
                }
                else
                {
                    // Shown when there is no SQL, no store, and no table with columns to show.
                    _listPreviewHint = L["SchemaMenuDesigner_ListPreview_NoSource"];
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes the visible error text instead of propagating. Hints set
                // before the exception remain.
                _listPreviewError = ex.Message;
            }
            finally
            {
                // Runs even on the early returns, so the loading flag is cleared and the view
                // re-renders in every case.
                _listPreviewLoading = false;
                await InvokeAsync(StateHasChanged);
            }

            // Reached only when the try block did not return early. The select-entity and no-list
            // cases skip this, leaving the summary fields as cleared above.
            if (_showSchemaPreview)
            {
                await LoadSummaryPreviewAsync();
            }
        }

        private async Task PreviewListFromEditorAsync()
        {
            // Setting the flag before loading makes LoadListPreviewAsync also refresh the summary
            // preview at its end.
            _showSchemaPreview = true;

            // Do not clear text inputs here: @onclick can run before/during @bind updates, and
            // clearing while the user is mid-edit (e.g. column chips) drops unsaved binding edits.
            await LoadListPreviewAsync();

            // Columns are synced from the preview only in live-table mode and Edit mode, and only
            // after a load with no error that produced at least one cell.
            if (_listSourceMode == ListSourceMode.LiveTable
                && _entityEditorMode == SchemaDesignerEntityMode.Edit
                && string.IsNullOrWhiteSpace(_listPreviewError)
                && _listPreviewCells.Count > 0)
            {
                SyncColumnsFromSqlPreview();
            }
        }

        private async Task PreviewSummaryFromEditorAsync()
        {
            _showSchemaPreview = true;
            await LoadSummaryPreviewAsync();
        }

        /// <summary>
        /// Loads up to <c>500</c> rows using the same list source rules as load-preview, then evaluates each summary field with <see cref="EntityToolbarMetricEvaluator.EvaluateAsync"/>.
        /// </summary>
        private async Task LoadSummaryPreviewAsync()
        {
            // Clears only the summary fields; the list preview is left as it is.
            _summaryPreviewLoading = true;
            _summaryPreviewError = null;
            _summaryPreviewHint = null;
            _summaryPreviewRows = new List<SummaryPreviewMetricRow>();
            await InvokeAsync(StateHasChanged);

            try
            {
                if (string.IsNullOrWhiteSpace(_selectedEntityKey))
                {
                    _summaryPreviewHint = L["SchemaMenuDesigner_ListPreview_SelectEntity"];

                    return;
                }

                var schema = await GetSchemaForPreviewAsync();
                var summaryFields = schema?.Summary?.Fields;

                if (summaryFields == null || summaryFields.Count == 0)
                {
                    _summaryPreviewHint = L["SchemaMenuDesigner_SummaryPreview_NoFields"];

                    return;
                }

                if (schema?.List == null)
                {
                    _summaryPreviewHint = L["SchemaMenuDesigner_ListPreview_NoList"];

                    return;
                }

                var listDef = schema.List;
                // Uses the same three source tests as the list preview. When none applies there
                // are no rows to aggregate, so only a hint is shown.
                var hasSql = !string.IsNullOrWhiteSpace(listDef.Sql?.Trim());
                var hasStore = !string.IsNullOrWhiteSpace(listDef.Store?.Trim());
                var hasTableColumns = !string.IsNullOrWhiteSpace(schema.TableName) && listDef.ShowColumns is { Count: > 0 };

                if (!hasSql && !hasStore && !hasTableColumns)
                {
                    _summaryPreviewHint = L["SchemaMenuDesigner_SummaryPreview_NeedListRows"];

                    return;
                }

                // Fetches at most 500 rows, matching the page size in
                // BuildPreviewExtraParametersDict.
                var listRows = (await SchemaMenuRepository.FetchListRowsForSummaryAsync(schema, 500)).ToList();
                var extraParams = BuildPreviewExtraParametersDict(listDef);
                // Shared by both passes below and matched ignoring case, so a metric can use an
                // earlier metric's value by key.
                var currentValues = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);

                // The first pass evaluates every non-expression metric only to seed currentValues,
                // and ignores failures. For example, with fields ordered [ratio, count], the ratio
                // may fail here while count is stored, and the ratio then finds count in the
                // second pass.
                foreach (var metric in summaryFields.Where(metric => !string.Equals(metric.Type, "expression", StringComparison.OrdinalIgnoreCase)))
                {
                    // A metric with a blank key is evaluated but never stored, so other metrics
                    // cannot refer to it.
                    var key = string.IsNullOrWhiteSpace(metric.Key)
                        ? string.Empty
                        : metric.Key!.Trim();

                    try
                    {
                        var v = await EntityToolbarMetricEvaluator.EvaluateAsync(
                            metric,
                            listRows,
                            currentValues,
                            AppDb,
                            "schemaMenuDesignerSummaryPreview",
                            extraParams);

                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            currentValues[key] = v;
                        }
                    }
                    catch
                    {
                        // Dependent metrics may fail until defaults exist (e.g. ratio before count / target field).
                    }
                }

                // The second pass evaluates all fields in their declared order, expressions
                // included, overwriting seeded values. It adds exactly one row per field, holding
                // either a formatted value or that metric's error message.
                foreach (var metric in summaryFields)
                {
                    var key = string.IsNullOrWhiteSpace(metric.Key)
                        ? string.Empty
                        : metric.Key!.Trim();

                    // The label falls back to the key, and a blank type is displayed as "rowSum".
                    // These are display values only; the evaluator receives the metric unchanged.
                    var label = string.IsNullOrWhiteSpace(metric.Label)
                        ? key
                        : metric.Label!.Trim();

                    var type = string.IsNullOrWhiteSpace(metric.Type)
                        ? "rowSum"
                        : metric.Type!.Trim();

                    try
                    {
                        var v = await EntityToolbarMetricEvaluator.EvaluateAsync(
                            metric,
                            listRows,
                            currentValues,
                            AppDb,
                            "schemaMenuDesignerSummaryPreview",
                            extraParams);

                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            currentValues[key] = v;
                        }

                        _summaryPreviewRows.Add(new SummaryPreviewMetricRow
                        {
                            Key = key,
                            Label = label,
                            Type = type,
                            Value = FormatSummaryMetricDisplay(v, metric.Format),
                            Error = null
                        });
                    }
                    catch (Exception ex)
                    {
                        _summaryPreviewRows.Add(new SummaryPreviewMetricRow
                        {
                            Key = key,
                            Label = label,
                            Type = type,
                            Value = null,
                            Error = ex.Message
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-metric handling, such as the row fetch
                // throwing.
                _summaryPreviewError = ex.Message;
            }
            finally
            {
                _summaryPreviewLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// A null value gives an empty string, and a blank format uses "N0", so 1234.5 shows as
        /// 1,235 in an en-US culture. A format that throws FormatException falls back to the
        /// culture's general format.
        /// </summary>
        private static string FormatSummaryMetricDisplay(decimal? v, string? format)
        {
            if (v == null)
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(format))
            {
                return v.Value.ToString("N0", CultureInfo.CurrentCulture);
            }

            try
            {
                return v.Value.ToString(format, CultureInfo.CurrentCulture);
            }
            catch
            {
                return v.Value.ToString(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Binds both date arguments to today, with page 1 and size 500, and passes the dictionary
        /// straight to the metric evaluator.
        /// </summary>
        private static IReadOnlyDictionary<string, object> BuildPreviewExtraParametersDict(EntityListDefinition listDef)
        {
            return listDef.BuildParametersFromBindings(
                DateTime.Today.Date,
                DateTime.Today.Date,
                null,
                1,
                500);
        }

        /// <summary>
        /// Built from the same <see cref="EntityListDefinition.BuildParametersFromBindings"/> output as Query list / summary preview.
        /// </summary>
        private static DynamicParameters BuildPreviewListParameters(EntityListDefinition listDef, int pageSize = 1)
        {
            // Uses the same date and page arguments as the summary bindings, except for the page
            // size.
            var fromBindings = listDef.BuildParametersFromBindings(
                DateTime.Today.Date,
                DateTime.Today.Date,
                null,
                1,
                pageSize);

            var parameters = new DynamicParameters();

            foreach (var kv in fromBindings)
            {
                // Null binding values are added as DBNull.Value.
                parameters.Add(kv.Key, kv.Value ?? DBNull.Value);
            }

            return parameters;
        }

        /// <summary>
        /// Cell names become keys of a dictionary that ignores case. Two cells whose names differ
        /// only by case make ToDictionary throw ArgumentException.
        /// </summary>
        private static ListPreviewGridRow MapDynamicRowToGridRow(object? row)
        {
            var cells = MapDynamicRowToCells(row)
                .ToDictionary(x => x.Name, x => x.Value, StringComparer.OrdinalIgnoreCase);

            return new ListPreviewGridRow { Cells = cells };
        }

        private void SyncListPreviewRow()
        {
            // Set to null when there are no cells, which is the same case in which the loaders
            // show the empty-row hint.
            _listPreviewRow = _listPreviewCells.Count > 0
                ? new ListPreviewSingleRow { Cells = _listPreviewCells }
                : null;
        }
    }
}
