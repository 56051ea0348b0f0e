/*
 * Renders the audit history of one record, chosen by PrimaryKey, as a hand-built MudBlazor render
 * tree. OnParametersSetAsync resets all state when the key changes and can start loading at once.
 * LoadHeadersAsync first resolves the entity schema into column orders and captions, then pulls
 * the first offset page of audit header rows; further pages are appended on demand. Expanding a
 * row's panel fetches that row's Changes JSON once. TryParseChanges turns it into Info pairs and
 * Details rows, and MapIndexedField maps numeric keys to column names and then to captions. The
 * schema data must be loaded before any row is expanded, or keys stay raw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Audit;
using Sydara.Initialize;
using Sydara.Settings;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Sydara.Resources;

namespace Sydara.Components.Shared.Dialogs;

public class AuditList : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private IGridColumnProvider GridProvider { get; set; } = default!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] private ILogger<AuditList> Logger { get; set; } = default!;
    /// <summary>
    /// Passed to the static AuditRepository calls for both the page query and the per-row change
    /// query.
    /// </summary>
    [Inject] private AppDatabase AppDb { get; set; } = default!;

    /// <summary>
    /// Used only to resolve the schema; when blank, LoadSchemasAsync skips, so parsed keys are
    /// shown as stored and unordered.
    /// </summary>
    [Parameter] public string EntityKey { get; set; } = "";
    /// <summary>
    /// Selects the audited record. A null or whitespace value shows a placeholder and blocks every
    /// load path; any ordinal change to it wipes the loaded state.
    /// </summary>
    [Parameter] public string? PrimaryKey { get; set; }
    /// <summary>
    /// When true, headers load as soon as a usable PrimaryKey arrives instead of waiting for the
    /// toolbar button.
    /// </summary>
    [Parameter] public bool AutoLoadOnOpen { get; set; }

    private bool _isLoading;
    private bool _isLoadingMore;
    private string? _error;
    /// <summary>
    /// Set only after a successful first page, so a failed load leaves the load button available
    /// for a retry.
    /// </summary>
    private bool _hasLoadedHeaders;
    /// <summary>
    /// Last PrimaryKey seen, so OnParametersSetAsync can tell a new record from a repeated
    /// parameter set.
    /// </summary>
    private string? _lastPrimaryKey;

    /// <summary>
    /// Grows across pages; its rows are also mutated in place when expanded (loading flags,
    /// Changes, Info, Details).
    /// </summary>
    private readonly List<AuditRepository.AuditRow> _rows = new();

    /// <summary>
    /// _masterSchema is the same object as _mdSchema; _detailSchema is that schema's Detail.
    /// </summary>
    private EntitySchema? _masterSchema;
    private EntitySchema? _detailSchema;
    private EntitySchema? _mdSchema;

    /// <summary>
    /// Position i holds the column name that a numeric key "i" in the Changes JSON stands for.
    /// </summary>
    private IReadOnlyList<string> _masterColumnOrder = Array.Empty<string>();
    private IReadOnlyList<string> _detailColumnOrder = Array.Empty<string>();

    /// <summary>
    /// Case-insensitive caption lookups; replaced by whatever GridProvider returns once a LangKey
    /// is known.
    /// </summary>
    private IReadOnlyDictionary<string, ColumnDisplayMetadata> _masterI18n = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyDictionary<string, ColumnDisplayMetadata> _detailI18n = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

    // Paging (offset-based only; no cursors UI)
    private int _offset;
    /// <summary>
    /// True when the last fetch returned more than PageSize rows; drives the load-more button.
    /// </summary>
    private bool _hasMore;
    private const int PageSize = 20;

    /// <summary>
    /// Wraps the whole panel in a paper and stack and hands the inner content to RenderContent,
    /// whose sequence numbers start fresh inside that fragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "mt-4 pa-3");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudStack>(0);
            b.AddComponentParameter(1, "Spacing", 1);
            b.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderContent);
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a plain string into a fragment; used for nearly every ChildContent below.
    /// </summary>
    private static RenderFragment Text(string? value) => b => b.AddContent(0, value);

    /// <summary>
    /// Checks run in a fixed order and each early return hides what follows: missing key shows a
    /// notice only, then the toolbar always appears, then loading, error, not-yet-loaded, empty
    /// list, and finally the panels.
    /// </summary>
    private void RenderContent(RenderTreeBuilder b)
    {
        if (string.IsNullOrWhiteSpace(PrimaryKey))
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Class", "mud-text-secondary");
            b.AddComponentParameter(2, "Typo", Typo.body2);
            b.AddComponentParameter(3, "ChildContent", Text(L["MasterDetailAudit_NoAuditUntilSaved"]));
            b.CloseComponent();
            return;
        }

        b.OpenComponent<MudStack>(4);
        b.AddComponentParameter(5, "Row", true);
        b.AddComponentParameter(6, "Justify", (Justify?)Justify.SpaceBetween);
        b.AddComponentParameter(7, "AlignItems", (AlignItems?)AlignItems.Center);
        b.AddComponentParameter(8, "Class", "mb-2");
        b.AddComponentParameter(9, "ChildContent", (RenderFragment)RenderToolbar);
        b.CloseComponent();

        if (_isLoading)
        {
            b.OpenComponent<MudProgressLinear>(10);
            b.AddComponentParameter(11, "Indeterminate", true);
            b.AddComponentParameter(12, "Color", Color.Primary);
            b.CloseComponent();
            return;
        }

        // Any stored error, including one from a later load-more, replaces the whole list with the
        // alert.
        if (!string.IsNullOrEmpty(_error))
        {
            b.OpenComponent<MudAlert>(13);
            b.AddComponentParameter(14, "Severity", Severity.Error);
            b.AddComponentParameter(15, "Dense", true);
            b.AddComponentParameter(16, "ChildContent", Text(_error));
            b.CloseComponent();
            return;
        }

        // Before the first page arrives only the toolbar and its load button are shown.
        if (!_hasLoadedHeaders)
            return;

        if (_rows.Count == 0)
        {
            b.OpenComponent<MudText>(17);
            b.AddComponentParameter(18, "Class", "mud-text-secondary");
            b.AddComponentParameter(19, "Typo", Typo.body2);
            b.CloseComponent();
            return;
        }

        // One expansion panel per loaded row. Each iteration's row is captured by its own
        // callback, so expanding a panel loads changes for that row.
        b.OpenComponent<MudExpansionPanels>(20);
        b.AddComponentParameter(21, "Dense", true);
        b.AddComponentParameter(22, "ChildContent", (RenderFragment)(panels =>
        {
            foreach (var row in _rows)
            {
                panels.OpenComponent<MudExpansionPanel>(0);
                // Expansion is the only trigger for fetching a row's change payload.
                panels.AddComponentParameter(1, "ExpandedChanged",
                    EventCallback.Factory.Create<bool>(this, new Func<bool, Task>(expanded => OnRowExpandedChangedAsync(row, expanded))));
                panels.AddComponentParameter(2, "TitleContent", RenderRowTitle(row));
                panels.AddComponentParameter(3, "ChildContent", RenderRowBody(row));
                panels.CloseComponent();
            }
        }));
        b.CloseComponent();

        // The button stays disabled while a page is in flight, so one click cannot start two
        // overlapping fetches from the UI.
        if (_hasMore)
        {
            b.OpenComponent<MudStack>(23);
            b.AddComponentParameter(24, "Class", "mt-2");
            b.AddComponentParameter(25, "Row", true);
            b.AddComponentParameter(26, "Justify", (Justify?)Justify.Center);
            b.AddComponentParameter(27, "ChildContent", (RenderFragment)(more =>
            {
                more.OpenComponent<MudButton>(0);
                more.AddComponentParameter(1, "Variant", Variant.Outlined);
                more.AddComponentParameter(2, "Disabled", _isLoadingMore);
                more.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreAsync));
                more.AddComponentParameter(4, "ChildContent", Text(_isLoadingMore ? L["Shared_Loading"] : L["Shared_Button_LoadMore"]));
                more.CloseComponent();
            }));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Status text plus, until the first page loads, the button that starts LoadHeadersAsync.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.body2);
        b.AddComponentParameter(2, "Class", "mud-text-secondary");
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenElement(0, "span");
            if (!_hasLoadedHeaders)
                t.AddContent(1, L["MasterDetailAudit_DataNotLoaded"].Value);
            else
                t.AddContent(2, L["MasterDetailAudit_ShowingRows", _rows.Count].Value);
            t.CloseElement();
        }));
        b.CloseComponent();

        if (!_hasLoadedHeaders)
        {
            b.OpenComponent<MudButton>(4);
            b.AddComponentParameter(5, "Variant", Variant.Outlined);
            b.AddComponentParameter(6, "Color", Color.Primary);
            b.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadHeadersAsync));
            b.AddComponentParameter(8, "Disabled", _isLoading);
            b.AddComponentParameter(9, "ChildContent", Text(L["Shared_Button_LoadMore"]));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Title line: change time in local time with the "g" short date and time format, an action
    /// chip colored and labelled from the same action string, then the user name.
    /// </summary>
    private RenderFragment RenderRowTitle(AuditRepository.AuditRow row) => b =>
    {
        b.OpenComponent<MudStack>(0);
        b.AddComponentParameter(1, "Row", true);
        b.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
        b.AddComponentParameter(3, "Spacing", 2);
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<MudText>(0);
            t.AddComponentParameter(1, "Typo", Typo.body2);
            t.AddComponentParameter(2, "ChildContent", Text(row.ChangeTime.ToLocalTime().ToString("g")));
            t.CloseComponent();

            t.OpenComponent<MudChip<string>>(3);
            t.AddComponentParameter(4, "Size", (Size?)Size.Small);
            t.AddComponentParameter(5, "Variant", (Variant?)Variant.Outlined);
            t.AddComponentParameter(6, "Color", (Color?)GetAuditActionColor(row.Action));
            t.AddComponentParameter(7, "ChildContent", Text(FormatAuditAction(row.Action)));
            t.CloseComponent();

            t.OpenComponent<MudText>(8);
            t.AddComponentParameter(9, "Typo", Typo.body2);
            t.AddComponentParameter(10, "ChildContent", Text(row.UserName));
            t.CloseComponent();
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// Body order: progress or error, then the Info table or its placeholder, the Details table or
    /// its placeholder, and a raw-text fallback.
    /// </summary>
    private RenderFragment RenderRowBody(AuditRepository.AuditRow row) => b =>
    {
        b.OpenComponent<MudStack>(0);
        b.AddComponentParameter(1, "Spacing", 2);
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(body =>
        {
            // Progress and error exclude each other, but the placeholders below still render
            // beneath them.
            if (row.IsLoadingChanges)
            {
                body.OpenComponent<MudProgressLinear>(0);
                body.AddComponentParameter(1, "Indeterminate", true);
                body.AddComponentParameter(2, "Color", Color.Primary);
                body.CloseComponent();
            }
            else if (!string.IsNullOrWhiteSpace(row.LoadError))
            {
                body.OpenComponent<MudAlert>(3);
                body.AddComponentParameter(4, "Severity", Severity.Error);
                body.AddComponentParameter(5, "Dense", true);
                body.AddComponentParameter(6, "ChildContent", Text(row.LoadError));
                body.CloseComponent();
            }

            if (row.Info is { Count: > 0 })
            {
                RenderInfoTable(body, row);
            }
            else
            {
                body.OpenComponent<MudText>(7);
                body.AddComponentParameter(8, "Typo", Typo.caption);
                body.AddComponentParameter(9, "Class", "mud-text-secondary");
                body.AddComponentParameter(10, "ChildContent", Text(L["MasterDetailAudit_NoMasterInfoChanges"]));
                body.CloseComponent();
            }

            if (row.Details is { Count: > 0 })
            {
                body.OpenComponent<MudDivider>(11);
                body.CloseComponent();

                body.OpenComponent<MudText>(12);
                body.AddComponentParameter(13, "Typo", Typo.subtitle2);
                body.AddComponentParameter(14, "ChildContent", Text(L["Shared_Label_Details"]));
                body.CloseComponent();

                RenderDetailTable(body, row);
            }
            else
            {
                body.OpenComponent<MudText>(15);
                body.AddComponentParameter(16, "Typo", Typo.caption);
                body.AddComponentParameter(17, "Class", "mud-text-secondary");
                body.AddComponentParameter(18, "ChildContent", Text(L["Shared_Grid_NoDetailRows"]));
                body.CloseComponent();
            }

            // The raw payload is shown only when parsing produced neither Info nor Details, for
            // example when the JSON did not match the expected shape or failed to parse.
            if (!string.IsNullOrWhiteSpace(row.Changes) && row.Info.Count == 0 && row.Details.Count == 0)
            {
                body.OpenComponent<MudText>(19);
                body.AddComponentParameter(20, "Typo", Typo.caption);
                body.AddComponentParameter(21, "Class", "mud-text-secondary");
                body.AddComponentParameter(22, "ChildContent", Text(L["Shared_Label_Raw"]));
                body.CloseComponent();

                body.OpenComponent<MudText>(23);
                body.AddComponentParameter(24, "Typo", Typo.caption);
                body.AddComponentParameter(25, "Style", "white-space: pre-wrap; word-break: break-word;");
                body.AddComponentParameter(26, "ChildContent", Text(row.Changes));
                body.CloseComponent();
            }
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// Two-column field/value table of the master-level changes.
    /// </summary>
    private void RenderInfoTable(RenderTreeBuilder b, AuditRepository.AuditRow row)
    {
        b.OpenComponent<MudTable<KeyValuePair<string, string>>>(100);
        b.AddComponentParameter(101, "Dense", true);
        b.AddComponentParameter(102, "Hover", true);
        b.AddComponentParameter(103, "Elevation", 0);
        // Sorted with the default string comparer on the displayed key, which after
        // MapIndexedField is usually a caption rather than a column name.
        b.AddComponentParameter(104, "Items", row.Info.OrderBy(kv => kv.Key));
        b.AddComponentParameter(105, "HeaderContent", (RenderFragment)(h =>
        {
            h.OpenComponent<MudTh>(0);
            h.AddComponentParameter(1, "ChildContent", Text(L["Shared_Label_Field"]));
            h.CloseComponent();

            h.OpenComponent<MudTh>(2);
            h.AddComponentParameter(3, "ChildContent", Text(L["Shared_Label_Value"]));
            h.CloseComponent();
        }));
        b.AddComponentParameter(106, "RowTemplate", (RenderFragment<KeyValuePair<string, string>>)(context => r =>
        {
            r.OpenComponent<MudTd>(0);
            r.AddComponentParameter(1, "DataLabel", L["Shared_Label_Field"].Value);
            r.AddComponentParameter(2, "ChildContent", Text(context.Key));
            r.CloseComponent();

            r.OpenComponent<MudTd>(3);
            r.AddComponentParameter(4, "DataLabel", L["Shared_Label_Value"].Value);
            r.AddComponentParameter(5, "ChildContent", Text(context.Value));
            r.CloseComponent();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Both the header and every row call GetDetailColumns for the same row, so header cells and
    /// data cells stay aligned.
    /// </summary>
    private void RenderDetailTable(RenderTreeBuilder b, AuditRepository.AuditRow row)
    {
        b.OpenComponent<MudTable<Dictionary<string, string>>>(200);
        b.AddComponentParameter(201, "Dense", true);
        b.AddComponentParameter(202, "Hover", true);
        b.AddComponentParameter(203, "Elevation", 0);
        b.AddComponentParameter(204, "Items", row.Details);
        b.AddComponentParameter(205, "HeaderContent", (RenderFragment)(h =>
        {
            foreach (var col in GetDetailColumns(row))
            {
                h.OpenComponent<MudTh>(0);
                h.AddComponentParameter(1, "ChildContent", Text(col));
                h.CloseComponent();
            }
        }));
        b.AddComponentParameter(206, "RowTemplate", (RenderFragment<Dictionary<string, string>>)(context => r =>
        {
            foreach (var col in GetDetailColumns(row))
            {
                r.OpenComponent<MudTd>(0);
                r.AddComponentParameter(1, "DataLabel", col);
                // A row lacking a column gets an empty cell through GetCell.
                r.AddComponentParameter(2, "ChildContent", Text(GetCell(context, col)));
                r.CloseComponent();
            }
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter set. The reset must come first so the old _hasLoadedHeaders does not
    /// block the auto-load for a new key.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Ordinal comparison: a key that differs only in case counts as a different record.
        if (!string.Equals(_lastPrimaryKey, PrimaryKey, StringComparison.Ordinal))
        {
            _lastPrimaryKey = PrimaryKey;
            ResetState();
        }

        // The _isLoading guard stops a second load when parameters are set again while the first
        // load is still awaiting.
        if (AutoLoadOnOpen && !string.IsNullOrWhiteSpace(PrimaryKey) && !_hasLoadedHeaders && !_isLoading)
            await LoadHeadersAsync();
    }

    /// <summary>
    /// Returns every field to its initial value, including the schema-derived lookups, since a new
    /// record may need a fresh load.
    /// </summary>
    private void ResetState()
    {
        _rows.Clear();
        _error = null;

        _masterSchema = null;
        _detailSchema = null;
        _mdSchema = null;

        _masterColumnOrder = Array.Empty<string>();
        _detailColumnOrder = Array.Empty<string>();

        _masterI18n = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
        _detailI18n = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

        _offset = 0;
        _hasMore = false;

        _hasLoadedHeaders = false;
        _isLoading = false;
        _isLoadingMore = false;
    }

    // Load ONLY header rows (cheap).
    private async Task LoadHeadersAsync()
    {
        if (string.IsNullOrWhiteSpace(PrimaryKey))
            return;

        if (_hasLoadedHeaders || _isLoading)
            return;

        _isLoading = true;
        _error = null;
        try
        {
            // LoadSchemasAsync handles its own exceptions, so a schema failure still lets the rows
            // load, only with raw keys.
            await LoadSchemasAsync();

            // Load first page.
            await AppendNextPageAsync();

            _hasLoadedHeaders = true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to load audit log for {EntityKey} {PrimaryKey}", EntityKey, PrimaryKey);
            // The message is shown in the alert; the toolbar above it still offers the load button
            // because _hasLoadedHeaders stayed false.
            _error = ex.Message;
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Appends the next page; it runs from an EventCallback bound to this component, so the UI
    /// re-renders when it finishes.
    /// </summary>
    private async Task LoadMoreAsync()
    {
        if (_isLoadingMore || !_hasMore)
            return;

        _isLoadingMore = true;
        try
        {
            await AppendNextPageAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load more audit rows. EntityKey={EntityKey}, PrimaryKey={PrimaryKey}", EntityKey, PrimaryKey);
            _error = ex.Message;
        }
        finally
        {
            _isLoadingMore = false;
        }
    }

    /// <summary>
    /// Over-fetches by one row to learn whether another page exists without a count query. Example:
    /// offset 0 returns 21 rows, so 20 are kept, _offset becomes 20 and _hasMore is true; the next
    /// call returns 5, so _hasMore turns false and _offset becomes 25.
    /// </summary>
    private async Task AppendNextPageAsync()
    {
        if (string.IsNullOrWhiteSpace(PrimaryKey))
            return;

        // checked makes an overflow throw instead of wrapping; both callers catch it.
        var fetch = checked(PageSize + 1);

        var page = (await AuditRepository.LoadPageAsync(AppDb, PrimaryKey, _offset, fetch)).ToList();

        _hasMore = page.Count > PageSize;
        if (_hasMore)
            page = page.Take(PageSize).ToList();

        // An empty page appends nothing and leaves _offset where it was.
        if (page.Count == 0)
        {
            _hasMore = false;
            return;
        }

        _rows.AddRange(page);
        // The offset advances by the rows kept, not by the number fetched, so the extra probe row
        // is read again as the first row of the next page.
        _offset = checked(_offset + page.Count);
    }

    /// <summary>
    /// Reacts only to expanding and loads each row at most once; a row whose load failed keeps
    /// HasLoadedChanges false, so collapsing and re-expanding retries.
    /// </summary>
    private async Task OnRowExpandedChangedAsync(AuditRepository.AuditRow row, bool expanded)
    {
        if (!expanded)
            return;

        if (row.HasLoadedChanges || row.IsLoadingChanges)
            return;

        await LoadChangesForRowAsync(row);
        StateHasChanged();
    }

    /// <summary>
    /// Loads one row's payload and parses it into the row's Info and Details; failures stay on that
    /// row as LoadError and do not touch the panel-wide _error.
    /// </summary>
    private async Task LoadChangesForRowAsync(AuditRepository.AuditRow row)
    {
        row.IsLoadingChanges = true;
        row.LoadError = null;

        try
        {
            // A null payload becomes an empty string, which TryParseChanges treats as "no
            // changes".
            row.Changes = await AuditRepository.LoadChangesAsync(AppDb, row.Id) ?? "";
            TryParseChanges(row);
            // Set only after parsing, which never throws, so a parse failure still counts as
            // loaded and shows the raw text.
            row.HasLoadedChanges = true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                ex,
                "Failed to load audit Changes for expanded row. EntityKey={EntityKey}, PrimaryKey={PrimaryKey}",
                EntityKey,
                PrimaryKey);

            row.LoadError = ex.Message;
        }
        finally
        {
            row.IsLoadingChanges = false;
        }
    }

    /// <summary>
    /// Resolves the entity schema and derives the form column orders for master and detail.
    /// Captions are fetched only when the schema has a LangKey.
    /// </summary>
    private async Task LoadSchemasAsync()
    {
        if (string.IsNullOrWhiteSpace(EntityKey))
            return;

        try
        {
            _mdSchema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);

            _masterSchema = _mdSchema;
            _detailSchema = _mdSchema.Detail;

            // A schema without a Detail yields an empty detail order, so numeric detail keys stay
            // as numbers.
            _masterColumnOrder = _masterSchema?.GetFormColumns().Select(c => c.Name).ToList() ?? new List<string>();
            _detailColumnOrder = _detailSchema?.GetFormColumns().Select(c => c.Name).ToList() ?? new List<string>();

            var langKey = _mdSchema.LangKey;
            if (!string.IsNullOrWhiteSpace(langKey))
            {
                _masterI18n = await GridProvider.GetAsync(langKey, _masterColumnOrder, CancellationToken.None);
                _detailI18n = await GridProvider.GetAsync(langKey, _detailColumnOrder, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load schemas for audit panel EntityKey={EntityKey}", EntityKey);
            // Emptying the orders keeps numeric keys unmapped instead of mapping them against a
            // partly loaded schema.
            _masterColumnOrder = Array.Empty<string>();
            _detailColumnOrder = Array.Empty<string>();
        }
    }

    /// <summary>
    /// Rebuilds Info and Details from scratch each call, so stale entries never survive a reparse.
    /// </summary>
    private void TryParseChanges(AuditRepository.AuditRow row)
    {
        row.Info.Clear();
        row.Details.Clear();

        if (string.IsNullOrWhiteSpace(row.Changes))
            return;

        // Stored payload: { "Info": {...}, "Items":[{...}, ...] }
        // Keys may be numeric indices; map to column names via schema order.
        try
        {
            // Web defaults make property matching case-insensitive, so "info"/"items" also bind.
            // Malformed JSON throws here, before anything is added, leaving both collections
            // empty.
            var audit = JsonSerializer.Deserialize<AuditData>(row.Changes, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (audit == null)
                return;

            if (audit.Info is { Count: > 0 })
            {
                foreach (var kv in audit.Info)
                {
                    var key = MapIndexedField(_masterColumnOrder, kv.Key, isDetail: false);
                    // Indexer assignment means that when two keys map to the same name or caption,
                    // the later one wins; null values become empty strings.
                    row.Info[key] = kv.Value?.ToString() ?? "";
                }
            }

            if (audit.Items is { Count: > 0 })
            {
                foreach (var item in audit.Items)
                {
                    // Case-insensitive so GetCell finds a value even when the header uses the
                    // schema's casing for the key.
                    var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var kv in item)
                    {
                        var key = MapIndexedField(_detailColumnOrder, kv.Key, isDetail: true);
                        dict[key] = kv.Value?.ToString() ?? "";
                    }

                    // Items that contribute no fields are dropped rather than shown as blank rows.
                    if (dict.Count > 0)
                        row.Details.Add(dict);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                ex,
                "Failed to parse audit Changes JSON for EntityKey={EntityKey}, PrimaryKey={PrimaryKey}",
                EntityKey,
                PrimaryKey);
        }
    }

    /// <summary>
    /// Example with order ["Code","Name","Qty"]: key "1" maps to "Name", and if the captions hold
    /// "Name" with a HeaderCaption, that caption is returned. Keys "7", "-1" or "Name" keep their
    /// text and then go through the same caption lookup.
    /// </summary>
    private string MapIndexedField(IReadOnlyList<string> columnOrder, string key, bool isDetail)
    {
        // If key is numeric, map it to the column name by ordinal.
        var mapped = key;

        if (columnOrder is { Count: > 0 } && int.TryParse(key, out var idx) && idx >= 0 && idx < columnOrder.Count)
            mapped = columnOrder[idx];

        // Prefer form captions for UI display.
        var i18n = isDetail ? _detailI18n : _masterI18n;
        if (!string.IsNullOrWhiteSpace(mapped) && i18n.TryGetValue(mapped, out var meta) && !string.IsNullOrWhiteSpace(meta.HeaderCaption))
            return meta.HeaderCaption!;

        return mapped;
    }

    /// <summary>
    /// Schema order first, limited to keys present in this row's details, then any other keys
    /// alphabetically. Example: order [A,B,C] and keys {c,X,B} give [B,C,X]. "C" keeps the schema's
    /// casing and still finds the cell "c". Keys that MapIndexedField turned into captions match
    /// the schema order only if equal to a column name.
    /// </summary>
    private IReadOnlyList<string> GetDetailColumns(AuditRepository.AuditRow row)
    {
        if (row.Details.Count == 0)
            return Array.Empty<string>();

        var wantOrder = _detailColumnOrder;
        if (wantOrder is { Count: > 0 })
        {
            var present = row.Details.SelectMany(d => d.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var ordered = _detailColumnOrder.Where(present.Contains).ToList();
            foreach (var extra in present.Except(ordered, StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                ordered.Add(extra);

            return ordered;
        }

        // Without a schema order, all distinct keys are sorted alphabetically.
        return row.Details.SelectMany(d => d.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Numeric codes 0/1/2 and the words insert/update/delete map to the localized labels. Any
    /// other value is trimmed and capitalized, e.g. " mErGe " becomes "Merge"; a blank value shows
    /// the em dash resource.
    /// </summary>
    private string FormatAuditAction(string? action)
    {
        if (string.IsNullOrWhiteSpace(action))
            return L["Shared_EmDash"];

        return action.Trim().ToLowerInvariant() switch
        {
            "0" => L["Shared_Action_Add"],
            "1" => L["Shared_Action_Edit"],
            "2" => L["Shared_Action_Delete"],
            "insert" => L["Shared_Action_Add"],
            "update" => L["Shared_Action_Edit"],
            "delete" => L["Shared_Action_Delete"],
            _ => char.ToUpperInvariant(action.Trim()[0]) + action.Trim().Substring(1).ToLowerInvariant()
        };
    }

    /// <summary>
    /// Uses the same action mapping as FormatAuditAction so chip color and label agree; null or
    /// unknown values get the default color.
    /// </summary>
    private static Color GetAuditActionColor(string? action)
    {
        return (action?.Trim().ToLowerInvariant()) switch
        {
            "0" => Color.Success,
            "1" => Color.Primary,
            "2" => Color.Error,
            "insert" => Color.Success,
            "update" => Color.Primary,
            "delete" => Color.Error,
            _ => Color.Default
        };
    }

    /// <summary>
    /// Missing columns render as empty strings rather than throwing.
    /// </summary>
    private static string GetCell(Dictionary<string, string> row, string col)
    {
        return row.TryGetValue(col, out var v) ? v : "";
    }
}
