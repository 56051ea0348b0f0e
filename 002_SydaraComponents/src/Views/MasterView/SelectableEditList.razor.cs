/*
 * Drives a master–detail editor. OnParametersSetAsync settles the effective schema, taking the
 * Schema parameter or else resolving one from EntityKey, then parses the master list filter and
 * loads up to 200 master rows into sidebar entries keyed by primary key. Selecting an entry stores
 * its key in _selectedGroup, raises GroupChanged and loads the full master row for the edit form.
 * Tree-node picks, sidebar bind values and explicit refreshes all rebuild the list filter from the
 * same shared fields, then keep a still-listed selection or fall back to the first entry. Saving
 * updates the master row and then reloads the sidebar so labels show the edit.
 */
using Sydara.Components.Shared;
using Sydara.Components.Shared.Forms;
using Sydara.Resources;
using Sydara.Schema;
using MudBlazor;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Views.MasterView;

/// <summary>
/// Selectable master list on the left; the selected master record and its <see cref="EntitySchema.Detail"/> rows on the right (read and edit).
/// The host can replace the detail area through <see cref="DetailContent"/>.
/// </summary>
public partial class SelectableEditList : ComponentBase
{
    /// <summary>Stable key (primary key) + display label built from the schema's list columns.</summary>
    private readonly record struct SidebarEntry(string Key, string Label);

    /// <summary>
    /// Used only to resolve the schema from EntityKey when no Schema parameter is given.
    /// </summary>
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = null!;

    /// <summary>
    /// Prefer passing the loaded schema (same as <see cref="EntityListView"/>). If null, call <see cref="ISchemaMenuRepository.ResolveEntitySchemaAsync"/> using <see cref="EntityKey"/>.
    /// </summary>
    [Parameter]
    public EntitySchema? Schema { get; set; }

    /// <summary>
    /// Entity type key (e.g. after an action with <c>Field/EntityKey</c>). Used when <see cref="Schema"/> is null; ignored when <see cref="Schema"/> is set.
    /// </summary>
    [Parameter]
    public string? EntityKey { get; set; }

    /// <summary>
    /// Passed unchanged into the context built by BuildDetailContext; nothing else in this class
    /// reads it.
    /// </summary>
    [Parameter]
    public bool EditMode { get; set; }

    /// <summary>
    /// Invoked with the new key on each selection, and with the current, possibly null, key after
    /// refreshes and tree-node changes.
    /// </summary>
    [Parameter]
    public EventCallback<string?> GroupChanged { get; set; }

    /// <summary>Raised after a successful explicit Refresh (toolbar button), after sidebar and detail grid reload.</summary>
    [Parameter]
    public EventCallback OnRefresh { get; set; }

    /// <summary>JSON filter for the master list; takes precedence over the schema list's fixed filter when present.</summary>
    [Parameter]
    public string? FixedFilter { get; set; }

    /// <summary>Replaces the default detail toolbar and grid when set.</summary>
    [Parameter]
    public RenderFragment<SelectableEditListContext>? DetailContent { get; set; }

    /// <summary>Master record actions rendered on the right side of master details header.</summary>
    [Parameter]
    public RenderFragment<SelectableEditListContext>? MasterActionsContent { get; set; }

    /// <summary>Fires after the master row has been saved successfully.</summary>
    [Parameter]
    public EventCallback<EntityRow> OnMasterSaved { get; set; }

    /// <summary>Effective schema after parameters/resolution.</summary>
    private EntitySchema? MasterSchema => _effectiveSchema;

    /// <summary>
    /// Falls back from the tree's own title to the schema title, then the entity key, then the
    /// literal "Tree".
    /// </summary>
    private string ListTreePanelTitle =>
        !string.IsNullOrWhiteSpace(_listTreeDef?.Title)
            ? _listTreeDef.Title
            : _effectiveSchema?.Title ?? _effectiveSchema?.EntityKey ?? "Tree";

