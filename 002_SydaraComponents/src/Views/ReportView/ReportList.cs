/*
 * Renders a schema-driven report page as a Blazor component. It resolves an entity schema by key
 * and chooses between single-report mode (list.store or list.sql) and report mode (detail.list,
 * optionally keyed by a selected master row). It then runs the resulting SQL text or stored
 * procedure through Dapper and shows the rows in a grid with a filter sidebar, summary metrics and
 * an optional chart panel. OnParametersSetAsync loads the schema, resets per-schema state when the
 * schema key changes, loads master rows and starts LoadAsync. LoadAsync layers parameters from
 * schema bindings, the master row, sidebar values, dates, paging and fixed parameters, and skips
 * identical repeat loads by a signature string. Rendering reads derived properties and cached
 * column and filtered-row lists, and UI callbacks update state and call LoadAsync again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Charts;
using Sydara.Components.Shared.Filters;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Views.ReportView
{
    /// <summary>
    /// Báo cáo theo <c>entityKey</c> (hoặc <c>detail.list</c> khi bật chế độ report) hoặc cột động do Dapper map.
    /// Cột/header/width/align/format lấy từ schema; dữ liệu lấy từ Dapper.
    /// </summary>
    [Authorize]
    public class ReportList : ComponentBase
    {
        /// <summary>
        /// Resolves the schema for EntityKey in OnParametersSetAsync; an exception there becomes
        /// _schemaError and stops the load.
        /// </summary>
        [Inject]
        private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;

        /// <summary>
        /// Fallback stored procedure name, used only in single-report mode when the schema's
        /// list.store is blank (see ResolveDetailStoreName); whitespace-only counts as unset.
        /// </summary>
        [Parameter]
        public string Store { get; set; } = "";

        [Parameter]
        public string MenuId { get; set; } = "";

        /// <summary>
        /// When non-null, overrides the schema title in the header; the browser tab title comes
        /// from _pageTitle instead.
        /// </summary>
        [Parameter]
        public string Title { get; set; }

        /// <summary>
        /// CSS class applied to the outer MudGrid.
        /// </summary>
        [Parameter]
        public string RootClass { get; set; }

        /// <summary>
        /// CSS height for the grid; when pagination is shown the offset below is subtracted through
        /// a nested calc(), so the defaults give calc(calc(100vh - 230px) - 56px).
        /// </summary>
        [Parameter]
        public string GridHeight { get; set; } = "calc(100vh - 230px)";

        [Parameter]
        public string PaginationHeightOffset { get; set; } = "56px";

        /// <summary>
        /// Column width out of 12 for the main panel when a right panel is shown;
        /// EffectiveMainPanelMd clamps it to 1..11 and uses 12 when there is no right panel.
        /// </summary>
        [Parameter]
        public int MainPanelMd { get; set; } = 10;

        /// <summary>
        /// Width of the filter sidebar inside the report body; see FilterSidebarMdClamped.
        /// </summary>
        [Parameter]
        public int FilterSidebarMd { get; set; } = 2;

        /// <summary>
        /// Clamped to 1..11 so the content column keeps at least one unit: 0 gives 1 and 11, the
        /// default 2 gives 2 and 10, 14 gives 11 and 1.
        /// </summary>
        private int FilterSidebarMdClamped => Math.Clamp(FilterSidebarMd, 1, 11);
        private int SummaryMainContentMd => 12 - FilterSidebarMdClamped;

        /// <summary>
        /// When false, the toolbar date picker and the date query on links are suppressed, and the
        /// legacy parameter branch omits the date parameters; schema DateFrom/DateTo bindings are
        /// still fed from _dateRange.
        /// </summary>
        [Parameter]
        public bool ShowDateRangeFilter { get; set; } = true;

        /// <summary>
        /// Copied into _dateRange on every parameter set when non-null, so a parent that binds it
        /// keeps both in step.
        /// </summary>
        [Parameter]
        public DateRange DateRange { get; set; } = BuildDefaultMonthRange();

        /// <summary>
        /// Raised by OnDateRangeChangedAsync before the reload, with a null range already replaced
        /// by an open one.
        /// </summary>
        [Parameter]
        public EventCallback<DateRange> DateRangeChanged { get; set; }

        [Parameter]
        public string DateRangeLabel { get; set; } = "Date range";

        /// <summary>
        /// These names carry the range only in the legacy branch of BuildStoreParameters (no schema
        /// parameters, not report mode).
        /// </summary>
        [Parameter]
        public string DateFromParamName { get; set; } = "TuNgay";

        [Parameter]
        public string DateToParamName { get; set; } = "DenNgay";

        [Parameter]
        public bool ShowSearchBox { get; set; } = true;

        /// <summary>
        /// Fixed name; the search text is sent under it only when IncludeSearchInStoreParameters is
        /// true.
        /// </summary>
        private string SearchParamName { get; set; } = "Search";

        /// <summary>
        /// Khi <c>false</c> (mặc định): tham số search chỉ lọc client trên dữ liệu đã load — gõ không gọi lại proc.
        /// Khi <c>true</c>: thêm @param search vào store ngoài (ngày tháng giữ mặc định) và gọi lại proc khi đổi.
        /// </summary>
        [Parameter]
        public bool IncludeSearchInStoreParameters { get; set; } = false;

        [Parameter]
        public IReadOnlyList<QuickFilterDefinition> QuickFilters { get; set; } = Array.Empty<QuickFilterDefinition>();

        /// <summary>
        /// Parent-supplied parameters. In schema mode they are merged last in
        /// BuildSchemaParameterDictionary, overriding bound, sidebar and default values, with a
        /// leading '@' stripped; in the legacy branch they are added as given.
        /// </summary>
        [Parameter]
        public IReadOnlyDictionary<string, object> FixedParameters { get; set; }

        /// <summary>
        /// Trimmed and resolved to a schema on every parameter set; blank means no schema is loaded
        /// and the internal chart panel is off.
        /// </summary>
        [Parameter]
        [EditorRequired]
        public string EntityKey { get; set; } = "";

        /// <summary>
        /// Hides the right panel even when a template exists; see HasRightPanel.
        /// </summary>
        [Parameter]
        public bool ShowRightPanel { get; set; } = true;

        /// <summary>
        /// When set, replaces the internal chart panel, and the Add Chart button then raises
        /// OnAddChartRequested instead of opening the built-in dialog.
        /// </summary>
        [Parameter]
        public RenderFragment<ReportListChartContext> RightPanelTemplate { get; set; }

        /// <summary>
        /// Forces the Add Chart button on; it is also shown whenever the internal chart panel is in
        /// use.
        /// </summary>
        [Parameter]
        public bool ShowAddChartButton { get; set; }

        [Parameter]
        public EventCallback OnAddChartRequested { get; set; }

        /// <summary>
        /// Raised from LoadAsync's finally block with _rows after success or failure; after a
        /// failure the list still holds the previous result.
        /// </summary>
        [Parameter]
        public EventCallback<IReadOnlyList<EntityRow>> OnDataLoaded { get; set; }

        /// <summary>
        /// Optional per-cell link override tried first by ResolveGridCellHref; a blank result falls
        /// through to the built-in link rules.
        /// </summary>
        [Parameter]
        public Func<EntityRow, EntityColumn, string> ResolveCellHref { get; set; }

        /// <summary>
        /// Checked in OnParametersSetAsync on every parameter set, not only the first: a load
        /// starts whenever _rows is empty, and the load signature stops an identical repeat query.
        /// </summary>
        [Parameter]
        public bool AutoLoadOnInitialized { get; set; } = true;

        /// <summary>
        /// Schema resolved for EntityKey; null until the first successful resolve, which is why
        /// most derived properties use null-conditional access.
        /// </summary>
        private EntitySchema GridSchema { get; set; }

        /// <summary>
        /// Rows of the latest successful load, cleared and refilled in place rather than
        /// reassigned, so holders of this reference (OnDataLoaded, the chart context, unfiltered
        /// grid items) see later contents.
        /// </summary>
        private readonly List<EntityRow> _rows = new();
        /// <summary>
        /// Quick filter values keyed case-insensitively; they reach the database only in the legacy
        /// parameter branch.
        /// </summary>
        private readonly Dictionary<string, object> _quickFilterValues = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sidebar FilterToolbar values keyed by parameter name without '@'; cleared on schema
        /// change and used for schema parameters that have no master binding.
        /// </summary>
        private readonly Dictionary<string, string> _customBindText = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Working range used for parameters, links and the picker; starts as the current calendar
        /// month.
        /// </summary>
        private DateRange _dateRange = BuildDefaultMonthRange();
        /// <summary>
        /// Value for the Lang binding; seeded from the schema default by InitLangFromSchema and
        /// sent as null when blank.
        /// </summary>
        private string _filterLang = "";
        /// <summary>
        /// Captured by AddComponentReferenceCapture during render; null until the grid has rendered
        /// once.
        /// </summary>
        private ReportGrid _reportGrid;
        /// <summary>
        /// Captured during render; OpenColumnVisibilityMenuAsync does nothing while it is null.
        /// </summary>
        private ColumnVisibilityMenuDialog _columnVisibilityDialog;
        /// <summary>
        /// Raw search text; trimmed for filtering and for the filtered-rows cache key.
        /// </summary>
        private string _search;
        /// <summary>
        /// True while a query runs; shows the grid spinner, disables the pager and makes
        /// OnMasterSelectionChangedAsync ignore picks.
        /// </summary>
        private bool _gridLoading;
        /// <summary>
        /// Load error shown by the grid; cleared at the start of each load that reaches the query.
        /// </summary>
        private string _error;
        /// <summary>
        /// Source plus sorted parameters of the latest started load; LoadAsync returns early on an
        /// identical value, and setting it to null forces the next load.
        /// </summary>
        private string _lastLoadSignature;
        /// <summary>
        /// Null while a load runs, then the signature of the load that finished; part of the
        /// filtered-rows cache key and the SummaryFields recalculate token.
        /// </summary>
        private string _lastCompletedLoadSignature;
        /// <summary>
        /// EntityKey of the schema whose state is current; a change runs the reset block in
        /// OnParametersSetAsync.
        /// </summary>
        private string _lastSchemaKey;
        /// <summary>
        /// Schema or master-list failure; while set, OnParametersSetAsync stops before loading and
        /// an error alert is rendered.
        /// </summary>
        private string _schemaError;
        /// <summary>
        /// Browser tab title: the schema title, or the trimmed entity key when the schema has none.
        /// </summary>
        private string _pageTitle = "";
        /// <summary>
        /// Charts as configured in the schema, passed to the chart section as its initial set.
        /// </summary>
        private IReadOnlyList<ReportChartItem> _schemaCharts = Array.Empty<ReportChartItem>();
        /// <summary>
        /// Charts after user edits; here only its count is used, to decide whether the internal
        /// panel shows.
        /// </summary>
        private List<ReportChartItem> _activeCharts = new();
        /// <summary>
        /// Passed as OpenAddRequestToken; each increment hands the chart section a changed value.
        /// </summary>
        private int _openAddChartToken;
        /// <summary>
        /// Makes ShouldShowSchemaChartPanel true even with zero charts, so the internal panel
        /// renders for an add request; cleared when the chart section reports changes.
        /// </summary>
        private bool _showChartPanelForAddDialog;
        private string _lastResolvedEntityKey;
        /// <summary>
        /// Memoized ComputeGridColumns result and the key it was built for; see
        /// BuildGridColumnsCacheKey.
        /// </summary>
        private IReadOnlyList<EntityColumn> _gridColumnsCache = Array.Empty<EntityColumn>();
        private string _gridColumnsCacheKey;
        /// <summary>
        /// Memoized search result and its key; see BuildFilteredRowsCacheKey.
        /// </summary>
        private IReadOnlyList<EntityRow> _filteredRowsCache = Array.Empty<EntityRow>();
        private string _filteredRowsCacheKey;

        /// <summary>
        /// Rows from the sidebar list.sql that populate the master picker; loaded when the schema
        /// changes.
        /// </summary>
        private readonly List<EntityRow> _masterRows = new();
        /// <summary>
        /// Picker entries built from _masterRows by RebuildMasterOptions.
        /// </summary>
        private readonly List<MasterOption> _masterOptions = new();
        /// <summary>
        /// Key of the chosen master row as produced by ResolveMasterRowPk; compared ordinally.
        /// </summary>
        private string _selectedMasterPk;
        /// <summary>
        /// One-based page number, page size and whether another page is assumed; the query returns
        /// no total, so _hasNextPage is inferred from a full page.
        /// </summary>
        private int _pageNumber = 1;
        private int _pageSize = 20;
        private bool _hasNextPage;
        /// <summary>
        /// Page sizes offered in the footer select; OnPageSizeAfterChangedAsync clamps any value to
        /// 1..200.
        /// </summary>
        private static readonly int[] _pageSizeOptions = new[] { 10, 25, 50, 100 };
        /// <summary>
        /// Schema parameter dictionary of the last started load, handed to SummaryFields so its
        /// metric queries use the same values; the search parameter is not in it.
        /// </summary>
        private IReadOnlyDictionary<string, object> _summaryMetricSqlParameters = new Dictionary<string, object>();

        /// <summary>
        /// Report mode depends only on detail.list being present; columns, parameters and SQL then
        /// come from the detail section while the main list feeds the master picker.
        /// </summary>
        private bool IsEntityReportMode => GridSchema?.Detail?.List is not null;

        /// <summary>
        /// Needs both a template (the parent's or the internal chart panel) and ShowRightPanel.
        /// </summary>
        private bool HasRightPanel => EffectiveRightPanelTemplate is not null && ShowRightPanel;

        private bool ShouldShowSchemaChartPanel => _activeCharts.Count > 0 || _showChartPanelForAddDialog;

        /// <summary>
        /// The built-in chart section is used when an entity key is set and the parent supplied no
        /// template.
        /// </summary>
        private bool UseInternalChartPanel =>
            !string.IsNullOrWhiteSpace(EntityKey) && RightPanelTemplate is null;

        private bool EffectiveShowAddChartButton =>
            ShowAddChartButton || UseInternalChartPanel;

        private string EffectiveTitle => Title ?? GridSchema?.Title ?? "";

        /// <summary>
        /// The internal panel appears only once charts exist or an add was requested, so a schema
        /// without charts starts with a full-width main panel.
        /// </summary>
        private RenderFragment<ReportListChartContext> EffectiveRightPanelTemplate
            => RightPanelTemplate ?? (UseInternalChartPanel && ShouldShowSchemaChartPanel ? ChartPanelTemplate : null);

        /// <summary>
        /// Example: MainPanelMd 10 gives 10 and a right panel of 2; MainPanelMd 12 with a right
        /// panel gives 11 and 1; with no right panel the main panel takes 12.
        /// </summary>
        private int EffectiveMainPanelMd
            => HasRightPanel ? Math.Clamp(MainPanelMd, 1, 11) : 12;

        private int EffectiveRightPanelMd
            => Math.Max(1, 12 - EffectiveMainPanelMd);

        /// <summary>
        /// List whose parameters, SQL and store drive the grid: detail.list in report mode, the
        /// main list otherwise; null before a schema resolves.
        /// </summary>
        private EntityListDefinition EffectiveListDef
            => IsEntityReportMode ? GridSchema.Detail.List : GridSchema?.List;

        /// <summary>Sidebar master when detail uses <c>byFieldSql</c>; otherwise main list (single-report mode).</summary>
        private EntityListDefinition EffectiveSidebarDef
            => GridSchema?.List;

        /// <summary>
        /// Schema supplying grid columns and the column visibility dialog: the detail schema in
        /// report mode.
        /// </summary>
        private EntitySchema EffectiveColumnSchema => IsEntityReportMode ? GridSchema.Detail : GridSchema;

        /// <summary>
        /// The picker needs report mode and a sidebar list.sql, and then shows when detail uses a
        /// primary byFieldSql map or when some detail parameter binds to a non-reserved name.
        /// </summary>
        private bool ShowMasterToolbarPicker
        {
            get
            {
                if (!IsEntityReportMode)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(EffectiveSidebarDef?.Sql))
                {
                    return false;
                }

                if (GridSchema?.Detail?.List?.GetPrimaryByFieldSql() != null)
                {
                    return true;
                }

                return HasMasterBoundParameters;
            }
        }

        /// <summary>
        /// True when any parameter has a non-blank bind other than DateFrom, DateTo, Lang,
        /// PageNumber, PageSize or SelectedGroup; such binds are resolved against the master row by
        /// TryResolveBoundValue, and 'Group' is not in this list so it counts.
        /// </summary>
        private bool HasMasterBoundParameters
        {
            get
            {
                var effectiveDef = EffectiveListDef;
                if (effectiveDef == null)
                {
                    return false;
                }

                return effectiveDef.Parameters?.Values.Any(spec =>
                {
                    var bind = spec.Bind?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(bind))
                    {
                        return false;
                    }

                    return !string.Equals(bind, "DateFrom", StringComparison.OrdinalIgnoreCase)
                           && !string.Equals(bind, "DateTo", StringComparison.OrdinalIgnoreCase)
                           && !string.Equals(bind, "Lang", StringComparison.OrdinalIgnoreCase)
                           && !string.Equals(bind, "PageNumber", StringComparison.OrdinalIgnoreCase)
                           && !string.Equals(bind, "PageSize", StringComparison.OrdinalIgnoreCase)
                           && !string.Equals(bind, "SelectedGroup", StringComparison.OrdinalIgnoreCase);
                }) ?? false;
            }
        }

        /// <summary>
        /// Linear search of _masterRows for the row whose resolved key equals _selectedMasterPk;
        /// null when nothing is selected or no row matches the key.
        /// </summary>
        private EntityRow SelectedMasterRow
            => _selectedMasterPk == null ? null : _masterRows.FirstOrDefault(r => string.Equals(ResolveMasterRowPk(r), _selectedMasterPk, StringComparison.Ordinal));

        /// <summary>
        /// A list with no parameters shows the picker because the legacy branch sends dates; a
        /// parameterized list shows it only if some parameter binds DateFrom or DateTo.
        /// </summary>
        private bool SchemaShowsDateRange
        {
            get
            {
                if (!ShowDateRangeFilter)
                {
                    return false;
                }

                var parameters = EffectiveListDef?.Parameters;
                if (parameters == null || parameters.Count == 0)
                {
                    return true;
                }

                foreach (var spec in parameters.Values)
                {
                    var bind = spec.Bind?.Trim() ?? "";
                    if (string.Equals(bind, "DateFrom", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(bind, "DateTo", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Report mode prefers detail.summary and falls back to the root summary.
        /// </summary>
        private EntitySchemaSummary EffectiveSummary
            => IsEntityReportMode
                ? GridSchema?.Detail?.Summary ?? GridSchema?.Summary
                : GridSchema?.Summary;

        /// <summary>
        /// A blank location or 'top' in any case puts metrics above the grid; any other value
        /// places them below the pagination footer.
        /// </summary>
        private bool SummaryPanelIsTop
            => string.IsNullOrWhiteSpace(EffectiveSummary?.Location)
               || string.Equals(EffectiveSummary?.Location, "top", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the first sidebar column name as the picker label, else 'Filter'.
        /// </summary>
        private string MasterPickerLabel
        {
            get
            {
                var first = EffectiveSidebarDef?.Columns?.FirstOrDefault();

                return !string.IsNullOrWhiteSpace(first) ? first : "Filter";
            }
        }

        /// <summary>
        /// True when the effective list declares at least one parameter; selects the schema branch
        /// of BuildStoreParameters.
        /// </summary>
        private bool IsSchemaParameterDriven => EffectiveListDef?.Parameters is { Count: > 0 };

        private IReadOnlyList<EntityToolbarMetricDefinition> SummaryMetricFields
            => EffectiveSummary?.Fields ?? new List<EntityToolbarMetricDefinition>();

        private bool IncludeSearchInStoreEffective => IncludeSearchInStoreParameters;

        /// <summary>
        /// Paging UI appears only when the list binds both PageNumber and PageSize, since those
        /// binds are how the page reaches the query.
        /// </summary>
        private bool ShowGridPagination
        {
            get
            {
                var parameters = EffectiveListDef?.Parameters;
                if (parameters is not { Count: > 0 })
                {
                    return false;
                }

                return parameters.Values.Any(p =>
                           string.Equals(p.Bind?.Trim(), "PageNumber", StringComparison.OrdinalIgnoreCase))
                       && parameters.Values.Any(p =>
                           string.Equals(p.Bind?.Trim(), "PageSize", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// With no total known, the pager reaches one page past the current while the last load
        /// filled a page: on page 3 with _hasNextPage it shows 4 pages, otherwise 3.
        /// </summary>
        private int PaginationCount => !ShowGridPagination
            ? 1
            : _hasNextPage
                ? _pageNumber + 1
                : _pageNumber;

        private string EffectiveGridHeight => !ShowGridPagination
            ? GridHeight
            : $"calc({GridHeight} - {PaginationHeightOffset})";

        [Inject]
        private IStringLocalizer<SharedResource> L { get; set; } = default!;

        [Inject]
        private AppDatabase AppDb { get; set; } = default!;

        /// <summary>
        /// Internal right-panel content: each render copies the rows into new case-insensitive
        /// dictionaries, passes the schema charts as the initial set plus the add token, and wires
        /// OnChartsChanged as the change callback.
        /// </summary>
        private RenderFragment<ReportListChartContext> ChartPanelTemplate
            => context => builder =>
            {
                builder.OpenComponent<Components.Shared.Charts.ReportChartSection>(0);
                builder.AddAttribute(1, nameof(Components.Shared.Charts.ReportChartSection.Rows),
                    context.Rows.Select(r => r.ToDictionary(k => k.Key, v => v.Value, StringComparer.OrdinalIgnoreCase)).ToList());
                builder.AddAttribute(2, nameof(Components.Shared.Charts.ReportChartSection.InitialCharts), _schemaCharts);
                builder.AddAttribute(3, nameof(Components.Shared.Charts.ReportChartSection.OpenAddRequestToken), _openAddChartToken);
                builder.AddAttribute(4, nameof(Components.Shared.Charts.ReportChartSection.ChartsChanged),
                    EventCallback.Factory.Create<List<ReportChartItem>>(this, OnChartsChanged));
                builder.CloseComponent();
            };

        /// <summary>
        /// Recomputes only when the cache key changes, since render reads this property every time.
        /// </summary>
        private IReadOnlyList<EntityColumn> GridColumns
        {
            get
            {
                var colSchema = EffectiveColumnSchema;
                var cacheKey = BuildGridColumnsCacheKey(colSchema);
                if (string.Equals(_gridColumnsCacheKey, cacheKey, StringComparison.Ordinal))
                {
                    return _gridColumnsCache;
                }

                var columns = ComputeGridColumns(colSchema);
                _gridColumnsCache = columns;
                _gridColumnsCacheKey = cacheKey;

                return columns;
            }
        }

        /// <summary>
        /// Client-side search over loaded rows: a row stays if any non-null value, converted with
        /// invariant culture, contains the trimmed keyword ignoring case; 'ab' keeps a row holding
        /// 'xABy', and '34.5' keeps one holding the number 1234.5. A blank search returns _rows
        /// itself.
        /// </summary>
        private IReadOnlyList<EntityRow> FilteredRows
        {
            get
            {
                var cacheKey = BuildFilteredRowsCacheKey();
                if (string.Equals(_filteredRowsCacheKey, cacheKey, StringComparison.Ordinal))
                {
                    return _filteredRowsCache;
                }

                if (string.IsNullOrWhiteSpace(_search))
                {
                    _filteredRowsCache = _rows;
                    _filteredRowsCacheKey = cacheKey;

                    return _filteredRowsCache;
                }

                var keyword = _search.Trim();
                _filteredRowsCache = _rows
                    .Where(r => r.Any(kv => kv.Value != null
                                            && (Convert.ToString(kv.Value, CultureInfo.InvariantCulture)?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false)))
                    .ToList();
                _filteredRowsCacheKey = cacheKey;

                return _filteredRowsCache;
            }
        }

        /// <summary>
        /// With a parent template or no entity key, the request goes to the parent without
        /// awaiting; otherwise the internal panel is forced visible and the token incremented so
        /// the chart section receives a changed value.
        /// </summary>
        private void OpenAddChartDialog()
        {
            if (!UseInternalChartPanel)
            {
                if (OnAddChartRequested.HasDelegate)
                {
                    _ = OnAddChartRequested.InvokeAsync();
                }
                return;
            }

            _showChartPanelForAddDialog = true;
            _openAddChartToken++;
        }

        /// <summary>
        /// Drops charts missing a title, label column or value column, then normalizes the rest: a
        /// blank Id becomes a new 32-character GUID, an unknown type becomes Pie, a negative Order
        /// becomes the index among kept charts, and ColSpan is clamped to 1..12. Kept charts with
        /// Orders 5, -1, 0 get 5, 1, 0 and sort as 0, 1, 5.
        /// </summary>
        private static IReadOnlyList<ReportChartItem> BuildSchemaCharts(EntitySchema schema)
        {
            var configured = schema.Charts;
            if (configured == null || configured.Count == 0)
            {
                return Array.Empty<ReportChartItem>();
            }

            return configured
                .Where(c => !string.IsNullOrWhiteSpace(c.Title)
                            && !string.IsNullOrWhiteSpace(c.LabelColumn)
                            && !string.IsNullOrWhiteSpace(c.ValueColumn))
                .Select((c, idx) => new ReportChartItem
                {
                    Id = string.IsNullOrWhiteSpace(c.Id) ? Guid.NewGuid().ToString("N") : c.Id,
                    Title = c.Title.Trim(),
                    ChartType = Enum.TryParse<ReportChartType>(c.ChartType, true, out var chartType) ? chartType : ReportChartType.Pie,
                    LabelColumn = c.LabelColumn.Trim(),
                    ValueColumn = c.ValueColumn.Trim(),
                    Visible = c.Visible,
                    Order = c.Order >= 0 ? c.Order : idx,
                    ColSpan = Math.Clamp(c.ColSpan, 1, 12)
                })
                .OrderBy(c => c.Order)
                .ToList();
        }

        /// <summary>
        /// Field-by-field copy so _activeCharts holds its own instances, separate from
        /// _schemaCharts and from the list the chart section passes back.
        /// </summary>
        private static ReportChartItem CloneChart(ReportChartItem source)
        {
            return new ReportChartItem
            {
                Id = source.Id,
                Title = source.Title,
                ChartType = source.ChartType,
                LabelColumn = source.LabelColumn,
                ValueColumn = source.ValueColumn,
                Visible = source.Visible,
                Order = source.Order,
                ColSpan = source.ColSpan
            };
        }

        /// <summary>
        /// Stores copies of the reported charts and drops the add-request flag; the internal panel
        /// then stays only while at least one chart remains.
        /// </summary>
        private void OnChartsChanged(List<ReportChartItem> charts)
        {
            _activeCharts = charts.Select(CloneChart).ToList();
            _showChartPanelForAddDialog = false;
        }

        /// <summary>
        /// Single-report mode applies when list.store is set or there is no detail.list, and needs
        /// list.store or list.sql. Otherwise detail.list needs a store or a primary byFieldSql map,
        /// and such a map also needs list.sql for the master rows. Each call sets at most one
        /// message.
        /// </summary>
        private void ValidateSchemaForReportMode(EntitySchema schema, string entityKey)
        {
            var detailList = schema.Detail?.List;
            var singleList = schema.List;
            var hasSingleStore = !string.IsNullOrWhiteSpace(singleList?.Store);

            if (hasSingleStore || detailList == null)
            {
                var hasList = singleList is not null
                              && (!string.IsNullOrWhiteSpace(singleList.Store) || !string.IsNullOrWhiteSpace(singleList.Sql));
                if (!hasList)
                {
                    _schemaError =
                        $"Entity '{entityKey}' must define list.store or list.sql for single-report mode.";
                }

                return;
            }

            if (string.IsNullOrWhiteSpace(detailList.Store) && detailList.GetPrimaryByFieldSql() == null)
            {
                _schemaError =
                    $"Entity '{entityKey}' must define detail.list.store or detail.list.fieldStores (or legacy byFieldSql) for report mode.";
                return;
            }

            if (detailList.GetPrimaryByFieldSql() != null && string.IsNullOrWhiteSpace(schema.List?.Sql))
            {
                _schemaError =
                    $"Entity '{entityKey}' must define list.sql when using detail.list.fieldStores (or legacy byFieldSql).";
            }
        }

        /// <summary>
        /// Runs on every parameter update: re-resolves the schema and rebuilds both chart lists, so
        /// charts changed in the panel are replaced by the schema's. Then it validates and, if no
        /// error is set, syncs the date range, resets state on a schema key change and auto-loads
        /// when no rows are held.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();

            if (!string.IsNullOrWhiteSpace(EntityKey))
            {
                _schemaError = null;
                try
                {
                    var normalizedEntityKey = EntityKey.Trim();
                    var loadedSchema = await SchemaMenuRepository.ResolveEntitySchemaAsync(normalizedEntityKey, CancellationToken.None);
                    GridSchema = loadedSchema;
                    _schemaCharts = BuildSchemaCharts(loadedSchema);
                    _activeCharts = _schemaCharts.Select(CloneChart).ToList();
                    _pageTitle = string.IsNullOrWhiteSpace(loadedSchema.Title)
                        ? normalizedEntityKey
                        : loadedSchema.Title;
                    _lastResolvedEntityKey = normalizedEntityKey;
                    ValidateSchemaForReportMode(loadedSchema, normalizedEntityKey);
                }
                catch (Exception ex)
                {
                    _schemaError = ex.Message;
                }
            }

            if (!string.IsNullOrWhiteSpace(_schemaError))
            {
                return;
            }

            // A null DateRange parameter keeps the current working range.
            _dateRange = DateRange ?? _dateRange;

            var schemaKey = GridSchema?.EntityKey;

            // Reset block: paging, language, sidebar values, master selection, rows and both
            // signatures start fresh, so the new schema's first load cannot match a stale
            // signature and be skipped.
            if (!string.Equals(_lastSchemaKey, schemaKey, StringComparison.Ordinal))
            {
                _lastSchemaKey = schemaKey;
                _pageNumber = 1;
                _pageSize = 20;
                _hasNextPage = false;
                // Runs after GridSchema is replaced, so EffectiveListDef reads the new schema.
                InitLangFromSchema();
                _customBindText.Clear();
                _masterRows.Clear();
                _masterOptions.Clear();
                _selectedMasterPk = null;
                _rows.Clear();
                _lastLoadSignature = null;
                _lastCompletedLoadSignature = null;
                _summaryMetricSqlParameters = new Dictionary<string, object>();

                // Master rows load before the first detail load, so a default selection (the first
                // row's key) exists for the byFieldSql store lookup and for master-bound
                // parameters.
                if (ShowMasterToolbarPicker)
                {
                    await LoadMasterListAsync();
                    if (_masterRows.Count > 0 && _selectedMasterPk == null)
                    {
                        _selectedMasterPk = ResolveMasterRowPk(_masterRows[0]);
                    }
                }
            }

            // Empty rows cover the first load, a schema switch and a previous empty result; the
            // signature check in LoadAsync stops an identical repeat query.
            if (AutoLoadOnInitialized && _rows.Count == 0)
            {
                await LoadAsync();
            }
        }

        /// <summary>Seeds Lang filter from first <c>lang</c>/<c>Lang</c> parameter <c>default</c> in schema (e.g. vi).</summary>
        private void InitLangFromSchema()
        {
            _filterLang = "";
            var parameters = EffectiveListDef?.Parameters;
            if (parameters == null || parameters.Count == 0)
            {
                return;
            }

            foreach (var kv in EffectiveListDef!.Parameters)
            {
                if (!string.Equals(kv.Value.Bind?.Trim(), "Lang", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the first Lang-bound parameter counts: a blank default there ends the
                // search with an empty language rather than checking later parameters.
                var def = kv.Value.Default;
                if (string.IsNullOrWhiteSpace(def))
                {
                    break;
                }

                _filterLang = def.Trim();
                return;
            }
        }

        /// <summary>
        /// Fills _masterRows from the sidebar list.sql and its OrderBy through ReportListRepository
        /// on an '&lt;entity&gt;:report:master' connection scope, then rebuilds picker options;
        /// outside report mode or without list.sql both lists stay empty, and a failure is reported
        /// through _schemaError.
        /// </summary>
        private async Task LoadMasterListAsync()
        {
            _masterRows.Clear();
            _masterOptions.Clear();

            if (!IsEntityReportMode || string.IsNullOrWhiteSpace(EffectiveSidebarDef?.Sql))
            {
                return;
            }

            try
            {
                var connScope = GridSchema?.EntityKey + ":report:master";
                var sidebarDef = EffectiveSidebarDef;
                var rows = await ReportListRepository.LoadMasterRowsAsync(
                    AppDb,
                    connScope,
                    sidebarDef.Sql,
                    sidebarDef.OrderBy);
                foreach (var r in rows)
                {
                    _masterRows.Add(r);
                }

                RebuildMasterOptions();

            }
            catch (Exception ex)
            {
                _schemaError = ex.Message;
            }
        }

        /// <summary>
        /// Ignores blank keys, picking the current key again and picks made during a load;
        /// otherwise it goes back to page 1 and reloads, which re-resolves the store and bound
        /// parameters from the new master row.
        /// </summary>
        private async Task OnMasterSelectionChangedAsync(string pk)
        {
            if (string.IsNullOrWhiteSpace(pk) || string.Equals(_selectedMasterPk, pk, StringComparison.Ordinal) || _gridLoading)
            {
                return;
            }

            _selectedMasterPk = pk;
            _pageNumber = 1;
            await LoadAsync();
        }

        /// <summary>
        /// Key order: the schema primary key value, then the trimmed value of the first main-list
        /// column, then the name of the row's first key. Picker options and SelectedMasterRow both
        /// use this, so keys are computed the same way on both sides.
        /// </summary>
        private string ResolveMasterRowPk(EntityRow row)
        {
            var schemaPk = row.GetPrimaryKeyValue(GridSchema);
            if (!string.IsNullOrWhiteSpace(schemaPk))
            {
                return schemaPk;
            }

            var firstCol = GridSchema?.List?.Columns?.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstCol) && row.TryGetValue(firstCol, out var v))
            {
                return Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim();
            }

            return row.Keys.FirstOrDefault();
        }

        /// <summary>
        /// With two or more list columns the label is 'first — second' trimmed, so a missing second
        /// value gives e.g. 'A01 —'; with one column just its value; with none the row's first
        /// value; null values become empty text.
        /// </summary>
        private string FormatMasterOptionLabel(EntityRow row)
        {
            var listCols = GridSchema?.List?.Columns;
            if (listCols is { Count: >= 2 })
            {
                var first = row.TryGetValue(listCols[0], out var firstValue) ? Convert.ToString(firstValue, CultureInfo.InvariantCulture) : "";
                var second = row.TryGetValue(listCols[1], out var secondValue) ? Convert.ToString(secondValue, CultureInfo.InvariantCulture) : "";

                return (first + " — " + second).Trim();
            }

            if (listCols is { Count: 1 })
            {
                return row.TryGetValue(listCols[0], out var only) ? Convert.ToString(only, CultureInfo.InvariantCulture) ?? "" : "";
            }

            var any = row.Values.FirstOrDefault();
            return any == null ? "" : Convert.ToString(any, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Value used to pick a store from the byFieldSql map: the row's own field value when
        /// present and non-null, else the schema key, else the first main-list column; null when
        /// none of these yields a value.
        /// </summary>
        private string ResolveByFieldSqlValue(string fieldName, EntityRow row)
        {
            if (row.TryGetValue(fieldName, out var raw) && raw != null)
            {
                return Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim();
            }

            var schemaPk = row.GetPrimaryKeyValue(GridSchema);
            if (!string.IsNullOrWhiteSpace(schemaPk))
            {
                return schemaPk;
            }

            var firstListCol = GridSchema?.List?.Columns?.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstListCol) && row.TryGetValue(firstListCol, out var v) && v != null)
            {
                return Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim();
            }

            return null;
        }

        /// <summary>
        /// Single mode uses list.store, else the Store parameter. Report mode uses
        /// detail.list.store, else looks up the selected master's field value in the primary
        /// byFieldSql map, so a map {'X': 'StoreX'} with value 'X' yields 'StoreX'. Null means no
        /// store could be chosen.
        /// </summary>
        private string ResolveDetailStoreName()
        {
            if (!IsEntityReportMode)
            {
                var single = GridSchema?.List?.Store;
                if (!string.IsNullOrWhiteSpace(single))
                {
                    return single.Trim();
                }

                return string.IsNullOrWhiteSpace(Store) ? null : Store.Trim();
            }

            // IsEntityReportMode has already established that Detail.List is non-null.
            var detailList = GridSchema.Detail.List;
            if (!string.IsNullOrWhiteSpace(detailList.Store))
            {
                return detailList.Store.Trim();
            }

            var bf = detailList.GetPrimaryByFieldSql();
            if (bf == null || SelectedMasterRow is null)
            {
                return null;
            }

            var (fieldName, map) = bf.Value;
            var keyVal = ResolveByFieldSqlValue(fieldName, SelectedMasterRow);

            return !string.IsNullOrWhiteSpace(keyVal) && map.TryGetValue(keyVal, out var store) && !string.IsNullOrWhiteSpace(store)
                ? store.Trim()
                : null;
        }

        private async Task OnCustomValuesChangedAsync(IReadOnlyDictionary<string, string> values)
        {
            _customBindText.Clear();
            foreach (var kv in values)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
                {
                    continue;
                }

                _customBindText[kv.Key.Trim().TrimStart('@')] = kv.Value.Trim();
            }

            _pageNumber = 1;
            await LoadAsync();
        }

        /// <summary>
        /// Stores the language and reloads without resetting the page number.
        /// </summary>
        private async Task OnFilterLangChanged(string value)
        {
            _filterLang = value ?? "";
            await LoadAsync();
        }

        /// <summary>
        /// A null range becomes an open one; the parent is notified before the reload, and paging
        /// restarts at page 1.
        /// </summary>
        private async Task OnDateRangeChangedAsync(DateRange range)
        {
            _dateRange = range ?? new DateRange(null, null);
            _pageNumber = 1;
            await DateRangeChanged.InvokeAsync(_dateRange);
            await LoadAsync();
        }

        private async Task OnSearchChanged(string value)
        {
            _search = value;
            // Search is always applied client-side on loaded data only.
            // Keep proc params unchanged (date range only), so backend is not re-queried on each keystroke.
            if (!IncludeSearchInStoreEffective)
            {
                return;
            }

            // With store inclusion on, each keystroke (the field is Immediate) resets to page 1
            // and queries again; the client filter in FilteredRows still applies to the returned
            // rows.
            _pageNumber = 1;
            await LoadAsync();
        }

        /// <summary>
        /// Clamped to 1..PaginationCount, so a request for page 9 while the pager shows 4 lands on
        /// 4; clearing the signature makes even the current page query again.
        /// </summary>
        private async Task OnPageChangedAsync(int page)
        {
            _pageNumber = Math.Clamp(page, 1, Math.Max(1, PaginationCount));
            _lastLoadSignature = null;
            await LoadAsync();
        }

        /// <summary>
        /// The footer select writes _pageSize before calling this; the value is clamped to 1..200
        /// and paging restarts at page 1.
        /// </summary>
        private async Task OnPageSizeAfterChangedAsync()
        {
            _pageSize = Math.Clamp(_pageSize, 1, 200);
            _pageNumber = 1;
            _lastLoadSignature = null;
            await LoadAsync();
        }

        private async Task OnQuickFilterTextChanged(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            // A blank value removes the key, so it is not sent as a parameter at all.
            if (string.IsNullOrWhiteSpace(value))
            {
                _quickFilterValues.Remove(key);
            }
            else
            {
                _quickFilterValues[key] = value;
            }

            await LoadAsync();
        }

        /// <summary>
        /// Returns the stored value as invariant text, or null when the key has no value.
        /// </summary>
        private string GetQuickFilterTextValue(string key)
        {
            if (!_quickFilterValues.TryGetValue(key, out var raw))
            {
                return null;
            }

            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Public shape for the QuickFilters parameter: a key, a label and selectable options.
        /// </summary>
        public sealed class QuickFilterDefinition
        {
            public string Key { get; set; } = "";
            public string Label { get; set; } = "";
            public List<QuickFilterOption> Options { get; set; } = new();
        }

        /// <summary>
        /// One selectable value with its display label.
        /// </summary>
        public sealed class QuickFilterOption
        {
            public string Value { get; set; } = "";
            public string Label { get; set; } = "";
        }

        /// <summary>
        /// Resolves the source (SQL text wins over a store), builds parameters and skips the query
        /// when source and parameters match the last started load. Otherwise it runs the command
        /// through Dapper with buffering, copies each row into an EntityRow, and in finally clears
        /// the loading flag, records the completed signature, infers _hasNextPage and raises
        /// OnDataLoaded.
        /// </summary>
        public async Task LoadAsync()
        {
            var rawSql = ResolveDetailSqlText();
            var effectiveStore = ResolveDetailStoreName();
            var schemaParameters = BuildSchemaParameterDictionary();
            var useSqlText = !string.IsNullOrWhiteSpace(rawSql);

            // No source: in report mode with a byFieldSql map but no master row yet, the grid is
            // just emptied; any other case sets an error. Both paths return before the try block,
            // so OnDataLoaded is not raised.
            if (!useSqlText && string.IsNullOrWhiteSpace(effectiveStore))
            {
                if (IsEntityReportMode)
                {
                    var bf = GridSchema?.Detail?.List?.GetPrimaryByFieldSql();
                    if (bf != null && SelectedMasterRow is null)
                    {
                        _error = null;
                        _rows.Clear();
                        StateHasChanged();

                        return;
                    }
                }

                _error = IsEntityReportMode
                    ? "Detail list could not be resolved (configure detail.list.sql or detail.list.store/fieldStores/byFieldSql, or select a master row)."
                    : "Store is required.";

                return;
            }

            var parameters = BuildStoreParameters(schemaParameters);
            // Logging happens before the signature check, so skipped duplicate loads are logged
            // too.
            PrintLoadDebug(useSqlText, rawSql, effectiveStore, parameters);

            // Example: store 'S' with parameters B=2 and a=1 gives 'sp:S|a=1&B=2'; sorting makes
            // the result independent of the order parameters were added.
            var loadSig = (useSqlText ? "sql:" + rawSql : "sp:" + effectiveStore) + "|" + BuildLoadSignature(parameters);
            // Only an idle identical load is skipped; a call with the same signature while a query
            // is running proceeds.
            if (string.Equals(_lastLoadSignature, loadSig, StringComparison.Ordinal) && !_gridLoading)
            {
                return;
            }

            _lastLoadSignature = loadSig;
            // Nulling the completed signature during the query changes the filtered-rows cache key
            // and the SummaryFields token; finally sets it to the new value.
            _lastCompletedLoadSignature = null;
            _summaryMetricSqlParameters = schemaParameters;
            _gridLoading = true;
            _error = null;

            try
            {
                // Connection scope is the entity key (or 'report') plus ':sql' or ':' and the
                // store name.
                var connScope = useSqlText
                    ? (GridSchema?.EntityKey ?? "report") + ":sql"
                    : (GridSchema?.EntityKey ?? "report") + ":" + effectiveStore;
                var sqlOrStore = useSqlText ? rawSql : effectiveStore;
                using var conn = AppDb.CreateConnection(connScope);

                var rows = await conn.QueryAsync(
                    new CommandDefinition(
                        sqlOrStore,
                        parameters,
                        commandType: useSqlText ? CommandType.Text : CommandType.StoredProcedure,
                        flags: CommandFlags.Buffered));

                var list = new List<EntityRow>();

                foreach (var row in rows)
                {
                    // Dapper's untyped QueryAsync returns rows implementing IDictionary<string,
                    // object>; other shapes are skipped. Copying with OrdinalIgnoreCase makes
                    // later lookups ignore case, and two columns whose names differ only in case
                    // make ToDictionary throw into the catch.
                    if (row is IDictionary<string, object> d)
                    {
                        list.Add(new EntityRow(d.ToDictionary(k => k.Key, v => v.Value, StringComparer.OrdinalIgnoreCase)));
                    }
                }

                // Rows are replaced only after the whole result is read, so a failed query leaves
                // the previous rows on screen next to the error.
                _rows.Clear();
                _rows.AddRange(list);
            }
            catch (Exception ex)
            {
                _error = ex.Message;
            }
            finally
            {
                _gridLoading = false;
                _lastCompletedLoadSignature = _lastLoadSignature;
                // A full page (20 rows at size 20) is taken to mean more may exist; fewer rows
                // mark the last page.
                _hasNextPage = ShowGridPagination && _rows.Count >= _pageSize;
                await OnDataLoaded.InvokeAsync(_rows);
            }
        }

        /// <summary>
        /// Trimmed SQL text from detail.list in report mode or from list otherwise, null when
        /// blank; a non-null result makes LoadAsync run CommandType.Text instead of a stored
        /// procedure.
        /// </summary>
        private string ResolveDetailSqlText()
        {
            if (IsEntityReportMode)
            {
                var detailSql = GridSchema?.Detail?.List?.Sql;
                return string.IsNullOrWhiteSpace(detailSql) ? null : detailSql.Trim();
            }

            var singleSql = GridSchema?.List?.Sql;
            return string.IsNullOrWhiteSpace(singleSql) ? null : singleSql.Trim();
        }

        /// <summary>
        /// Parameterized lists and report mode take the schema dictionary as is; only a list
        /// without parameters outside report mode uses the legacy set of FixedParameters, quick
        /// filter values and the two date parameters. The search parameter is appended in every
        /// branch when enabled.
        /// </summary>
        private DynamicParameters BuildStoreParameters(IReadOnlyDictionary<string, object> schemaParameters)
        {
            var p = new DynamicParameters();

            // Schema-driven parameter mode.
            if (IsSchemaParameterDriven && EffectiveListDef != null)
            {
                foreach (var kv in schemaParameters)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key))
                    {
                        continue;
                    }

                    p.Add(kv.Key, kv.Value);
                }
            }
            else if (IsEntityReportMode)
            {
                foreach (var kv in schemaParameters)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key))
                    {
                        continue;
                    }

                    p.Add(kv.Key, kv.Value);
                }
            }
            else
            {
                if (FixedParameters is not null)
                {
                    foreach (var kv in FixedParameters)
                    {
                        if (string.IsNullOrWhiteSpace(kv.Key))
                        {
                            continue;
                        }

                        p.Add(kv.Key, kv.Value);
                    }
                }

                foreach (var kv in _quickFilterValues)
                {
                    p.Add(kv.Key, kv.Value);
                }

                if (ShowDateRangeFilter)
                {
                    // Dates are sent without time of day, and an open end is sent as null.
                    p.Add(DateFromParamName, _dateRange?.Start?.Date);
                    p.Add(DateToParamName, _dateRange?.End?.Date);
                }
            }

            if (IncludeSearchInStoreEffective && !string.IsNullOrWhiteSpace(SearchParamName))
            {
                p.Add(SearchParamName, _search?.Trim());
            }

            return p;
        }

        /// <summary>
        /// Builds the dictionary in layers: defaults from BuildParametersFromBindings (dates
        /// defaulting to today, blank language to null), then per parameter a master binding,
        /// sidebar text or empty placeholder, then the byFieldSql key, then FixedParameters. Each
        /// later layer overrides by name without '@', ignoring case.
        /// </summary>
        private Dictionary<string, object> BuildSchemaParameterDictionary()
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var def = EffectiveListDef;
            if (def?.Parameters is not { Count: > 0 })
            {
                // Without declared parameters only the byFieldSql key is produced, and only in
                // report mode with a selected master row.
                AppendByFieldSqlParameters(result);

                return result;
            }

            var start = _dateRange?.Start?.Date ?? DateTime.Today;
            var end = _dateRange?.End?.Date ?? DateTime.Today;
            var lang = string.IsNullOrWhiteSpace(_filterLang) ? null : _filterLang.Trim();
            var baseParams = def.BuildParametersFromBindings(
                start,
                end,
                lang,
                _pageNumber,
                _pageSize);
            foreach (var kv in baseParams)
            {
                var name = kv.Key.Trim().TrimStart('@');
                result[name] = kv.Value;
            }

            foreach (var kv in def.Parameters)
            {
                var name = kv.Key.Trim().TrimStart('@');
                var bind = kv.Value.Bind?.Trim();
                // Date and language binds keep the values from BuildParametersFromBindings and are
                // never taken from the master row or the sidebar.
                if (string.Equals(bind, "DateFrom", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bind, "DateTo", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bind, "Lang", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A master-bound value wins and null becomes an empty string; bind 'CustomerId'
                // with the master row holding CustomerId 7 sends 7 under this parameter's name.
                if (TryResolveBoundValue(bind, out var resolved))
                {
                    result[name] = resolved ?? "";
                    continue;
                }

                // Sidebar text keyed by the parameter name without '@' fills unbound parameters,
                // so '@Code' with sidebar value 'K1' sends 'K1'.
                if (_customBindText.TryGetValue(name, out var customValue) && !string.IsNullOrWhiteSpace(customValue))
                {
                    result[name] = customValue.Trim();
                    continue;
                }

                // Parameters with nothing to fill get an empty string, so the command still
                // receives every declared name.
                if (!result.ContainsKey(name))
                {
                    result[name] = "";
                }
            }

            AppendByFieldSqlParameters(result);
            if (FixedParameters is not null)
            {
                foreach (var kv in FixedParameters)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key))
                    {
                        continue;
                    }

                    result[kv.Key.Trim().TrimStart('@')] = kv.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// SelectedGroup and Group map to the selected key, or empty text without one. Any other
        /// bind is a column looked up in the selected master row, first as written, then trimmed
        /// with '@' removed. With no matching row but a selected key, the key itself is returned.
        /// False makes the caller fall back to sidebar text or defaults.
        /// </summary>
        private bool TryResolveBoundValue(string bindName, out object value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(bindName))
            {
                return false;
            }

            if (string.Equals(bindName, "SelectedGroup", StringComparison.OrdinalIgnoreCase))
            {
                value = _selectedMasterPk ?? "";
                return true;
            }

            if (string.Equals(bindName, "Group", StringComparison.OrdinalIgnoreCase))
            {
                value = _selectedMasterPk ?? "";
                return true;
            }

            var row = SelectedMasterRow;
            if (row is null)
            {
                if (!string.IsNullOrWhiteSpace(_selectedMasterPk))
                {
                    value = _selectedMasterPk;
                    return true;
                }

                return false;
            }

            if (row.TryGetValue(bindName, out var direct))
            {
                value = direct;
                return true;
            }

            var normalized = bindName.Trim().TrimStart('@');
            if (row.TryGetValue(normalized, out var normalizedValue))
            {
                value = normalizedValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// In report mode with a primary byFieldSql map and a selected master row, adds the
        /// resolved value under the field name without '@', so field 'Type' with value 'X' adds
        /// Type='X'; a blank value adds nothing.
        /// </summary>
        private void AppendByFieldSqlParameters(Dictionary<string, object> result)
        {
            if (!IsEntityReportMode)
            {
                return;
            }

            var byField = GridSchema?.Detail?.List?.GetPrimaryByFieldSql();
            if (byField == null || SelectedMasterRow is null)
            {
                return;
            }

            var (fieldName, _) = byField.Value;
            var keyVal = ResolveByFieldSqlValue(fieldName, SelectedMasterRow);
            if (!string.IsNullOrWhiteSpace(keyVal))
            {
                result[fieldName.Trim().TrimStart('@')] = keyVal;
            }
        }

        /// <summary>
        /// Joins name=value pairs sorted by name ignoring case, with values as invariant text, so
        /// null and an empty string produce the same segment.
        /// </summary>
        private static string BuildLoadSignature(DynamicParameters parameters)
        {
            var orderedNames = parameters.ParameterNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            var segments = orderedNames.Select(n => n + "=" + Convert.ToString(parameters.Get<object>(n), CultureInfo.InvariantCulture));

            return string.Join("&", segments);
        }

        /// <summary>
        /// Writes the mode, the SQL or store name and all parameters to standard output.
        /// </summary>
        private static void PrintLoadDebug(bool useSqlText, string effectiveSql, string effectiveStore, DynamicParameters parameters)
        {
            var sqlOrStore = useSqlText ? effectiveSql : effectiveStore;
            var mode = useSqlText ? "SQL" : "STORE";
            var paramsText = string.Join(", ",
                parameters.ParameterNames
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .Select(n => $"{n}={FormatParameterValue(parameters.Get<object>(n))}"));

            Console.WriteLine($"[ReportList] {mode}: {sqlOrStore}");
            Console.WriteLine($"[ReportList] Params: {(string.IsNullOrWhiteSpace(paramsText) ? "(none)" : paramsText)}");
        }

        /// <summary>
        /// DateTime uses the round-trip 'O' format and DateOnly 'yyyy-MM-dd', giving one
        /// culture-independent form in the log.
        /// </summary>
        private static string FormatParameterValue(object value)
        {
            return value switch
            {
                null => "null",
                DateTime dt => dt.ToString("O", CultureInfo.InvariantCulture),
                DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "null"
            };
        }

        /// <summary>
        /// Cell text uses the column's schema format and the current UI culture.
        /// </summary>
        private string FormatGridValue(EntityRow row, EntityColumn column)
            => row.FormatDisplay(column, column.Format, CultureInfo.CurrentCulture);

        /// <summary>
        /// Runs from day 1 of the current month to the day before the next month's first, i.e. the
        /// month's last day whether it has 28, 29, 30 or 31 days.
        /// </summary>
        private static DateRange BuildDefaultMonthRange()
        {
            var today = DateTime.Today;
            var first = new DateTime(today.Year, today.Month, 1);
            var lastDay = first.AddMonths(1).AddDays(-1);
            return new DateRange(first, lastDay);
        }

        /// <summary>
        /// NUL separators keep the parts from running together; a reload that changes the row count
        /// or the first row's column set rebuilds columns, while same-shaped results reuse them.
        /// </summary>
        private string BuildGridColumnsCacheKey(EntitySchema colSchema)
        {
            var schemaKey = colSchema?.EntityKey ?? "";
            var rowCount = _rows.Count;
            var firstRowKeys = rowCount == 0
                ? ""
                : string.Join("|", _rows[0].Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));

            return $"{schemaKey}\0{rowCount}\0{firstRowKeys}";
        }

        /// <summary>
        /// Without explicit list.columns, columns are the union of keys over all rows in first-seen
        /// order, each matched case-insensitively to a schema column or else shown as a read-only
        /// string column, with hidden schema columns removed; no rows give an empty list.
        /// </summary>
        private IReadOnlyList<EntityColumn> ComputeGridColumns(EntitySchema colSchema)
        {
            if (colSchema == null)
            {
                return Array.Empty<EntityColumn>();
            }

            // Explicit `list.columns` → chỉ vẽ đúng thứ tự schema; bỏ qua columns[] (hidden + key thêm cho master)
            // để tránh rác dưới khi proc/detail vẫn đủ key.
            var schemaListColumns = colSchema.List?.Columns;
            if (schemaListColumns is { Count: > 0 })
            {
                return colSchema.GetListColumns().Where(c => !c.Hidden).ToList();
            }

            if (_rows.Count == 0)
            {
                return Array.Empty<EntityColumn>();
            }

            var schemaColsByName = colSchema.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

            return _rows.SelectMany(r => r.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(c => schemaColsByName.TryGetValue(c, out var sc)
                    ? sc
                    : new EntityColumn { Name = c, DataType = "string", Editable = false })
                .Where(c => !c.Hidden)
                .ToList();
        }

        /// <summary>
        /// Includes the completed signature so a reload with the same keyword, count and columns
        /// but new values still refreshes the filter; the signature is null during a load, forcing
        /// a recompute once it finishes.
        /// </summary>
        private string BuildFilteredRowsCacheKey()
        {
            var keyword = _search?.Trim() ?? "";
            var rowCount = _rows.Count;
            var firstRowKeys = rowCount == 0
                ? ""
                : string.Join("|", _rows[0].Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase));

            return $"{keyword}\0{rowCount}\0{firstRowKeys}\0{_lastCompletedLoadSignature}";
        }

        /// <summary>
        /// Picker entry holding the master key and its display label.
        /// </summary>
        private readonly record struct MasterOption(string Key, string Label);

        /// <summary>
        /// Rows without a resolvable key are left out of the picker; rows sharing a key each
        /// produce an entry.
        /// </summary>
        private void RebuildMasterOptions()
        {
            _masterOptions.Clear();

            foreach (var row in _masterRows)
            {
                var key = ResolveMasterRowPk(row);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                _masterOptions.Add(new MasterOption(key, FormatMasterOptionLabel(row)));
            }
        }

        /// <summary>
        /// Link order: the parent's ResolveCellHref, then for a SoCT column with non-blank ID1 and
        /// LoaiCT the path from Drilldown.LoaiCtEntityResolver, then the column's Link template.
        /// Built-in links get the date query appended; a link from the parent is returned as given.
        /// </summary>
        private string ResolveGridCellHref(EntityRow row, EntityColumn column)
        {
            if (ResolveCellHref != null)
            {
                var custom = ResolveCellHref(row, column);
                if (!string.IsNullOrWhiteSpace(custom))
                {
                    return custom;
                }
            }

            if (string.Equals(column.Name, "SoCT", StringComparison.OrdinalIgnoreCase))
            {
                var id1 = row.GetValue("ID1", "")?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(id1))
                {
                    var loai = row.GetValue("LoaiCT", "")?.Trim();
                    if (!string.IsNullOrWhiteSpace(loai))
                    {
                        var detailPath = Drilldown.LoaiCtEntityResolver.TryBuildEditPath(loai, id1);
                        if (!string.IsNullOrWhiteSpace(detailPath))
                        {
                            return AppendDateRangeQuery(detailPath);
                        }
                    }
                }
            }

            var href = TryResolveLinkFromTemplate(row, column.Link);
            if (string.IsNullOrWhiteSpace(href))
            {
                return null;
            }

            return AppendDateRangeQuery(href);
        }

        /// <summary>
        /// Row links use the main list's RowLink template, also in report mode.
        /// </summary>
        private string ResolveGridRowHref(EntityRow row)
        {
            var template = GridSchema?.List?.RowLink;
            if (string.IsNullOrWhiteSpace(template))
            {
                return null;
            }

            var href = TryResolveLinkFromTemplate(row, template);
            if (!string.IsNullOrWhiteSpace(href))
            {
                return AppendDateRangeQuery(href);
            }

            return null;
        }

        /// <summary>
        /// Adds tuNgay and denNgay as MM/dd/yyyy, URL-escaped so the slashes become %2F, joined
        /// with '&amp;' when the href already has a query and '?' otherwise; skipped when the date
        /// picker is hidden or either end is open.
        /// </summary>
        private string AppendDateRangeQuery(string href)
        {
            if (!SchemaShowsDateRange)
            {
                return href;
            }

            var start = _dateRange?.Start?.Date;
            var end = _dateRange?.End?.Date;
            if (!start.HasValue || !end.HasValue)
            {
                return href;
            }

            var from = start.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            var to = end.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            var sep = href.Contains('?', StringComparison.Ordinal) ? '&' : '?';

            return $"{href}{sep}tuNgay={Uri.EscapeDataString(from)}&denNgay={Uri.EscapeDataString(to)}";
        }

        /// <summary>
        /// Replaces each {Name} token made of letters, digits or underscores with the row value
        /// from GetValue, which is given "" as its default, URL-escaped; '/orders/{Id}' with Id 'A
        /// 1' gives '/orders/A%201'. Braces around other characters are left as written.
        /// </summary>
        private static string TryResolveLinkFromTemplate(EntityRow row, string template)
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                return null;
            }

            var t = template.Trim();
            if (t.Length == 0)
            {
                return null;
            }

            var resolved = System.Text.RegularExpressions.Regex.Replace(
                t,
                @"\{([A-Za-z0-9_]+)\}",
                match =>
                {
                    var tokenName = match.Groups[1].Value;
                    var value = row.GetValue(tokenName, "");

                    return Uri.EscapeDataString(value);
                });

            return string.IsNullOrWhiteSpace(resolved) ? null : resolved;
        }

        /// <summary>
        /// Does nothing until the dialog has rendered and been captured.
        /// </summary>
        private Task OpenColumnVisibilityMenuAsync()
            => _columnVisibilityDialog?.OpenDialogAsync() ?? Task.CompletedTask;

        /// <summary>
        /// After the visibility dialog changes columns, the grid reloads its column set when it
        /// exists, and this component re-renders.
        /// </summary>
        private async Task HandleColumnsChangedAsync()
        {
            if (_reportGrid != null)
            {
                await _reportGrid.ReloadColumnsAsync();
            }

            StateHasChanged();
        }

        /// <summary>
        /// Sequence numbers are fixed literals per call site, as Blazor's render diffing expects.
        /// The tree holds the tab title, an optional schema error alert, a MudGrid with the main
        /// panel and optional right panel, and the column visibility dialog, which is rendered even
        /// without a schema.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, _pageTitle);
                title.AddContent(3, " - ");
                title.AddContent(4, L["AppTitle"].Value);
            }));
            builder.CloseComponent();

            if (!string.IsNullOrWhiteSpace(_schemaError))
            {
                builder.OpenComponent<MudAlert>(5);
                builder.AddComponentParameter(6, "Severity", Severity.Error);
                builder.AddComponentParameter(7, "Dense", true);
                builder.AddComponentParameter(8, "Class", "mb-4");
                builder.AddAttribute(9, "ChildContent", (RenderFragment)(alert => alert.AddContent(10, _schemaError)));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudGrid>(11);
            builder.AddComponentParameter(12, "Class", RootClass);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(14);
                grid.AddComponentParameter(15, "xs", 12);
                grid.AddComponentParameter(16, "sm", EffectiveMainPanelMd);
                grid.AddComponentParameter(17, "md", EffectiveMainPanelMd);
                grid.AddAttribute(18, "ChildContent", (RenderFragment)RenderMainPanel);
                grid.CloseComponent();

                if (HasRightPanel)
                {
                    grid.OpenComponent<MudItem>(19);
                    grid.AddComponentParameter(20, "xs", 12);
                    grid.AddComponentParameter(21, "sm", EffectiveRightPanelMd);
                    grid.AddComponentParameter(22, "md", EffectiveRightPanelMd);
                    grid.AddAttribute(23, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudPaper>(24);
                        item.AddComponentParameter(25, "Class", "pa-4");
                        item.AddComponentParameter(26, "Elevation", 1);
                        // The right panel gets a fresh context each render with the live rows,
                        // loading flag, error and a Refresh callback bound to LoadAsync.
                        item.AddAttribute(27, "ChildContent", (RenderFragment)(paper =>
                            paper.AddContent(28, EffectiveRightPanelTemplate(new ReportListChartContext
                            {
                                Rows = _rows,
                                Loading = _gridLoading,
                                Error = _error,
                                Refresh = EventCallback.Factory.Create(this, LoadAsync)
                            }))));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // GridKey falls back from the root schema's LangKey and EntityKey to the column
            // schema's, and Rows receives the search-filtered rows.
            builder.OpenComponent<ColumnVisibilityMenuDialog>(29);
            builder.AddComponentParameter(30, "Schema", EffectiveColumnSchema);
            builder.AddComponentParameter(31, "GridKey",
                GridSchema?.LangKey ?? GridSchema?.EntityKey ?? EffectiveColumnSchema?.LangKey ?? EffectiveColumnSchema?.EntityKey);
            builder.AddComponentParameter(32, "Rows", FilteredRows);
            builder.AddComponentParameter(33, "OnColumnsChanged", EventCallback.Factory.Create(this, HandleColumnsChangedAsync));
            builder.AddComponentReferenceCapture(34, component => _columnVisibilityDialog = (ColumnVisibilityMenuDialog)component);
            builder.CloseComponent();
        }

        /// <summary>
        /// The report body (sidebar, picker, summary, grid, footer) renders only once a list
        /// definition exists; before the schema resolves only the header shows.
        /// </summary>
        private void RenderMainPanel(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Class", "pa-4");
            builder.AddComponentParameter(2, "Elevation", 1);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(4);
                paper.AddComponentParameter(5, "Spacing", 2);
                paper.AddAttribute(6, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudStack>(7);
                    stack.AddComponentParameter(8, "Row", true);
                    stack.AddComponentParameter(9, "AlignItems", AlignItems.Center);
                    stack.AddComponentParameter(10, "Justify", Justify.SpaceBetween);
                    stack.AddComponentParameter(11, "Class", "flex-wrap gap-2");
                    stack.AddAttribute(12, "ChildContent", (RenderFragment)RenderHeader);
                    stack.CloseComponent();

                    if (EffectiveListDef != null)
                    {
                        stack.OpenComponent<MudGrid>(13);
                        stack.AddComponentParameter(14, "Spacing", 2);
                        stack.AddAttribute(15, "ChildContent", (RenderFragment)RenderReportBody);
                        stack.CloseComponent();
                    }
                }));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Title on the left; the action stack is pushed to the right by margin-left:auto.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.h6);
            builder.AddComponentParameter(2, "Class", "mb-0");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, EffectiveTitle)));
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(5);
            builder.AddComponentParameter(6, "Row", true);
            builder.AddComponentParameter(7, "Spacing", 2);
            builder.AddComponentParameter(8, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(9, "Class", "flex-wrap");
            builder.AddComponentParameter(10, "Style", "margin-left:auto;");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderToolbarActions);
            builder.CloseComponent();
        }

        /// <summary>
        /// The search field is Immediate, so OnSearchChanged runs on each keystroke; the Refresh
        /// button goes through LoadAsync and so is subject to the duplicate-signature check.
        /// </summary>
        private void RenderToolbarActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTextField<string>>(0);
            builder.AddComponentParameter(1, "Value", _search);
            builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
            builder.AddComponentParameter(3, "Placeholder", L["Shared_Placeholder_Search"].Value);
            builder.AddComponentParameter(4, "Margin", Margin.Dense);
            builder.AddComponentParameter(5, "Variant", Variant.Outlined);
            builder.AddComponentParameter(6, "Adornment", Adornment.End);
            builder.AddComponentParameter(7, "AdornmentIcon", Icons.Material.Filled.Search);
            builder.AddComponentParameter(8, "Immediate", true);
            builder.AddComponentParameter(9, "Style", "width:min(320px, 50vw); min-width:180px;");
            builder.CloseComponent();

            // The date picker shows only under SchemaShowsDateRange.
            if (SchemaShowsDateRange)
            {
                builder.OpenComponent<DateRangeFilter>(10);
                builder.AddComponentParameter(11, "Label", "Ngày");
                builder.AddComponentParameter(12, "Value", _dateRange);
                builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<DateRange>(this, OnDateRangeChangedAsync));
                builder.AddComponentParameter(14, "Disabled", false);
                builder.CloseComponent();
            }

            builder.OpenComponent<MudButton>(15);
            builder.AddComponentParameter(16, "Variant", Variant.Outlined);
            builder.AddComponentParameter(17, "StartIcon", Icons.Material.Filled.Refresh);
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(button => button.AddContent(20, "Refresh")));
            builder.CloseComponent();

            builder.OpenComponent<ColumnVisibilityMenuButton>(21);
            builder.AddComponentParameter(22, "OnOpen", EventCallback.Factory.Create(this, OpenColumnVisibilityMenuAsync));
            builder.CloseComponent();

            if (EffectiveShowAddChartButton)
            {
                builder.OpenComponent<MudButton>(23);
                builder.AddComponentParameter(24, "Variant", Variant.Outlined);
                builder.AddComponentParameter(25, "StartIcon", Icons.Material.Filled.Add);
                builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddChartDialog));
                builder.AddAttribute(27, "ChildContent", (RenderFragment)(button => button.AddContent(28, "Add Chart")));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Splits the body into the FilterToolbar sidebar and the content column; their md widths
        /// add up to 12.
        /// </summary>
        private void RenderReportBody(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddComponentParameter(1, "xs", 12);
            builder.AddComponentParameter(2, "md", FilterSidebarMdClamped);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(4);
                item.AddComponentParameter(5, "Class", "pa-1 mud-theme-surface");
                item.AddComponentParameter(6, "Elevation", 0);
                item.AddComponentParameter(7, "Outlined", true);
                item.AddAttribute(8, "ChildContent", (RenderFragment)(paper =>
                {
                    // Sidebar edits return through OnCustomValuesChangedAsync and feed unbound
                    // schema parameters.
                    paper.OpenComponent<FilterToolbar>(9);
                    paper.AddComponentParameter(10, "Sidebar", true);
                    paper.AddComponentParameter(11, "Schema", GridSchema);
                    paper.AddComponentParameter(12, "CustomValues", _customBindText);
                    paper.AddComponentParameter(13, "CustomValuesChanged",
                        EventCallback.Factory.Create<IReadOnlyDictionary<string, string>>(this, OnCustomValuesChangedAsync));
                    paper.AddComponentParameter(14, "Disabled", false);
                    paper.CloseComponent();
                }));
                item.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(15);
            builder.AddComponentParameter(16, "xs", 12);
            builder.AddComponentParameter(17, "md", SummaryMainContentMd);
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudStack>(19);
                item.AddComponentParameter(20, "Spacing", 2);
                item.AddAttribute(21, "ChildContent", (RenderFragment)RenderReportContent);
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Content stack order: master picker, top summary, grid, pagination footer, bottom
        /// summary.
        /// </summary>
        private void RenderReportContent(RenderTreeBuilder builder)
        {
            if (ShowMasterToolbarPicker)
            {
                builder.OpenComponent<MudSelect<string>>(0);
                builder.AddComponentParameter(1, "Label", MasterPickerLabel);
                builder.AddComponentParameter(2, "Value", _selectedMasterPk);
                builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, OnMasterSelectionChangedAsync));
                builder.AddComponentParameter(4, "Margin", Margin.Dense);
                builder.AddComponentParameter(5, "Variant", Variant.Outlined);
                // The picker is disabled while it has no options.
                builder.AddComponentParameter(6, "Disabled", _masterOptions.Count == 0);
                builder.AddComponentParameter(7, "Style", "min-width:220px; max-width:420px;");
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(select =>
                {
                    foreach (var option in _masterOptions)
                    {
                        select.OpenComponent<MudSelectItem<string>>(9);
                        select.AddComponentParameter(10, "Value", option.Key);
                        select.AddAttribute(11, "ChildContent", (RenderFragment)(selectItem => selectItem.AddContent(12, option.Label)));
                        select.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }

            // The top summary takes sequences 13..19 (RenderSummaryFields uses sequence through
            // sequence+6), between the picker's and the grid's numbers; the bottom one uses
            // 80..86.
            if (SummaryMetricFields.Count > 0 && SummaryPanelIsTop)
            {
                RenderSummaryFields(builder, 13);
            }

            // Keying the grid by entity makes Blazor create a new ReportGrid when the entity
            // changes instead of updating the existing instance.
            var gridKey = "report-grid:" + GridSchema?.EntityKey;
            builder.OpenComponent<ReportGrid>(20);
            builder.AddComponentParameter(21, "Key", gridKey);
            builder.AddComponentParameter(22, "Schema", EffectiveColumnSchema);
            builder.AddComponentParameter(23, "ColumnSetupSchema", GridSchema);
            builder.AddComponentParameter(24, "Items", FilteredRows);
            builder.AddComponentParameter(25, "Columns", GridColumns);
            builder.AddComponentParameter(26, "Height", EffectiveGridHeight);
            builder.AddComponentParameter(27, "SortMode", SortMode.Multiple);
            builder.AddComponentParameter(28, "NoRecordsText", "No data");
            builder.AddComponentParameter(29, "IsLoading", _gridLoading);
            builder.AddComponentParameter(30, "ErrorMessage", _error);
            // Under a master picker the grid is told a selection is required and whether one
            // exists; otherwise selection counts as satisfied.
            builder.AddComponentParameter(31, "RequireSelection", ShowMasterToolbarPicker);
            builder.AddComponentParameter(32, "HasSelection", !ShowMasterToolbarPicker || !string.IsNullOrWhiteSpace(_selectedMasterPk));
            builder.AddComponentParameter(33, "NoSelectionText", "No data");
            builder.AddComponentParameter(34, "ResolveCellText", new Func<EntityRow, EntityColumn, string>(FormatGridValue));
            builder.AddComponentParameter(35, "ResolveCellHref", new Func<EntityRow, EntityColumn, string>(ResolveGridCellHref));
            builder.AddComponentParameter(36, "ResolveRowHref", new Func<EntityRow, string>(ResolveGridRowHref));
            builder.SetKey(gridKey);
            builder.AddComponentReferenceCapture(37, component => _reportGrid = (ReportGrid)component);
            builder.CloseComponent();

            if (ShowGridPagination)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "entity-table-footer mt-2");

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "entity-table-footer__left");
                builder.OpenComponent<MudText>(44);
                builder.AddComponentParameter(45, "Typo", Typo.body2);
                builder.AddAttribute(46, "ChildContent", (RenderFragment)(text => text.AddContent(47, L["Shared_Label_Showing"].Value)));
                builder.CloseComponent();
                builder.OpenComponent<MudSelect<int>>(48);
                builder.AddComponentParameter(49, "Dense", true);
                builder.AddComponentParameter(50, "Margin", Margin.Dense);
                builder.AddComponentParameter(51, "Class", "entity-footer-page-size");
                builder.AddComponentParameter(52, "Variant", Variant.Outlined);
                builder.AddComponentParameter(53, "Value", _pageSize);
                // A chosen size is written first, then OnPageSizeAfterChangedAsync clamps it and
                // reloads from page 1.
                builder.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<int>(this, async value =>
                {
                    _pageSize = value;
                    await OnPageSizeAfterChangedAsync();
                }));
                builder.AddAttribute(55, "ChildContent", (RenderFragment)(select =>
                {
                    foreach (var size in _pageSizeOptions)
                    {
                        select.OpenComponent<MudSelectItem<int>>(56);
                        select.AddComponentParameter(57, "Value", size);
                        select.AddAttribute(58, "ChildContent", (RenderFragment)(selectItem => selectItem.AddContent(59, size)));
                        select.CloseComponent();
                    }
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "entity-table-footer__right");
                // Count comes from PaginationCount, so the pager reaches at most one page beyond
                // the current; it is disabled during loads.
                builder.OpenComponent<MudPagination>(62);
                builder.AddComponentParameter(63, "Count", PaginationCount);
                builder.AddComponentParameter(64, "Selected", _pageNumber);
                builder.AddComponentParameter(65, "SelectedChanged", EventCallback.Factory.Create<int>(this, OnPageChangedAsync));
                builder.AddComponentParameter(66, "BoundaryCount", 1);
                builder.AddComponentParameter(67, "MiddleCount", 2);
                builder.AddComponentParameter(68, "ShowFirstButton", true);
                builder.AddComponentParameter(69, "ShowLastButton", true);
                builder.AddComponentParameter(70, "ShowPreviousButton", true);
                builder.AddComponentParameter(71, "ShowNextButton", true);
                builder.AddComponentParameter(72, "Disabled", _gridLoading);
                builder.AddComponentParameter(73, "Class", "entity-footer-pagination");
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }

            if (SummaryMetricFields.Count > 0 && !SummaryPanelIsTop)
            {
                RenderSummaryFields(builder, 80);
            }
        }

        /// <summary>
        /// Passes the metric definitions, loaded rows, the last load's parameter dictionary, an
        /// '&lt;entity&gt;:summary' connection scope and the selected master key; RecalculateToken
        /// changes with each completed load.
        /// </summary>
        private void RenderSummaryFields(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenComponent<SummaryFields>(sequence);
            builder.AddComponentParameter(sequence + 1, "Metrics", SummaryMetricFields);
            builder.AddComponentParameter(sequence + 2, "Rows", _rows);
            builder.AddComponentParameter(sequence + 3, "MetricSqlParameters", _summaryMetricSqlParameters);
            builder.AddComponentParameter(sequence + 4, "MetricConnectionScope", GridSchema?.EntityKey + ":summary");
            builder.AddComponentParameter(sequence + 5, "SelectedGroup", _selectedMasterPk);
            builder.AddComponentParameter(sequence + 6, "RecalculateToken", _lastCompletedLoadSignature);
            builder.CloseComponent();
        }

        /// <summary>
        /// Passed to a right-panel template: current rows, loading flag, error text and a callback
        /// that runs LoadAsync again.
        /// </summary>
        public sealed class ReportListChartContext
        {
            public IReadOnlyList<EntityRow> Rows { get; init; } = Array.Empty<EntityRow>();
            public bool Loading { get; init; }
            public string Error { get; init; }
            public EventCallback Refresh { get; init; }
        }
    }
}
