/*
 * Backs the survey request list page: it loads one page of requests from the repository with the
 * current search, created-at range, survey, dropdown-answer filter, sort and paging state, and
 * exports every matching row to an Excel template. Every filter, sort or paging handler updates
 * that state, resets or clamps the page, and calls LoadAsync, which rebuilds the per-survey field
 * columns before fetching rows. When a survey is selected, the answers for the fetched rows come
 * from a second repository call and are merged into each row by field id. Column ordering, the
 * merge of the email column under the name column, column widths and colours are derived from the
 * field columns that LoadAsync rebuilds.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Sydara.Components.Crm.SurveyRequest;
using Sydara.Prints;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Sydara.Resources;

namespace Sydara.Components.Pages.CRM;

[Authorize]
[Route("/crm/survey-requests")]
public partial class SurveyRequestListPage : ComponentBase
{
    /// <summary>
    /// Never null: the search handler turns a null value into an empty string.
    /// </summary>
    private string _search = "";
    private DateRange _createdAtRange = new();
    private int _currentPage = 1;
    /// <summary>
    /// Starts at the first of the page-size choices, which is 20.
    /// </summary>
    private int _pageSize = PageSizeOptions[0];
    /// <summary>
    /// Holds a repository sort name, one of the values in SortMapByColumnKey, not a grid column
    /// key.
    /// </summary>
    private string _sortBy = "created_at";
    private bool _sortDescending = true;
    /// <summary>
    /// Only the first entry is used to choose the server-side sort (see OnSortDefinitionsChanged).
    /// </summary>
    private Dictionary<string, SortDefinition<SurveyRequestListRow>> _sortDefinitions = new();
    private List<SurveyOptionRow> _surveyOptions = new();
    private List<SurveyRequestFieldColumn> _fieldColumns = new();
    /// <summary>
    /// Field column ids not drawn as their own grid column; ApplyGridColumnMergeRules fills it,
    /// with at most the email column.
    /// </summary>
    private readonly HashSet<long> _gridHiddenFieldColumnIds = new();
    private List<SurveyRequestListRow> _filteredRows = new();
    /// <summary>
    /// Position of each dropdown column among the dropdown columns only, counted in display order;
    /// it drives the header and cell hue.
    /// </summary>
    private readonly Dictionary<long, int> _dropdownOrdinalByFieldId = new();
    /// <summary>
    /// Chosen dropdown answer per field id, sent to the repository only when a survey is selected;
    /// it is cleared when the selected survey changes.
    /// </summary>
    private readonly Dictionary<long, string> _dropdownAnswerFilterByFieldId = new();
    /// <summary>
    /// Day-first date with no time, used for the template's CreatedAt cell.
    /// </summary>
    private const string SurveyExportCreatedAtFormat = "dd-MM-yyyy";
    private const string XlsxMime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    // Tiếng Việt (vi-VN): sắp xếp chữ/dấu đúng; InvariantCulture dễ sai với dấu và chữ hoa.
    private static readonly CompareInfo VietnameseTitleCompareInfo =
        GetVietnameseCompareInfo();

    /// <summary>
    /// Uses vi-VN ordering for title matching, and falls back to invariant ordering when the
    /// runtime cannot provide that culture, so the static initializer never throws.
    /// </summary>
    private static CompareInfo GetVietnameseCompareInfo()
    {
        try
        {
            return CultureInfo.GetCultureInfo("vi-VN").CompareInfo;
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture.CompareInfo;
        }
    }

    /// <summary>
    /// Allowed page sizes; the first value is also the fallback for a zero or negative size.
    /// </summary>
    private static readonly int[] PageSizeOptions = [20, 50, 100, 300];
    /// <summary>
    /// Maps grid column keys to the sort names the repository expects; the lookup ignores case, so
    /// "createdat" and "CreatedAt" both map to created_at.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SortMapByColumnKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Id"] = "id",
        ["SurveyId"] = "survey_id",
        ["SurveyTitle"] = "survey_title",
        ["ItemCount"] = "item_count",
        ["CreatedBy"] = "created_by",
        ["UpdatedBy"] = "updated_by",
        ["Agent"] = "agent",
        ["CreatedAt"] = "created_at",
        ["UpdatedAt"] = "updated_at"
    };

    [Inject] private ISurveyRequestRepository SurveyRequestRepository { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    /// <summary>
    /// Only dropdown-typed columns that have at least one choice, so a filter selector is never
    /// built with no options.
    /// </summary>
    private IEnumerable<SurveyRequestFieldColumn> DropdownFieldColumns =>
        _fieldColumns.Where(c =>
            string.Equals(c.FieldType, "dropdown", StringComparison.OrdinalIgnoreCase)
            && c.ChoiceTextByValue is { Count: > 0 });

    /// <summary>Đổi cột grid khi đổi khảo sát để MudDataGrid dựng lại đúng số cột.</summary>
    private string GridColumnKey =>
        $"{(_selectedSurveyId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "all")}-{_fieldColumns.Count}-{_gridHiddenFieldColumnIds.Count}-{_gridNameColumnIdForEmailMerge?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "0"}";

    /// <summary>
    /// Returns null when the row has no answer for the field, so unanswered rows sort together.
    /// </summary>
    private static string? AnswerForSort(SurveyRequestListRow row, long fieldId) =>
        row.AnswersByFieldId.TryGetValue(fieldId, out var v) ? v : null;

    /// <summary>
    /// Holds the message of the last exception caught by LoadAsync; each load resets it first.
    /// </summary>
    private string _error = null!;
    private bool _loading;
    /// <summary>
    /// Guards the export so that a second click while one is running does nothing.
    /// </summary>
    private bool _exportBusy;
    /// <summary>
    /// Null means all surveys; in that mode there are no field columns and no dropdown filtering.
    /// </summary>
    private long? _selectedSurveyId;
    /// <summary>
    /// Total matching rows reported by the repository, used for the page count and the "from–to"
    /// labels.
    /// </summary>
    private long _totalItems;
    /// <summary>
    /// Email column whose text is shown under the name column instead of in its own column; null
    /// when no merge applies.
    /// </summary>
    private SurveyRequestFieldColumn? _gridMergedEmailColumn;
    private long? _gridNameColumnIdForEmailMerge;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// A new search term always returns to page 1, since the old page number may lie past the new
    /// result count.
    /// </summary>
    private Task OnSearchToolbarChanged(string value)
    {
        _search = value ?? "";
        _currentPage = 1;
        return LoadAsync();
    }

    private async Task OnSurveyFilterChanged(long? value)
    {
        // Dropdown filters are keyed by field ids of one survey, so they are dropped only when the
        // survey actually changes; reselecting the same survey keeps them.
        if (_selectedSurveyId != value)
            _dropdownAnswerFilterByFieldId.Clear();
        _selectedSurveyId = value;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task OnCreatedAtRangeChangedAsync(DateRange range)
    {
        // A null range from the picker becomes an empty range, which means no created-at limits.
        _createdAtRange = range ?? new DateRange();
        _currentPage = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Second entry point for the same change, used by the filter control; the behaviour is
    /// identical.
    /// </summary>
    private Task OnCreatedAtRangeFromFilterAsync(DateRange range) => OnCreatedAtRangeChangedAsync(range);

    private Task ClearCreatedAtRangeAsync()
    {
        _createdAtRange = new DateRange();
        _currentPage = 1;
        return LoadAsync();
    }

    private Task OnPageChanged(int page)
    {
        // Page numbers below 1 are treated as page 1; pages past the end are clamped later by
        // LoadAsync.
        _currentPage = page <= 0 ? 1 : page;
        return LoadAsync();
    }

    private Task OnPageSizeChanged(int pageSize)
    {
        // A non-positive size falls back to 20 and the page goes back to 1, because the old page
        // number refers to the old size.
        _pageSize = pageSize <= 0 ? PageSizeOptions[0] : pageSize;
        _currentPage = 1;
        return LoadAsync();
    }

    /// <summary>Xuất Excel theo mẫu báo cáo khảo sát, lọc/sắp xếp như bảng, tiêu đề cột khớp mẫu.</summary>
    private async Task ExportSurveyReportAsync()
    {
        // Returns at once if an export is already running; the flag is cleared only in the finally
        // block below.
        if (_exportBusy)
            return;

        _exportBusy = true;
        try
        {
            // Without template bytes there is nothing to fill, so the user gets an error message
            // and nothing is queried.
            var templateBytes = SurveyReportTemplateBytes.TryLoad();
            if (templateBytes is not { Length: > 0 })
            {
                Snackbar.Add(L["CRM_SurveyRequestList_ExportTemplateMissing"], Severity.Error);
                return;
            }

            // The filters are copied here, before the first await, so that changes made on the
            // page while the export runs do not alter this export; the sort fields are still read
            // live inside the loader.
            GetCreatedAtSqlBounds(_createdAtRange, out var createdFrom, out var createdTo);
            var fieldSnapshot = _fieldColumns.ToList();
            var surveyFilter = _selectedSurveyId;
            // A separate copy of the dropdown filters, since the live dictionary can be edited by
            // the user during the export.
            var dropdownSnapshot = _dropdownAnswerFilterByFieldId.ToDictionary(kv => kv.Key, kv => kv.Value);
            var searchSnapshot = _search;

            // Fetches every matching row across all pages, not just the visible page.
            var allRows = await LoadAllFilteredRowsForExportAsync(
                surveyFilter,
                fieldSnapshot,
                createdFrom,
                createdTo,
                searchSnapshot,
                dropdownSnapshot);

            // An empty result gives an info message instead of an empty workbook.
            if (allRows.Count == 0)
            {
                Snackbar.Add(L["Shared_NoData"], Severity.Info);
                return;
            }

            // Two parallel lists: the cell values and the hyperlink map for the same row share an
            // index.
            var dictRows = new List<Dictionary<string, string>>(allRows.Count);
            var hyperlinkRows = new List<Dictionary<string, string>>(allRows.Count);
            foreach (var r in allRows)
            {
                var pack = BuildExportDictionaryWithHyperlinks(r, fieldSnapshot);
                dictRows.Add(pack.Data);
                hyperlinkRows.Add(pack.Hyperlinks);
            }

            byte[] bytes;
            try
            {
                // The workbook builder signals template problems with InvalidOperationException;
                // its message is shown and no file is downloaded.
                bytes = SurveyDictionaryTemplateXlsxExport.Build(templateBytes, dictRows, hyperlinkRows);
            }
            catch (InvalidOperationException ex)
            {
                Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
                return;
            }

            // Local time stamp in the file name, e.g. SurveyReport-yyyyMMdd-HHmmss.xlsx, so
            // repeated exports get distinct names.
            var fileName = $"SurveyReport-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx";
            // The bytes go to the browser as base64 through the JS download function together with
            // the xlsx MIME type.
            var base64 = Convert.ToBase64String(bytes);
            await JS.InvokeVoidAsync("sydaraDownloadBase64File", fileName, XlsxMime, base64);
            Snackbar.Add(L["Shared_ExportExcel_Done", fileName], Severity.Success);
        }
        catch (Exception ex)
        {
            // Any other failure, including repository or JS interop errors, is reported rather
            // than thrown out of the click handler.
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _exportBusy = false;
            // Re-renders through InvokeAsync so the busy state is cleared on screen even on early
            // returns.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Fetches pages of 500 rows with the export's filter snapshot and the current sort, and for a
    /// selected survey attaches each page's answers before moving on.
    /// </summary>
    private async Task<List<SurveyRequestListRow>> LoadAllFilteredRowsForExportAsync(
        long? surveyId,
        List<SurveyRequestFieldColumn> fieldSnapshot,
        DateTime? createdFrom,
        DateTime? createdToExclusive,
        string? search,
        Dictionary<long, string>? dropdownSnapshot)
    {
        var result = new List<SurveyRequestListRow>();
        var page = 1;
        const int chunk = 500;

        while (true)
        {
            // With no survey, the query carries no dropdown filter, matching what the grid does in
            // the same mode.
            var chunkResult = surveyId.HasValue
                ? await SurveyRequestRepository.GetSurveyRequestsPageAsync(new SurveyRequestPageQuery
                {
                    SurveyId = surveyId.Value,
                    CreatedFrom = createdFrom,
                    CreatedToExclusive = createdToExclusive,
                    Search = search,
                    DropdownAnswerFilterByFieldId = dropdownSnapshot,
                    Page = page,
                    PageSize = chunk,
                    SortBy = _sortBy,
                    SortDescending = _sortDescending
                })
                : await SurveyRequestRepository.GetSurveyRequestsPageAsync(new SurveyRequestPageQuery
                {
                    SurveyId = null,
                    CreatedFrom = createdFrom,
                    CreatedToExclusive = createdToExclusive,
                    Search = search,
                    Page = page,
                    PageSize = chunk,
                    SortBy = _sortBy,
                    SortDescending = _sortDescending
                });

            var items = chunkResult.Items;
            // An empty page ends the loop even if TotalItems claims more rows.
            if (items.Count == 0)
                break;

            // Answers exist only per survey, so with no survey the rows carry no per-field
            // answers.
            if (surveyId.HasValue)
            {
                var ids = items.Select(r => r.Id).ToList();
                var allTuples = await SurveyRequestRepository.GetRequestItemsAsync(surveyId.Value, ids);
                // Items without a field id are dropped, then grouped by request so each row looks
                // up its own answers once.
                var byRequest = allTuples
                    .Where(x => x.FieldId.HasValue)
                    .GroupBy(x => x.SurveyRequestId)
                    .ToDictionary(g => g.Key, g => g.ToList());
                foreach (var row in items)
                {
                    // Requests with no answers keep an empty answer map.
                    if (!byRequest.TryGetValue(row.Id, out var tuples))
                        continue;
                    foreach (var (_, fieldId, content) in tuples)
                    {
                        // If a request has two items for the same field, the later one in the list
                        // replaces the earlier.
                        if (fieldId is { } fid)
                            row.AnswersByFieldId[fid] = content;
                    }
                }
            }

            result.AddRange(items);
            // Stops when the total count is reached or a page comes back short. Example: 1,200
            // matching rows give pages of 500, 500 and 200; the third page is short, so three
            // requests are made.
            if (result.Count >= chunkResult.TotalItems || items.Count < chunk)
                break;
            page++;
        }

        return result;
    }

    /// <summary>
    /// Matches the trimmed Field slug, ignoring case; columns with a null Field never match.
    /// Returns the first match in list order.
    /// </summary>
    private static SurveyRequestFieldColumn? FieldBySlug(IReadOnlyList<SurveyRequestFieldColumn> cols, string slug) =>
        cols.FirstOrDefault(c => string.Equals(c.Field?.Trim(), slug, StringComparison.OrdinalIgnoreCase));

    /// <summary>Đưa <c>hinhAnh</c> ngay trước <c>hanhDongKhacPhuc</c> (giống cột template export).</summary>
    private static void ReorderSurveyRequestFieldColumnsImageBeforeHanhDong(List<SurveyRequestFieldColumn> cols)
    {
        // Both indexes are looked up by trimmed slug, ignoring case.
        var iHinh = cols.FindIndex(c =>
            string.Equals(c.Field?.Trim(), "hinhAnh", StringComparison.OrdinalIgnoreCase));
        var iHd = cols.FindIndex(c =>
            string.Equals(c.Field?.Trim(), "hanhDongKhacPhuc", StringComparison.OrdinalIgnoreCase));
        // Nothing moves unless both columns exist and are different entries.
        if (iHinh < 0 || iHd < 0 || iHinh == iHd)
            return;
        var img = cols[iHinh];
        cols.RemoveAt(iHinh);
        // Removing the image column first shifts later items left by one. Example: image at 0,
        // action at 2; after removal the action sits at 1, so the image is inserted at 1. With
        // image at 3 and action at 1, it is inserted at 1 directly.
        var insertAt = iHinh < iHd ? iHd - 1 : iHd;
        cols.Insert(insertAt, img);
    }

    /// <summary>
    /// Makes titles comparable: trims, turns three Unicode space variants into plain spaces, and
    /// collapses runs of spaces into one, so "Họ  tên" matches "Họ tên".
    /// </summary>
    private static string NormalizeSurveyDefinitionTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return "";
        var s = title.Trim().Replace('\u00A0', ' ').Replace('\u2007', ' ').Replace('\u2009', ' ');
        // One Replace pass can leave double spaces from runs of three or more, hence the loop
        // until none remain.
        while (s.Contains("  ", StringComparison.Ordinal))
            s = s.Replace("  ", " ", StringComparison.Ordinal);
        return s.Trim();
    }

    private static bool TitleLooksLikeHoTen(string? title)
    {
        // An empty or blank title never counts as a name column.
        var t = NormalizeSurveyDefinitionTitle(title);
        if (t.Length == 0)
            return false;
        // Each alias is compared with Vietnamese culture rules and IgnoreCase, so case and spacing
        // variants of the same title all match.
        ReadOnlySpan<string> aliases = ["HỌ TÊN", "Họ tên", "Họ Tên"];
        foreach (var a in aliases)
        {
            if (VietnameseTitleCompareInfo.Compare(t, a, CompareOptions.IgnoreCase) == 0)
                return true;
        }

        return false;
    }

    private static bool TitleLooksLikeEmail(string? title)
    {
        var t = NormalizeSurveyDefinitionTitle(title);
        if (t.Length == 0)
            return false;
        // The plain "Email" and "E-mail" checks are ordinal; the last check uses culture rules to
        // catch equivalent forms that differ only in case.
        if (string.Equals(t, "Email", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(t, "E-mail", StringComparison.OrdinalIgnoreCase))
            return true;
        return VietnameseTitleCompareInfo.Compare(t, "Email", CompareOptions.IgnoreCase) == 0;
    }

    /// <summary>
    /// True only for the slug "email" after trimming, ignoring case.
    /// </summary>
    private static bool FieldSlugLooksLikeEmail(string? field)
    {
        var f = (field ?? "").Trim();
        return f.Length > 0 && string.Equals(f, "email", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Cột Họ tên trong SurveyDefinition (tiêu đề có thể khác: HỌ TÊN, Họ Tên, …), slug thường gặp.</summary>
    private static SurveyRequestFieldColumn? ResolveHoTenLikeColumn(IReadOnlyList<SurveyRequestFieldColumn> cols) =>
        cols.FirstOrDefault(c => TitleLooksLikeHoTen(c.Title))
        ?? FieldBySlug(cols, "hoTen")
        ?? FieldBySlug(cols, "hoten")
        ?? FieldBySlug(cols, "ho_ten")
        ?? FieldBySlug(cols, "fullname")
        ?? FieldBySlug(cols, "fullName")
        ?? FieldBySlug(cols, "ho_va_ten");

    /// <summary>Cột Email (tiêu đề Email hoặc slug <c>email</c>).</summary>
    private static SurveyRequestFieldColumn? ResolveEmailColumn(IReadOnlyList<SurveyRequestFieldColumn> cols) =>
        cols.FirstOrDefault(c => TitleLooksLikeEmail(c.Title))
        ?? cols.FirstOrDefault(c => FieldSlugLooksLikeEmail(c.Field));

    /// <summary>
    /// Decides whether the email column is folded into the name column: both must be found and be
    /// different columns, otherwise no column is hidden and nothing is merged.
    /// </summary>
    private void ApplyGridColumnMergeRules()
    {
        // The state is reset on every call, so a survey without both columns leaves no stale merge
        // from the previous one.
        _gridHiddenFieldColumnIds.Clear();
        _gridMergedEmailColumn = null;
        _gridNameColumnIdForEmailMerge = null;

        if (_fieldColumns.Count == 0)
            return;

        // Title matches win over slug matches in both resolvers.
        var emailCol = ResolveEmailColumn(_fieldColumns);
        var nameCol = ResolveHoTenLikeColumn(_fieldColumns);

        if (emailCol is null || nameCol is null || emailCol.Id == nameCol.Id)
            return;

        // The email column is hidden from the grid, and its text is shown under the name column
        // through GetMergedEmailSubtitle.
        _gridHiddenFieldColumnIds.Add(emailCol.Id);
        _gridMergedEmailColumn = emailCol;
        _gridNameColumnIdForEmailMerge = nameCol.Id;
    }

    /// <summary>
    /// Returns the email text only for the cell of the name column chosen for the merge, and null
    /// for every other column or when the email is blank.
    /// </summary>
    private string? GetMergedEmailSubtitle(SurveyRequestFieldColumn col, SurveyRequestListRow row)
    {
        if (_gridNameColumnIdForEmailMerge != col.Id || _gridMergedEmailColumn is null)
            return null;
        var s = FormatAnswerCell(_gridMergedEmailColumn, row);
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// For the merged name column the tooltip lists both slugs, e.g. "hoTen · email".
    /// </summary>
    private string GetSurveyGridHeaderTooltip(SurveyRequestFieldColumn col)
    {
        if (_gridNameColumnIdForEmailMerge == col.Id && _gridMergedEmailColumn is not null)
            return $"{col.Field} · {_gridMergedEmailColumn.Field}";
        return col.Field;
    }

    /// <summary>
    /// Values and hyperlinks for one export row, both keyed by template column header.
    /// </summary>
    private sealed record ExportDictResult(Dictionary<string, string> Data, Dictionary<string, string> Hyperlinks);

    /// <summary>
    /// Builds the key/value map the Excel template fills. Keys ignore case, and a later AddKey for
    /// the same key overwrites an earlier one, so the order of the calls below decides which value
    /// wins.
    /// </summary>
    private ExportDictResult BuildExportDictionaryWithHyperlinks(
        SurveyRequestListRow r,
        List<SurveyRequestFieldColumn> fieldSnapshot)
    {
        // Case-insensitive keys let "createdAt" in the template match "CreatedAt" here.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Created only when a link is added, so a row with no image URLs returns null here.
        Dictionary<string, string>? hyperlinks = null;
        // Empty keys are skipped, and a null value is stored as an empty string so every listed
        // header gets a cell.
        void AddKey(string? key, string? value)
        {
            if (string.IsNullOrEmpty(key))
                return;
            d[key] = value ?? "";
        }

        // Blank URLs are ignored and kept URLs are trimmed.
        void AddHyperlink(string? headerKey, string? url)
        {
            if (string.IsNullOrEmpty(headerKey) || string.IsNullOrWhiteSpace(url))
                return;
            hyperlinks ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            hyperlinks[headerKey] = url.Trim();
        }

        // Display form dd/MM/yy HH:mm for the generic keys; the template key below uses the
        // date-only form.
        var createdAtStr = FormatDateTime(r.CreatedAt);
        var createdAtTemplateStr = r.CreatedAt?.ToString(SurveyExportCreatedAtFormat, CultureInfo.InvariantCulture) ?? "";
        var updatedAtStr = FormatDateTime(r.UpdatedAt);

        // Generic keys named after the row properties.
        AddKey("Id", r.Id.ToString());
        AddKey("SurveyId", r.SurveyId.ToString());
        AddKey("SurveyTitle", r.SurveyTitle);
        AddKey("Agent", r.Agent);
        AddKey("ItemCount", r.ItemCount.ToString(CultureInfo.InvariantCulture));
        AddKey("AnswersSummary", r.AnswersSummary);
        AddKey("CreatedAt", createdAtStr);
        AddKey("CreatedBy", r.CreatedBy);
        AddKey("UpdatedAt", updatedAtStr);
        AddKey("UpdatedBy", r.UpdatedBy);

        // Tiêu đề cột theo Excel mẫu: Id, hoTen, CreatedAt, …
        AddKey("hoTen", r.CreatedBy);
        // Template columns with no source data are given empty cells.
        AddKey("boPhan", "");
        // Replaces the CreatedAt value set above with the date-only template format.
        AddKey("CreatedAt", createdAtTemplateStr);
        AddKey("khuVucMatAnToan", r.SurveyTitle);
        // Combines request id and survey id, e.g. "12 · 3".
        AddKey("diemKhongAnToan", $"{r.Id} · {r.SurveyId}");
        AddKey("hanhDongKhacPhuc", r.Agent);
        AddKey("ngay", updatedAtStr);
        AddKey("thoiHanKhacPhuc", "");

        // Cột đặt riêng (không phụ thuộc enumerate) — fieldSnapshot có thể đã re-sort sau mỗi lần load.
        var tinhtrangDef = FieldBySlug(fieldSnapshot, "tinhtrang");
        // The template's status cell uses the formatted answer, or stays empty when the survey has
        // no tinhtrang field.
        AddKey("tinhtrang", tinhtrangDef is not null ? FormatAnswerCell(tinhtrangDef, r) : "");
        // Comment cell: answer summary plus every non-empty field, see BuildExportCommentBlock.
        AddKey("binhluan", BuildExportCommentBlock(r, fieldSnapshot));

        // The raw status answer, trimmed, becomes part of the image key; "Open" is used when the
        // field is missing or unanswered.
        var tinhTrangText = "Open";
        if (tinhtrangDef is not null &&
            r.AnswersByFieldId.TryGetValue(tinhtrangDef.Id, out var ttRaw) &&
            !string.IsNullOrWhiteSpace(ttRaw))
        {
            tinhTrangText = ttRaw.Trim();
        }

        var hinhDef = FieldBySlug(fieldSnapshot, "hinhAnh");
        // The image cell is filled only when the shared helper reports file items for this column.
        if (hinhDef is not null && TryGetSurveyFileItems(hinhDef, r, out var hinhFiles))
        {
            // Each file's content becomes an upload URL; items that give no URL are dropped.
            var hinhUrls = hinhFiles
                .Select(f => ResolveSurveyCrmUploadUrl(f.content))
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .Select(u => u!)
                .ToList();
            if (hinhUrls.Count > 0)
            {
                // The key includes the status text, e.g. "hinhAnh:Open", so the template can use
                // one image column per status.
                var hinhKey = $"hinhAnh:{tinhTrangText}";
                // All URLs go into one cell, separated by commas, and the first URL alone becomes
                // the cell's hyperlink.
                AddKey(hinhKey, string.Join(",", hinhUrls));
                AddHyperlink(hinhKey, hinhUrls[0]);
            }
        }

        // Runs last, so a field whose slug equals a fixed key above (such as hoTen or tinhtrang)
        // replaces that fixed value.
        foreach (var col in fieldSnapshot)
        {
            // The image field was handled above with the status-based key, so it gets no plain
            // slug key here.
            if (string.Equals(col.Field?.Trim(), "hinhAnh", StringComparison.OrdinalIgnoreCase))
                continue;

            var val = ExportFieldCellText(col, r);
            // Id-based key, e.g. Field17, which stays unique even when two fields share a slug.
            AddKey($"Field{col.Id}", val);
            // The slug key is added only when the column has a non-blank Field.
            if (!string.IsNullOrWhiteSpace(col.Field))
                AddKey(col.Field.Trim(), val);
        }
        return new ExportDictResult(d, hyperlinks);
    }

    /// <summary>Gộp tóm tắt câu trả lời + các trường khảo sát.</summary>
    private string BuildExportCommentBlock(SurveyRequestListRow r, List<SurveyRequestFieldColumn> fieldSnapshot)
    {
        // With no field columns (no survey selected) the comment is just the answer summary.
        if (fieldSnapshot.Count == 0)
            return r.AnswersSummary ?? "";

        // Joins "Title: value" for each non-empty field with " | ".
        var sb = new StringBuilder();
        foreach (var col in fieldSnapshot)
        {
            var cell = ExportFieldCellText(col, r);
            if (string.IsNullOrWhiteSpace(cell))
                continue;
            if (sb.Length > 0)
                sb.Append(" | ");
            sb.Append(col.Title.Trim());
            sb.Append(": ");
            sb.Append(cell);
        }

        var rest = sb.ToString();
        // Example: summary "S", fields A = "x" and B = "y" give "S — A: x | B: y". With no
        // non-empty fields the summary alone is returned.
        if (!string.IsNullOrWhiteSpace(r.AnswersSummary) && sb.Length > 0)
            return r.AnswersSummary + " — " + rest;
        return string.IsNullOrWhiteSpace(rest) ? (r.AnswersSummary ?? "") : rest;
    }

    /// <summary>File: chỉ URL, nối ";" — giống FormatAnswerCell/loại file trên grid.</summary>
    private string ExportFieldCellText(SurveyRequestFieldColumn col, SurveyRequestListRow r)
    {
        // File answers become upload URLs joined by "; ", matching the file cells on the grid.
        if (TryGetSurveyFileItems(col, r, out var files))
        {
            // Items that resolve to no URL are left out, so the text can be empty even when files
            // exist.
            var urls = files.Select(f => ResolveSurveyCrmUploadUrl(f.content)).Where(u => !string.IsNullOrWhiteSpace(u));
            return string.Join("; ", urls);
        }

        // Every other field type uses the same text as the grid cell.
        return FormatAnswerCell(col, r);
    }

    /// <summary>
    /// Turns the grid's sort definitions into one server-side sort and reloads from page 1, since
    /// rows are sorted by the repository and not in memory.
    /// </summary>
    private Task OnSortDefinitionsChanged(Dictionary<string, SortDefinition<SurveyRequestListRow>>? sortDefinitions)
    {
        _sortDefinitions = sortDefinitions ?? new Dictionary<string, SortDefinition<SurveyRequestListRow>>();
        // Clearing every sort restores the default: newest created first.
        if (_sortDefinitions.Count == 0)
        {
            _sortBy = "created_at";
            _sortDescending = true;
            _currentPage = 1;
            return LoadAsync();
        }

        // Only the first definition counts; dictionary order decides which one that is.
        var first = _sortDefinitions.First();
        // An unknown column key keeps the previous sort column but still takes the new direction.
        if (SortMapByColumnKey.TryGetValue(first.Key, out var mapped))
            _sortBy = mapped;
        _sortDescending = first.Value.Descending;
        _currentPage = 1;
        return LoadAsync();
    }

    /// <summary>Khoảng SQL [from, toExclusive) tính theo ngày lịch trên nhãn ngày add (0h ngày đầu → 0h ngày sau ngày cuối).</summary>
    private static void GetCreatedAtSqlBounds(DateRange? range, out DateTime? createdFrom, out DateTime? createdToExclusive)
    {
        // Both bounds stay null when the range is empty, which means no date limit on that side.
        createdFrom = null;
        createdToExclusive = null;
        // Only the calendar day is kept, so time picked with the date is ignored.
        DateTime? start = range?.Start?.Date;
        DateTime? end = range?.End?.Date;
        // A range picked backwards is swapped so that from is never after to.
        if (start.HasValue && end.HasValue && end.Value < start.Value)
            (start, end) = (end, start);
        if (start.HasValue)
            createdFrom = start.Value;
        if (end.HasValue)
            createdToExclusive = end.Value.Date.AddDays(1);
    }

    /// <summary>
    /// Reloads the visible page: survey options, then, for a selected survey, field columns,
    /// dropdown ordinals, the merge rules, the request page and its answers; with no survey, only
    /// the request page. Errors are shown on the page and leave an empty grid.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null!;
        // Columns and ordinals are cleared before the first await, so the render during loading
        // shows no stale columns from another survey.
        _fieldColumns = new List<SurveyRequestFieldColumn>();
        _dropdownOrdinalByFieldId.Clear();

        try
        {
            GetCreatedAtSqlBounds(_createdAtRange, out var createdFrom, out var createdTo);

            var surveyOptions = await SurveyRequestRepository.GetSurveyOptionsAsync();
            _surveyOptions = surveyOptions.ToList();
            // With exactly one survey available and none chosen, that survey is selected, so its
            // field columns appear without user action.
            if (!_selectedSurveyId.HasValue && _surveyOptions.Count == 1)
                _selectedSurveyId = _surveyOptions[0].Id;

            if (_selectedSurveyId.HasValue)
            {
                var surveyId = _selectedSurveyId.Value;
                var defRows = (await SurveyRequestRepository.GetSurveyDefinitionRowsAsync(surveyId)).ToList();
                // Columns with no DisplayOrder go last, and ties are broken by id, so the order is
                // stable between loads.
                _fieldColumns = defRows
                    .OrderBy(d => d.DisplayOrder ?? int.MaxValue)
                    .ThenBy(d => d.Id)
                    .Select(SurveyRequestFieldColumn.FromRow)
                    .ToList();

                // Must run before the ordinals are counted so the colours follow the final column
                // order.
                ReorderSurveyRequestFieldColumnsImageBeforeHanhDong(_fieldColumns);

                // Only dropdown columns get an ordinal. Example: columns text, dropdown, text,
                // dropdown give ordinals 0 and 1.
                var ordinal = 0;
                foreach (var c in _fieldColumns)
                {
                    if (c.IsDropdown)
                        _dropdownOrdinalByFieldId[c.Id] = ordinal++;
                }

                // Needs the final _fieldColumns, so it runs after they are built and sorted.
                ApplyGridColumnMergeRules();

                // The live filter dictionary is passed here; the export path passes a copy.
                var result = await SurveyRequestRepository.GetSurveyRequestsPageAsync(new SurveyRequestPageQuery
                {
                    SurveyId = surveyId,
                    CreatedFrom = createdFrom,
                    CreatedToExclusive = createdTo,
                    Search = _search,
                    DropdownAnswerFilterByFieldId = _dropdownAnswerFilterByFieldId,
                    Page = _currentPage,
                    PageSize = _pageSize,
                    SortBy = _sortBy,
                    SortDescending = _sortDescending
                });
                _totalItems = result.TotalItems;
                // When the filters shrink the result below the current page, the last page is
                // loaded instead. TotalPages is at least 1, so an empty result lands on page 1.
                if (_currentPage > TotalPages)
                {
                    _currentPage = TotalPages;
                    // The recursive call repeats the whole load with the clamped page; return
                    // stops this call from also using the out-of-range result.
                    await LoadAsync();
                    return;
                }

                var rows = result.Items;
                var ids = rows.Select(r => r.Id).ToList();

                // Skips the answer query when the page is empty.
                if (ids.Count > 0)
                {
                    var allTuples = await SurveyRequestRepository.GetRequestItemsAsync(surveyId, ids);
                    // Items without a field id are dropped, then grouped by request id for lookup
                    // per row.
                    var byRequest = allTuples
                        .Where(x => x.FieldId.HasValue)
                        .GroupBy(x => x.SurveyRequestId)
                        .ToDictionary(g => g.Key, g => g.ToList());

                    foreach (var row in rows)
                    {
                        if (!byRequest.TryGetValue(row.Id, out var tuples))
                            continue;
                        // If two items share a field, the later one in the list wins.
                        foreach (var (_, fieldId, content) in tuples)
                        {
                            if (fieldId is { } fid)
                                row.AnswersByFieldId[fid] = content;
                        }
                    }
                }

                _filteredRows = rows;
            }
            else
            {
                // With no survey there is no dropdown filter and no answer merge, only the base
                // request fields.
                var result = await SurveyRequestRepository.GetSurveyRequestsPageAsync(new SurveyRequestPageQuery
                {
                    SurveyId = null,
                    CreatedFrom = createdFrom,
                    CreatedToExclusive = createdTo,
                    Search = _search,
                    Page = _currentPage,
                    PageSize = _pageSize,
                    SortBy = _sortBy,
                    SortDescending = _sortDescending
                });
                _totalItems = result.TotalItems;
                if (_currentPage > TotalPages)
                {
                    _currentPage = TotalPages;
                    await LoadAsync();
                    return;
                }

                _filteredRows = result.Items;
                // _fieldColumns is empty here, so this only clears any merge left from a survey
                // viewed before.
                ApplyGridColumnMergeRules();
            }
        }
        catch (Exception ex)
        {
            // The message is shown on the page; the rows and total are cleared so paging falls
            // back to one empty page.
            _error = ex.Message;
            _filteredRows = new List<SurveyRequestListRow>();
            _totalItems = 0;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Missing or empty filters both read as an empty string, the selector's "no filter" value.
    /// </summary>
    private string GetDropdownFilterValue(long fieldId) =>
        _dropdownAnswerFilterByFieldId.TryGetValue(fieldId, out var v) && !string.IsNullOrEmpty(v)
            ? v
            : string.Empty;

    private Task OnDropdownFilterChanged(long fieldId, string? value)
    {
        // A blank choice removes the filter; other values are stored trimmed.
        if (string.IsNullOrWhiteSpace(value))
            _dropdownAnswerFilterByFieldId.Remove(fieldId);
        else
            _dropdownAnswerFilterByFieldId[fieldId] = value.Trim();
        // Filtering changes the result count, so the page goes back to 1.
        _currentPage = 1;
        return LoadAsync();
    }

    /// <summary>
    /// Prefers the ordered choice list; otherwise uses the value→text map in its own enumeration
    /// order; otherwise returns no choices.
    /// </summary>
    private IReadOnlyList<(string Value, string Text)> GetDropdownFilterChoices(SurveyRequestFieldColumn col)
    {
        if (col.ChoiceOptionsOrdered is { Count: > 0 })
            return col.ChoiceOptionsOrdered;
        if (col.ChoiceTextByValue is { Count: > 0 })
            return col.ChoiceTextByValue.Select(kv => (kv.Key, kv.Value)).ToList();
        return Array.Empty<(string Value, string Text)>();
    }
    /// <summary>
    /// At least 1 even with no rows. Example: 45 rows at 20 per page give ceiling(2.25) = 3.
    /// </summary>
    private int TotalPages =>
        Math.Max(1, (int)Math.Ceiling(_totalItems / (double)_pageSize));

    /// <summary>
    /// Example: page 3 at 20 per page starts at row 41; with no rows it shows 0.
    /// </summary>
    private int SurveyFromEntry => _totalItems == 0 ? 0 : ((_currentPage - 1) * _pageSize + 1);
    /// <summary>
    /// Capped by the total. Example: page 3 at 20 per page with 45 rows ends at 45, not 60; the
    /// long cast keeps the product from overflowing int.
    /// </summary>
    private int SurveyToEntry => (int)Math.Min((long)_currentPage * _pageSize, _totalItems);

    /// <summary>
    /// Invariant culture keeps the fixed pattern the same whatever the server culture is.
    /// </summary>
    private string FormatDateTime(DateTime? value)
    {
        if (value == null) return "";
        // Chỉ ngày/tháng/năm + giờ:phút (pattern cố định)
        return value.Value.ToString("dd/MM/yy HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>agent lưu dài UA đầy dấu cách (có xuống dòng) — gọn: ## · ####..; giữ cả chuỗi ở tooltip.</summary>
    private static string FormatAgentDisplay(string? agent)
    {
        // Blank or null agent strings give an empty cell.
        if (string.IsNullOrWhiteSpace(agent))
            return "";
        var trimmed = agent.Trim();
        // Collapses repeated spaces before line endings become spaces.
        while (trimmed.Contains("  ", StringComparison.Ordinal))
            trimmed = trimmed.Replace("  ", " ", StringComparison.Ordinal);
        trimmed = trimmed.ReplaceLineEndings(" ").Trim();
        // Reduces the user agent to browser and OS, e.g. "Chrome · Android 14"; the result is cut
        // to 40 characters with an ellipsis.
        var gọn = ShortenUserAgentSummary(trimmed);
        const int max = 40;
        return gọn.Length <= max ? gọn : gọn[..max] + "…";
    }

    /// <summary>
    /// Builds "browser · OS" from a user agent string; if only one part is known that part is
    /// returned, and if neither is known the raw text is cut to 52 characters.
    /// </summary>
    private static string ShortenUserAgentSummary(string trimmed)
    {
        if (string.IsNullOrEmpty(trimmed))
            return "";

        string osPart;
        // iPhone and iPad are checked before Mac OS X because their user agents also contain "like
        // Mac OS X".
        if (trimmed.Contains("iPhone", StringComparison.OrdinalIgnoreCase))
        {
            // The version uses underscores in the user agent; they become dots, so "16_1" turns
            // into "iOS 16.1".
            var m = IphoneOsVersion().Match(trimmed);
            osPart = m.Success
                ? "iPhone · iOS " + m.Groups[1].Value.Replace('_', '.')
                : "iPhone";
        }
        else if (trimmed.Contains("iPad", StringComparison.OrdinalIgnoreCase))
        {
            var m = IpadOsVersion().Match(trimmed);
            osPart = m.Success
                ? "iPad · iPadOS " + m.Groups[1].Value.Replace('_', '.')
                : "iPad";
        }
        else if (trimmed.Contains("Android", StringComparison.OrdinalIgnoreCase))
        {
            var m = AndroidVersion().Match(trimmed);
            osPart = m.Success ? "Android " + m.Groups[1].Value : "Android";
        }
        else if (trimmed.Contains("Windows NT", StringComparison.OrdinalIgnoreCase))
            osPart = "Windows";
        else if (trimmed.Contains("Mac OS X", StringComparison.OrdinalIgnoreCase)
                 || trimmed.Contains("Macintosh", StringComparison.OrdinalIgnoreCase))
            osPart = "macOS";
        else
            osPart = "";

        string appPart;
        // The order matters: Edge user agents also contain Chrome/ and Safari/, and Chrome ones
        // contain Safari/, so the more specific tokens are tested first. CriOS and FxiOS are the
        // Chrome and Firefox tokens on iOS.
        if (trimmed.Contains("Edg/", StringComparison.OrdinalIgnoreCase))
            appPart = "Edge";
        else if (trimmed.Contains("SamsungBrowser", StringComparison.OrdinalIgnoreCase))
            appPart = "Samsung Internet";
        else if (trimmed.Contains("CriOS/", StringComparison.OrdinalIgnoreCase))
            appPart = "Chrome";
        else if (trimmed.Contains("FxiOS/", StringComparison.OrdinalIgnoreCase))
            appPart = "Firefox";
        else if (trimmed.Contains("Chrome/", StringComparison.OrdinalIgnoreCase))
            appPart = "Chrome";
        else if (trimmed.Contains("Firefox/", StringComparison.OrdinalIgnoreCase))
            appPart = "Firefox";
        else if (trimmed.Contains("Safari/", StringComparison.OrdinalIgnoreCase))
            appPart = "Safari";
        else
            appPart = "";

        // Nothing recognised: the trimmed text is kept, cut at 52 characters.
        if (string.IsNullOrEmpty(appPart) && string.IsNullOrEmpty(osPart))
            return trimmed.Length <= 52 ? trimmed : trimmed[..52] + "…";

        if (string.IsNullOrEmpty(appPart))
            return osPart;
        if (string.IsNullOrEmpty(osPart))
            return appPart;
        return appPart + " · " + osPart;
    }

    /// <summary>
    /// Captures the digits-and-underscores version after "CPU iPhone OS".
    /// </summary>
    [GeneratedRegex(@"CPU iPhone OS ([\d_]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex IphoneOsVersion();

    /// <summary>
    /// iPad user agents use "CPU OS" without "iPhone".
    /// </summary>
    [GeneratedRegex(@"CPU OS ([\d_]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex IpadOsVersion();

    /// <summary>
    /// Captures a dotted version after "Android", e.g. "10" or "8.1.0".
    /// </summary>
    [GeneratedRegex(@"Android ([\d.]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AndroidVersion();

    /// <summary>
    /// Grid and export both use this shared formatter, so cells and exported text agree.
    /// </summary>
    private string FormatAnswerCell(SurveyRequestFieldColumn col, SurveyRequestListRow r)
        => SurveyRequestAnswerDisplay.FormatAnswerCell(col, r);

    private static bool IsSurveyFileFieldColumn(SurveyRequestFieldColumn col) =>
        string.Equals(col.FieldType, "file", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches the department slug in camelCase or snake_case, ignoring case and surrounding
    /// spaces.
    /// </summary>
    private static bool IsSurveyBoPhanColumn(SurveyRequestFieldColumn col)
    {
        var f = col.Field?.Trim();
        return !string.IsNullOrEmpty(f)
               && (string.Equals(f, "boPhan", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(f, "bo_phan", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same matching rule as the department check, for the position slug.
    /// </summary>
    private static bool IsSurveyChucVuColumn(SurveyRequestFieldColumn col)
    {
        var f = col.Field?.Trim();
        return !string.IsNullOrEmpty(f)
               && (string.Equals(f, "chucVu", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(f, "chuc_vu", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Bộ phận/Chức vụ: ô gọn hơn — tiêu đề/giá trị con dấu được xếp ngang hàng.</summary>
    private static bool IsSurveyCompactGridFieldColumn(SurveyRequestFieldColumn col) =>
        IsSurveyBoPhanColumn(col) || IsSurveyChucVuColumn(col);

    /// <summary>
    /// Minimum width for department/position columns, paired with the max-width below.
    /// </summary>
    private const int SurveyCompactGridFieldMinPx = 96;
    private const string SurveyCompactGridFieldMaxWidth = "8.75rem";

    /// <summary>
    /// Minimum pixel width for a field column: fixed for file and compact columns, otherwise
    /// derived from the title length.
    /// </summary>
    private int SurveyRequestFieldColumnMinPx(SurveyRequestFieldColumn col)
    {
        if (IsSurveyFileFieldColumn(col))
            return 88;
        if (IsSurveyCompactGridFieldColumn(col))
            return SurveyCompactGridFieldMinPx;

        // Titles shorter than 8 characters count as 8.
        var titleLen = Math.Max(col.Title.Trim().Length, 8);
        // For the merged name column the longer of the two titles is used, since the cell also
        // shows the email.
        if (_gridNameColumnIdForEmailMerge == col.Id && _gridMergedEmailColumn is not null)
            titleLen = Math.Max(titleLen, Math.Max(_gridMergedEmailColumn.Title.Trim().Length, 8));
        // Nine pixels per character plus 52, held between 200 and 460. Example: a 10-character
        // title gives 142, raised to 200; a 30-character title gives 322; a 50-character title
        // gives 502, cut to 460.
        return Math.Clamp(titleLen * 9 + 52, 200, 460);
    }

    private string GetDropdownHeaderStyle(SurveyRequestFieldColumn col)
    {
        var minPx = SurveyRequestFieldColumnMinPx(col);
        // Compact columns are capped at 8.75rem; others may grow freely in the header.
        var capStyles = IsSurveyCompactGridFieldColumn(col)
            ? $"max-width:{SurveyCompactGridFieldMaxWidth};"
            : "max-width:none;";
        // Headers stay on one line and overflow ends in an ellipsis.
        var baseStyles =
            $"min-width:{minPx}px;{capStyles}white-space:nowrap;overflow:hidden;text-overflow:ellipsis;";
        // Non-dropdown columns, or dropdowns without an ordinal, get only the base styles.
        if (!col.IsDropdown || !_dropdownOrdinalByFieldId.TryGetValue(col.Id, out var ord))
            return baseStyles;
        // Spreads dropdown columns around the colour wheel: ordinal times 47 plus the id modulo
        // 40, wrapped at 360. Example: ordinal 1 and id 45 give 47 + 5 = 52.
        var hue = (ord * 47 + (int)(col.Id % 40L)) % 360;
        return $"{baseStyles}background-color:hsla({hue}, 38%, 91%, 1);border-bottom:2px solid hsla({hue}, 55%, 42%, 0.4);";
    }

    /// <summary>
    /// Cell style to match GetDropdownHeaderStyle: same minimum width, with a max width set by
    /// column kind.
    /// </summary>
    private string GetDropdownBodyCellStyle(SurveyRequestFieldColumn col)
    {
        var minPx = SurveyRequestFieldColumnMinPx(col);
        // File columns are capped at 7rem, department/position at 8.75rem, others at 28rem.
        var boPhanMax = IsSurveyFileFieldColumn(col)
            ? "7rem"
            : IsSurveyCompactGridFieldColumn(col)
                ? SurveyCompactGridFieldMaxWidth
                : "28rem";
        // Long text wraps inside the cell instead of widening the column.
        var baseStyles =
            $"min-width:{minPx}px;max-width:{boPhanMax};overflow:hidden;vertical-align:top;word-break:break-word;";
        if (!col.IsDropdown || !_dropdownOrdinalByFieldId.TryGetValue(col.Id, out var ord))
            return baseStyles;
        // Same hue as the header but with much lighter saturation, so the whole column reads as
        // one colour band.
        var hue = (ord * 47 + (int)(col.Id % 40L)) % 360;
        return $"{baseStyles}background-color:hsla({hue}, 24%, 97%, 1);";
    }

    /// <summary>
    /// Delegates to the shared display helper used by FormatAnswerCell.
    /// </summary>
    private bool TryGetDropdownCell(SurveyRequestFieldColumn col, SurveyRequestListRow r, out DropdownCell cell)
        => SurveyRequestAnswerDisplay.TryGetDropdownCell(col, r, out cell);

    /// <summary>Danh sách file từ nội dung JSON {id,content,status} trong một ô.</summary>
    private bool TryGetSurveyFileItems(SurveyRequestFieldColumn col, string? raw, out List<SurveyAnswerFileItemDto> items)
        => SurveyRequestAnswerDisplay.TryGetSurveyFileItems(col, raw, out items);

    /// <summary>
    /// Overload that reads the raw answer from the row; both overloads use the shared display
    /// helper.
    /// </summary>
    private bool TryGetSurveyFileItems(SurveyRequestFieldColumn col, SurveyRequestListRow row, out List<SurveyAnswerFileItemDto> items)
        => SurveyRequestAnswerDisplay.TryGetSurveyFileItems(col, row, out items);

    /// <summary>
    /// Delegates to the shared helper; the upload variant below is the one used by the export.
    /// </summary>
    private string? ResolveSurveyFileUrl(string? content) => SurveyRequestAnswerDisplay.ResolveSurveyFileUrl(content);

    /// <summary>Trả URL đầy đủ cho route <c>/api/crm/uploads/{encodedId}</c>.</summary>
    private static string? ResolveSurveyCrmUploadUrl(string? content) => SurveyRequestAnswerDisplay.ResolveSurveyCrmUploadUrl(content);

    /// <summary>PNG/JPEG/GIF/WebP: hiển thị ảnh trên web.</summary>
    private static bool IsWebDisplayImage(SurveyAnswerFileItemDto f) => SurveyRequestAnswerDisplay.IsWebDisplayImage(f);
}