    /// <summary>Add-row is only allowed when the detail (or resolved) schema has a primary key.</summary>
    private bool CanAddDetailRows
    {
        get
        {
            var s = _effectiveSchema;
            // Checks the detail schema when present and otherwise the effective schema itself;
            // with no schema resolved the result is false.
            var ds = s?.Detail ?? s;
            return ds?.GetPrimaryKeyColumn() != null;
        }
    }

    /// <summary>True when schema defines list binds (e.g. <c>name</c>) fed by sidebar controls, not <c>FixedFilter</c> JSON.</summary>
    private bool HasSidebarFilterParameters =>
        _effectiveSchema?.Detail?.List?.Parameters is { Count: > 0 } p
        && p.Values.Any(IsCustomFilterParameter);

    /// <summary>Visible master columns with location <c>top</c>, shown on the Info tab.</summary>
    private IReadOnlyList<EntityColumn> MasterTopColumns
    {
        get
        {
            // Locations match after trimming and lowercasing, so " Top " counts; a blank location
            // normalizes to "info" and never lands here.
            var s = MasterSchema;
            return s
                ?.Columns.Where(c => string.Equals(NormalizeLocation(c.Location), "top", StringComparison.Ordinal))
                .Where(c => !c.Hidden)
                .ToList() ?? [];
        }
    }

    /// <summary>Visible master columns outside the predefined locations and not assigned to a configured tab, shown on the Extended tab.</summary>
    private IReadOnlyList<EntityColumn> MasterOtherColumns
    {
        get
        {
            var s = MasterSchema;
            return s
                ?.Columns.Where(c =>
                {
                    // Only top, right, bottom and toolbar are excluded, so "info", blank and
                    // unknown locations all stay here unless the column names a configured tab.
                    var loc = NormalizeLocation(c.Location);
                    return !StructuredLocations.Contains(loc);
                })
                .Where(c => !IsColumnAssignedToConfiguredTab(c))
                .Where(c => !c.Hidden)
                .ToList() ?? [];
        }
    }

    /// <summary>Named tabs from master schema <c>Tabs</c> (key = tab id, value = label).</summary>
    private IReadOnlyDictionary<string, string> MasterTabDefinitions =>
        MasterSchema?.Tabs ?? EmptyTabs;

