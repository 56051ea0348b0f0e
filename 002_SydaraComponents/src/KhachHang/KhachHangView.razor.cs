/*
 * Runs a read-only customer detail page as Blazor code-behind. Each time parameters are set, it
 * resolves the "KhachHang" schema, loads the row for PrimaryKey, then loads overview metrics and
 * builds one state object per related tab declared in the schema. Tab index 0 is the overview and
 * index n maps to RelatedTabs[n - 1]. A related tab is fetched lazily, the first time it becomes
 * active, and only when every master column it filters by has a value. Its list request combines
 * the related schema's fixed filter, the tab's literal or "$"-prefixed filters, and values copied
 * from the current row, with later sources overwriting earlier keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Sydara.Components.KhachHang;

public partial class KhachHangView : EntityViewViewBase
{
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] private IEntityRepository Repository { get; set; } = default!;
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private EntityNavigation Navigation { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private ILogger<KhachHangView> Logger { get; set; } = default!;

    private EntitySchema? _schema;
    private EntityRow? _model;
    private bool _loading = true;
    private string? _error;
    /// <summary>
    /// Number of months passed to the overview load; OnPeriodMonthsChangedAsync replaces it and
    /// reloads only the overview.
    /// </summary>
    private int _periodMonths = 6;
    /// <summary>
    /// 0 selects the overview; values from 1 upward select related tabs in RelatedTabs order.
    /// </summary>
    private int _activeTabIndex;
    private KhachHangOverviewSnapshot? _overview;
    /// <summary>
    /// Keyed by tab key, ignoring case; cleared and rebuilt for every record load, so a tab's
    /// Loaded flag lasts only for the current record.
    /// </summary>
    private readonly Dictionary<string, KhachHangRelatedTabState> _relatedTabStates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A new filtered list is built on each access, dropping tabs with a blank Key or Schema; the
    /// indexes used in EnsureActiveRelatedTabLoadedAsync refer to this filtered list.
    /// </summary>
    private IReadOnlyList<EntityRelatedTabDefinition> RelatedTabs =>
        _schema?.RelatedTabs?
            .Where(t => !string.IsNullOrWhiteSpace(t.Key) && !string.IsNullOrWhiteSpace(t.Schema))
            .ToList()
        ?? new List<EntityRelatedTabDefinition>();

    private bool HasRelatedTabs => RelatedTabs.Count > 0;

    protected override async Task OnParametersSetAsync()
    {
        // Clears the overview and all tab states first, so a change of PrimaryKey does not keep
        // showing the previous record's metrics or tab rows.
        _loading = true;
        _error = null;
        _overview = null;
        _relatedTabStates.Clear();

        // A null or whitespace-only key shows a localized error without querying the repository.
        var pk = (PrimaryKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(pk))
        {
            _error = L["MasterDetailEdit_MissingPrimaryKeyShort"];
            _loading = false;
            return;
        }

        try
        {
            _schema = await SchemaMenuRepository.ResolveEntitySchemaAsync("KhachHang");
            var row = await Repository.GetByPrimaryKeyAsync(_schema, pk);
            if (row == null)
            {
                _error = L["MasterDetailEdit_NoRowFoundForPrimaryKey", pk];
                // Returning inside the try still runs the finally block, so _loading is cleared on
                // this path too.
                return;
            }

            _model = new EntityRow(row);
            // Runs after _model is set because both steps read it. HasMissingFilterValue returns
            // true for every tab when _model is null.
            await LoadOverviewAsync();
            BuildRelatedTabStates();
        }
        catch (Exception ex)
        {
            // Catches failures from schema resolution, the row fetch and building the tab states.
            // Overview failures are handled inside LoadOverviewAsync and do not reach this point.
            Logger.LogWarning(ex, "KhachHangView load failed for {PrimaryKey}", pk);
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task LoadOverviewAsync()
    {
        // With a blank MaKH no query runs and _overview keeps its current value, which is null
        // right after a record load.
        var maKh = _model?.GetValue("MaKH", "")?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(maKh))
            return;

        try
        {
            _overview = await KhachHangOverviewRepository.LoadAsync(AppDb, maKh, _periodMonths);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "KhachHang overview metrics failed for {MaKh}", maKh);
            // On failure an all-zero snapshot with empty collections replaces the metrics, so the
            // overview renders zeros instead of staying empty.
            _overview = new KhachHangOverviewSnapshot(0m, 0, 0m, 0, 0m, 0, 0, Array.Empty<KhachHangMonthlyRevenue>(), Array.Empty<KhachHangTopItem>(), Array.Empty<KhachHangDebtByDocument>(), Array.Empty<KhachHangRecentTransaction>());
        }
    }

    private async Task OnPeriodMonthsChangedAsync(int months)
    {
        _periodMonths = months;
        await LoadOverviewAsync();
        await InvokeAsync(StateHasChanged);
    }

    private void NavigateToEdit()
    {
        // The key is derived through _schema, which is assumed to have been resolved by the
        // earlier load; a blank key leaves the page where it is.
        var pk = _model?.GetPrimaryKeyValue(_schema!)?.Trim();
        if (string.IsNullOrWhiteSpace(pk))
            return;

        Navigation.NavigateToEdit("dm", "KhachHang", pk);
    }

    private void BackToList() => Navigation.NavigateToList("dm", "KhachHang");

    /// <summary>
    /// Uses TenKH_V after the localized prefix; when that value is blank, the localized fallback
    /// title is shown.
    /// </summary>
    private string CustomerTitle =>
        !string.IsNullOrWhiteSpace(_model?.GetValue("TenKH_V", ""))
            ? $"{L["KhachHang_View_TitlePrefix"]}: {_model!.GetValue("TenKH_V", "")}"
            : L["KhachHang_View_TitleFallback"].Value;

    private async Task OnActiveTabChangedAsync(int index)
    {
        _activeTabIndex = index;
        await EnsureActiveRelatedTabLoadedAsync();
    }

    private void BuildRelatedTabStates()
    {
        _relatedTabStates.Clear();
        foreach (var tab in RelatedTabs)
        {
            _relatedTabStates[tab.Key] = new KhachHangRelatedTabState
            {
                Definition = tab,
                HasMissingFilterValue = HasMissingFilterValue(tab)
            };
        }
    }

    /// <summary>
    /// Entries with a blank master column are skipped. For example, if FilterBy maps MaKH to MaKH
    /// and the row's MaKH is "  ", this returns true and the tab is never fetched.
    /// </summary>
    private bool HasMissingFilterValue(EntityRelatedTabDefinition tab)
    {
        if (_model == null)
            return true;

        foreach (var item in tab.FilterBy)
        {
            var masterColumn = item.Value?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(masterColumn))
                continue;
            var value = _model.GetValue(masterColumn, "").Trim();
            if (string.IsNullOrWhiteSpace(value))
                return true;
        }

        return false;
    }

    private async Task EnsureActiveRelatedTabLoadedAsync()
    {
        if (!HasRelatedTabs || _schema == null || _model == null)
            return;

        // Shifts past the overview tab: index 0 gives -1 and returns, and index 2 gives
        // RelatedTabs[1].
        var relatedIndex = _activeTabIndex - 1;
        if (relatedIndex < 0 || relatedIndex >= RelatedTabs.Count)
            return;

        var tab = RelatedTabs[relatedIndex];
        if (!_relatedTabStates.TryGetValue(tab.Key, out var state))
            return;

        // Prevents a second concurrent fetch when the tab is reselected mid-load, and prevents
        // refetching once rows are loaded.
        if (state.Loaded || state.Loading)
            return;

        if (state.HasMissingFilterValue)
            return;

        // Renders the loading state before the awaits below begin.
        state.Loading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            var relatedSchema = await SchemaMenuRepository.ResolveEntitySchemaAsync(tab.Schema.Trim());
            var listSchema = BuildRelatedListSchema(relatedSchema, tab);
            var fixedFilter = BuildFixedFilters(tab, relatedSchema);
            // Requests only the first page of 50 rows. The tab's own filters are passed through
            // FixedListFilters.
            var request = new EntityListRequest(listSchema, 1, 50, null, null, false, false)
            {
                FixedListFilters = fixedFilter
            };
            var page = await Repository.ListPagedAsync(request);
            state.Columns = listSchema.GetListColumns();
            state.Rows = page.Items;
            state.Error = null;
            state.Loaded = true;
        }
        catch (Exception ex)
        {
            // The error is kept on the tab and Loaded stays false, so reactivating the tab tries
            // the fetch again.
            state.Error = ex.Message;
        }
        finally
        {
            state.Loading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private IReadOnlyDictionary<string, object?> BuildFixedFilters(EntityRelatedTabDefinition relatedTab, EntitySchema relatedSchema)
    {
        // Later writes overwrite earlier ones for the same key, ignoring case. Precedence is
        // FilterBy, then Filters, then the schema's fixed filter.
        var fixedFilter = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var schemaFixed = FixedFilterParser.Parse(relatedSchema.List?.FixedFilter);
        if (schemaFixed != null)
        {
            foreach (var item in schemaFixed)
                fixedFilter[item.Key] = item.Value;
        }

        if (_model == null)
            return fixedFilter;

        foreach (var item in relatedTab.Filters)
        {
            var key = item.Key?.Trim() ?? "";
            var raw = item.Value?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(key))
                continue;

            // A value such as "$MaLoai" becomes the row's trimmed MaLoai value; for example, "VIP
            // " becomes "VIP". A lone "$" is kept as literal text.
            if (raw.StartsWith('$') && raw.Length > 1)
                fixedFilter[key] = _model.GetValue(raw[1..].Trim(), "").Trim();
            else
                fixedFilter[key] = raw;
        }

        foreach (var item in relatedTab.FilterBy)
        {
            var relatedColumn = item.Key?.Trim() ?? "";
            var masterColumn = item.Value?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(relatedColumn) || string.IsNullOrWhiteSpace(masterColumn))
                continue;
            // Maps a related-list column to a column of the current customer row. Pairs with
            // either side blank are ignored, matching the skip in HasMissingFilterValue.
            fixedFilter[relatedColumn] = _model.GetValue(masterColumn, "").Trim();
        }

        return fixedFilter;
    }

    /// <summary>
    /// Copies identity, table, key and column definitions from the related schema, but takes the
    /// title from the tab. List columns come from the tab, or from the schema's list when the tab
    /// names none. The tab's Sql replaces the schema's list Sql when present.
    /// </summary>
    private static EntitySchema BuildRelatedListSchema(EntitySchema schema, EntityRelatedTabDefinition relatedTab)
    {
        var columns = relatedTab.Columns
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .ToList();
        if (columns.Count == 0)
            columns = schema.List?.Columns?.ToList() ?? new List<string>();

        var storeName = !string.IsNullOrWhiteSpace(relatedTab.Sql)
            ? relatedTab.Sql!.Trim()
            : schema.List?.Sql;

        return new EntitySchema
        {
            EntityKey = schema.EntityKey,
            Title = relatedTab.Title,
            TableName = schema.TableName,
            PrimaryKey = schema.PrimaryKey,
            Columns = schema.Columns.ToList(),
            List = new EntityListDefinition
            {
                Sql = storeName,
                Store = schema.List?.Store,
                OrderBy = schema.List?.OrderBy,
                Columns = columns
            }
        };
    }

    private async Task OnViewAllRecentTransactionsAsync()
    {
        // Selects index 1, the first entry in RelatedTabs, loads it if needed and re-renders so
        // the tab switch shows.
        _activeTabIndex = 1;
        await EnsureActiveRelatedTabLoadedAsync();
        await InvokeAsync(StateHasChanged);
    }

    private void OnDebtDocumentDrilldown(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;

        // Opens the invoice in view mode when ViewResolver finds a view for "HoaDonBan", otherwise
        // in edit mode; the id is URL-escaped.
        var action = ViewResolver.TryResolve("HoaDonBan") != null ? "view" : "edit";
        Nav.NavigateTo($"/bh/HoaDonBan/{action}/{Uri.EscapeDataString(id)}");
    }

    private string GetTabIcon(string tabKey)
    {
        // The key is trimmed and lower-cased before matching, and a null key becomes empty.
        // Unmatched keys get the default markup.
        return (tabKey ?? "").Trim().ToLowerInvariant() switch
        {
            "donhangban" =>
                "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.55 13c.75 0 1.41-.41 1.75-1.03l3.58-6.49c.37-.66-.11-1.48-.87-1.48H5.21l-.94-2H1v2h2l3.6 7.59-1.35 2.44C4.52 15.37 5.48 17 7 17h12v-2H7l1.1-2h7.45zM6.16 6h12.15l-2.76 5H8.53L6.16 6zM7 18c-1.1 0-1.99.9-1.99 2S5.9 22 7 22s2-.9 2-2-.9-2-2-2zm10 0c-1.1 0-1.99.9-1.99 2s.89 2 1.99 2 2-.9 2-2-.9-2-2-2z\"/>",
            "hoadonban" =>
                "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.5 3.5L18 2l-1.5 1.5L15 2l-1.5 1.5L12 2l-1.5 1.5L9 2 7.5 3.5 6 2 4.5 3.5 3 2v20l1.5-1.5L6 22l1.5-1.5L9 22l1.5-1.5L12 22l1.5-1.5L15 22l1.5-1.5L18 22l1.5-1.5L21 22V2l-1.5 1.5zM19 19.09H5V4.91h14v14.18zM6 15h12v2H6zm0-4h12v2H6zm0-4h12v2H6z\"/>",
            "phieuthu" =>
                "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm0 14H4v-6h16v6zm0-10H4V6h16v2z\"/>",
            "phieuchi" =>
                "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm0 14H4v-6h16v6zm0-10H4V6h16v2z\"/>",
            "thevip" =>
                "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H4c-1.11 0-2 .89-2 2v11c0 1.11.89 2 2 2h4v5l4-2 4 2v-5h4c1.11 0 2-.89 2-2V4c0-1.11-.89-2-2-2zm0 13H4v-2h16v2zm0-5H4V4h16v6z\"/>",
            _ => "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M19,5v3H5V5H19z M19,10v4H5v-4H19z M5,19v-3h14v3H5z\"/>"
        };
    }
}