    /// <summary>Visible columns assigned via <c>Tab</c> that match a key in <see cref="EntitySchema.Tabs"/>, in schema order.</summary>
    private IReadOnlyList<(string TabId, string Label, IReadOnlyList<EntityColumn> Columns)> MasterDynamicTabs
    {
        get
        {
            var tabs = MasterTabDefinitions;
            // Without tab definitions no dynamic tabs exist, and every non-structured column stays
            // on the Extended tab.
            if (MasterSchema is null || tabs.Count == 0)
            {
                return Array.Empty<(string, string, IReadOnlyList<EntityColumn>)>();
            }

            var regular = MasterSchema.Columns
                .Where(c =>
                {
                    var loc = NormalizeLocation(c.Location);
                    return !StructuredLocations.Contains(loc);
                })
                .Where(c => !c.Hidden)
                .ToList();

            var list = new List<(string TabId, string Label, IReadOnlyList<EntityColumn> Columns)>();
            foreach (var def in tabs)
            {
                // Tab ids are trimmed and blank ids skipped; a tab with no visible matching column
                // is left out, so no empty tab is shown.
                var tabId = def.Key?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(tabId)) continue;
                // The match ignores case after trimming, e.g. a column Tab of "Notes " joins the
                // tab keyed "notes".
                var inTab = regular.Where(c => string.Equals(c.Tab?.Trim(), tabId, StringComparison.OrdinalIgnoreCase)).ToList();
                if (inTab.Count == 0) continue;
                // A blank label falls back to the tab id itself.
                var label = string.IsNullOrWhiteSpace(def.Value) ? tabId : def.Value!.Trim();
                list.Add((tabId, label, inTab));
            }

            return list;
        }
    }

    /// <summary>
    /// Takes the shared form-column enumeration, called with false, and drops hidden columns;
    /// without a schema the list is empty.
    /// </summary>
    private IReadOnlyList<EntityColumn> MasterFormColumns =>
        MasterSchema is null
            ? new List<EntityColumn>()
            : [.. EntityFormColumns.EnumerateFormColumns(MasterSchema, false)
                .Where(c => !c.Hidden)];

    /// <summary>
    /// A blank location means "info"; otherwise it is trimmed and lowercased, e.g. " Right" becomes
    /// "right".
    /// </summary>
    private static string NormalizeLocation(string? location) =>
        string.IsNullOrWhiteSpace(location) ? "info" : location.Trim().ToLowerInvariant();

    private static bool IsCustomFilterParameter(EntityListParameterBinding spec)
    {
        // A binding with a preset Value is not fed from the sidebar. Among the rest, the date
        // range, language and paging binds are excluded, compared after trimming and ignoring
        // case, so Bind "name" counts as a custom filter while "pagesize" does not.
        if (!string.IsNullOrWhiteSpace(spec.Value)) return false;
        var bind = spec.Bind?.Trim();
        return
            !string.Equals(bind, "DateFrom", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(bind, "DateTo", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(bind, "Lang", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(bind, "PageNumber", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(bind, "PageSize", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsColumnAssignedToConfiguredTab(EntityColumn column)
    {
        var defs = MasterTabDefinitions;
        if (MasterSchema is null || defs.Count == 0) return false;
        var tab = column.Tab?.Trim();
        // A column counts only when its trimmed Tab is a key of the schema's Tabs; a column naming
        // an unknown tab stays on the Extended tab.
        return !string.IsNullOrWhiteSpace(tab) && defs.ContainsKey(tab);
    }

    /// <summary>
    /// Locations that have a fixed place in the layout; every other location belongs to the info
    /// and extended area.
    /// </summary>
    private static readonly string[] StructuredLocations = ["top", "right", "bottom", "toolbar"];

    private static readonly IReadOnlyDictionary<string, string> EmptyTabs =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilt in full from _masterSidebarRows each time, and cleared when loading fails.
    /// </summary>
    private readonly List<SidebarEntry> _sidebarEntries = [];

    private List<SidebarEntry> FilteredSidebarEntries => _sidebarEntries;

    /// <summary>
    /// Primary key of the selected master row, or null when nothing is selected.
    /// </summary>
    private string? _selectedGroup;
    private bool _loading;
    private string? _schemaError;
    private string? _dataError;
    /// <summary>
    /// Counters that are only ever incremented; the change of value is the signal, not the number.
    /// </summary>
    private int _groupedRowsReloadNonce;
    private int _startCreateNonce;

    /// <summary>
    /// Inputs of the last full sidebar load, compared in OnParametersSetAsync to skip a reload when
    /// nothing relevant changed.
    /// </summary>
    private EntitySchema? _lastSchemaRef;
    private string? _lastEntityKey;
    private string? _lastFixedFilter;

    private EntitySchema? _effectiveSchema;
    private List<EntityRow> _masterSidebarRows = [];

    private EntityRow? _masterModel;
    private bool _masterLoading;
    private bool _masterSaving;
    /// <summary>
    /// Parsed fixed filter, which is merged with tree and sidebar values on each master list
    /// request.
    /// </summary>
    private IReadOnlyDictionary<string, object> _masterFixedListFilters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest sidebar bind texts keyed by parameter name; each change replaces the whole
    /// dictionary.
    /// </summary>
    private IReadOnlyDictionary<string, string> _sidebarCustomBindText =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private EntityListTreeDefinition? _listTreeDef;
    /// <summary>
    /// Trimmed value of the chosen tree node, or null for no tree filter.
    /// </summary>
    private string? _selectedTreeNode;

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();

        // A different EntityKey, compared ignoring case, drops the tree node picked for the
        // previous entity.
        if (Schema is null && !string.IsNullOrWhiteSpace(EntityKey) &&
            !string.Equals(_lastEntityKey, EntityKey, StringComparison.OrdinalIgnoreCase))
        {
            _selectedTreeNode = null;
        }

        if (Schema != null)
        {
            _effectiveSchema = Schema;
        }
        else if (!string.IsNullOrWhiteSpace(EntityKey))
        {
            // Resolves again only when the key differs exactly or nothing is resolved yet; on
            // failure the message is kept and nothing loads.
            if (!string.Equals(_lastEntityKey, EntityKey, StringComparison.Ordinal) || _effectiveSchema is null)
            {
                try
                {
                    _effectiveSchema = await ResolveEntitySchemaAsync(EntityKey!);
                    _lastEntityKey = EntityKey;
                }
                catch (Exception ex)
                {
                    _schemaError = ex.Message;
                    _effectiveSchema = null;
                    return;
                }
            }
        }

        if (_effectiveSchema == null)
        {
            _schemaError = "Requires Schema or EntityKey.";
            return;
        }
        // Only master–detail schemas are accepted, since the Detail schema backs the right-hand
        // rows.
        if (_effectiveSchema.Detail!=null)
        {
            _schemaError = null;
        }
        else
        {
            _schemaError = "Requires a schema with detail";
            return;
        }

        // A non-blank FixedFilter parameter replaces the schema list's filter outright; the two
        // are never merged.
        var grouped = !string.IsNullOrWhiteSpace(FixedFilter)
            ? FixedFilter!
            : _effectiveSchema.List?.FixedFilter;
        _masterFixedListFilters = FixedFilterParser.Parse(grouped);

        // A changed filter string invalidates any tree-node selection.
        var groupedChanged = !string.Equals(_lastFixedFilter, grouped, StringComparison.Ordinal);
        if (groupedChanged)
        {
            _selectedTreeNode = null;
        }

        _listTreeDef = _effectiveSchema.List?.Tree;

        // Skips reloading when the filter string and the schema instance are unchanged and entries
        // already exist; an empty sidebar is queried again on every parameter set.
        var rebind = !groupedChanged && ReferenceEquals(_lastSchemaRef, _effectiveSchema) &&
                     _sidebarEntries.Count > 0;
        if (rebind)
            return;

        _lastSchemaRef = _effectiveSchema;
        _lastFixedFilter = grouped;
        await LoadSidebarEntriesAsync();

        // On an empty list FirstOrDefault yields the default entry, whose Key is null, so the else
        // branch runs.
        var first = _sidebarEntries.FirstOrDefault().Key;
        if (!string.IsNullOrWhiteSpace(first))
            await SelectGroupAsync(first);
        else
        {
            // An entity with no rows keeps no selection from the entity shown before.
            _selectedGroup = null;
            _masterModel = null;
        }
    }

    private async Task<EntitySchema> ResolveEntitySchemaAsync(string entityKey)
    {
        return await SchemaMenuRepository.ResolveEntitySchemaAsync(entityKey);
    }

    private async Task OnSidebarCustomValuesChangedAsync(IReadOnlyDictionary<string, string> values)
    {
        // Replaces all bind texts and runs a full refresh, which keeps or resets the selection as
        // RefreshAsync does.
        _sidebarCustomBindText = values;
        await RefreshAsync();
    }

    private async Task OnTreeNodeSelectedAsync(string? value)
    {
        // Ignored when the tree defines no filter column, because the node value would have no
        // column to filter.
        if (string.IsNullOrWhiteSpace(_listTreeDef?.FilterColumn?.Trim()))
        {
            return;
        }

        _selectedTreeNode = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        await LoadSidebarEntriesAsync();

        // Keeps the selection when its key is still listed, ignoring case, and only reloads that
        // row; otherwise it selects the first entry, or clears everything when the list is empty.
        if (_sidebarEntries.Count == 0)
        {
            _selectedGroup = null;
            _masterModel = null;
        }
        else if (_selectedGroup == null
            || !_sidebarEntries.Any(e => string.Equals(e.Key, _selectedGroup, StringComparison.OrdinalIgnoreCase)))
        {
            await SelectGroupAsync(_sidebarEntries[0].Key);
        }
        else
        {
            await LoadMasterRowAsync(_selectedGroup);
        }

        // In the first-entry branch SelectGroupAsync has already raised GroupChanged, so handlers
        // are notified again here.
        _groupedRowsReloadNonce++;
        await GroupChanged.InvokeAsync(_selectedGroup);
        StateHasChanged();
    }

    private Task ClearTreeFilterAsync() => OnTreeNodeSelectedAsync(null);

    private async Task OnSidebarSelectAsync(string? key)
    {
        // Blank keys are ignored, so the current selection stays.
        if (string.IsNullOrWhiteSpace(key)) return;
        await SelectGroupAsync(key);
    }

    private async Task SelectGroupAsync(string key)
    {
        // The key is set before the callback and the fetch, so handlers and the form see the new
        // selection while the row loads.
        _selectedGroup = key;
        await GroupChanged.InvokeAsync(key);
        await LoadMasterRowAsync(key);
        StateHasChanged();
    }

    private void OnAddDetailClick()
    {
        // Only signals the detail area to begin a new row; nothing is created here.
        _startCreateNonce++;
        StateHasChanged();
    }

    private async Task OnRefreshClickAsync()
    {
        // OnRefresh is invoked only after RefreshAsync completes; an exception from it skips the
        // callback.
        await RefreshAsync();
        await OnRefresh.InvokeAsync();
    }

    public async Task RefreshAsync()
    {
        // Without a resolved schema there is nothing to reload, and no callbacks fire.
        if (_effectiveSchema == null)
            return;

        await LoadSidebarEntriesAsync();
        // The same keep-or-select-first rule as for tree-node changes, with the key comparison
        // ignoring case.
        if (_selectedGroup == null || !_sidebarEntries.Any(e => string.Equals(e.Key, _selectedGroup, StringComparison.OrdinalIgnoreCase)))
        {
            var first = _sidebarEntries.FirstOrDefault().Key;
            if (!string.IsNullOrWhiteSpace(first))
                await SelectGroupAsync(first);
            else
            {
                _selectedGroup = null;
                _masterModel = null;
            }
        }
        else
        {
            await LoadMasterRowAsync(_selectedGroup);
        }

        _groupedRowsReloadNonce++;
        await GroupChanged.InvokeAsync(_selectedGroup);
        StateHasChanged();
    }

    private async Task LoadSidebarEntriesAsync()
    {
        if (_effectiveSchema == null)
            return;

        _loading = true;
        _dataError = null;
        try
        {
            // Requests page 1 with a page size of 200, so master rows past the first 200 never
            // appear in the sidebar.
            var request = new EntityListRequest(_effectiveSchema, 1, 200)
            {
                FixedListFilters = BuildMasterListFilters()
            };
            var page = await Repository.ListPagedAsync(request);
            _masterSidebarRows = page.Items.ToList();
            RebuildSidebarEntries();
        }
        catch (Exception ex)
        {
            // The message surfaces through _dataError and the sidebar is emptied, so callers go on
            // to clear the selection.
            _dataError = ex.Message;
            _masterSidebarRows = [];
            _sidebarEntries.Clear();
        }
        finally
        {
            _loading = false;
        }
    }

    private void RebuildSidebarEntries()
    {
        _sidebarEntries.Clear();
        if (_effectiveSchema == null)
            return;

        foreach (var r in _masterSidebarRows)
        {
            // Rows without a primary key value cannot be selected and are skipped.
            var pk = r.GetPrimaryKeyValue(_effectiveSchema);
            if (string.IsNullOrWhiteSpace(pk))
                continue;
            _sidebarEntries.Add(new SidebarEntry(pk, BuildSidebarLabel(_effectiveSchema, r)));
        }
    }

    private IReadOnlyDictionary<string, object> BuildMasterListFilters()
    {
        // Layers three sources, with later ones overwriting same-named keys ignoring case: the
        // parsed fixed filter, then the tree filter column set to the node, then the non-blank
        // sidebar bind texts coerced to scalars. Example: fixed {status: 1}, tree column region
        // with node "North" and bind name "Smith" give status 1, region "North" and name set to
        // the coerced "Smith".
        Dictionary<string, object>? merged = null;
        if (_masterFixedListFilters is { Count: > 0 } baseFilters)
        {
            // Copied into a new dictionary so the parsed filter itself is never modified.
            merged = new Dictionary<string, object>(baseFilters, StringComparer.OrdinalIgnoreCase);
        }

        var filterCol = _listTreeDef?.FilterColumn?.Trim();
        if (!string.IsNullOrWhiteSpace(filterCol) && !string.IsNullOrWhiteSpace(_selectedTreeNode))
        {
            merged ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            merged[filterCol] = _selectedTreeNode.Trim();
        }

        if (_sidebarCustomBindText.Count == 0)
        {
            return merged!;
        }

        merged ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, text) in _sidebarCustomBindText)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Names and texts are trimmed before use, so " name " and "name" write the same key.
            merged[name.Trim()] = FixedFilterParser.CoerceScalar(text.Trim());
        }

        return merged;
    }

    private static string BuildSidebarLabel(EntitySchema masterSchema, EntityRow row)
    {
        try
        {
            // Joins the non-blank display values of the list columns with " · ", e.g. "A1" and
            // "Acme" give "A1 · Acme"; on any error or when every value is blank, the primary key
            // becomes the label.
            var fromCols = masterSchema.GetListColumns()
                .Select(c => row.GetGridCellDisplay(c, null))
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList();
            if (fromCols.Count > 0)
                return string.Join(" · ", fromCols);
        }
        catch
        {
        }

        return row.GetPrimaryKeyValue(masterSchema) ?? "";
    }

    private async Task LoadMasterRowAsync(string? pk)
    {
        // A blank key or missing schema clears the form instead of fetching.
        if (string.IsNullOrWhiteSpace(pk) || MasterSchema == null)
        {
            _masterModel = null;
            return;
        }

        // Rendering before the await lets the loading state show during the fetch.
        _masterLoading = true;
        StateHasChanged();
        try
        {
            var raw = await Repository.GetByPrimaryKeyAsync(MasterSchema, pk, false);
            // The fetched data is wrapped in a new EntityRow; when no row comes back the form has
            // no model.
            _masterModel = raw != null ? new EntityRow(raw) : null;
        }
        catch (Exception ex)
        {
            _masterModel = null;
            // A failed load leaves the form empty and reports the message instead of throwing.
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _masterLoading = false;
        }
    }

    private async Task SaveMasterAsync()
    {
        // Needs a schema, a loaded model and a selection; otherwise it returns without saving.
        if (MasterSchema == null || _masterModel == null || string.IsNullOrWhiteSpace(_selectedGroup))
            return;

        // The key comes from the edited model, not from _selectedGroup, and is trimmed before the
        // update.
        var pk = _masterModel.GetPrimaryKeyValue(MasterSchema)?.Trim();
        if (string.IsNullOrWhiteSpace(pk))
        {
            Snackbar.Add(L["MasterDetailEdit_MissingPrimaryKeyShort"], Severity.Error);
            return;
        }

        _masterSaving = true;
        StateHasChanged();
        try
        {
            await Repository.UpdateAsync(MasterSchema, pk, _masterModel);
            Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
            // The sidebar reloads so labels show the edited values; the selection and master model
            // are left untouched.
            await LoadSidebarEntriesAsync();
            await OnMasterSaved.InvokeAsync(_masterModel);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            // The saving flag is reset and the view re-rendered whether the update succeeded or
            // failed.
            _masterSaving = false;
            StateHasChanged();
        }
    }

    private Task OnMasterFieldChanged(string _)
    {
        // Re-renders on every field edit; the field name is not used.
        StateHasChanged();
        return Task.CompletedTask;
    }

    private SelectableEditListContext BuildDetailContext()
    {
        // Gives the host templates the current selection, edit mode, both schemas, the master row
        // and RefreshAsync, so a template can trigger a full reload.
        return new SelectableEditListContext(
            _selectedGroup,
            EditMode,
            _effectiveSchema,
            _effectiveSchema?.Detail,
            _masterModel,
            RefreshAsync);
    }
}
