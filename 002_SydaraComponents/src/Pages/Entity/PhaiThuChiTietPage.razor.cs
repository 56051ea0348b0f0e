/*
 * Renders the detail page for one receivable account code taken from the route, as a page title, a
 * header with a back link, and a report list bound to the "PhaiThuChiTiet" schema.
 * OnParametersSetAsync runs first and fills the shared fields: the decoded code, the date range
 * from the query, the fixed report parameters, the resolved schema and the titles. BuildRenderTree
 * then reads those fields. An error stored during parameter handling replaces the report with an
 * alert. Each row's SoCT cell links to an edit page built from that row's LoaiCT and ID1 values.
 */
using Sydara.Components.Shared;
using Sydara.Components.Views.ReportView;
using Sydara.Drilldown;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Pages.Entity
{
    [Authorize]
    [Route("/{MenuId}/PhaiThu/{MaKH}")]
    public class PhaiThuChiTietPage : ComponentBase
    {
        private const string DetailSchemaKey = "PhaiThuChiTiet";
        private const string HeaderIcon = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H3v3c0,1.66,1.34,3,3,3h12c1.66,0,3-1.34,3-3V2 L19.5,3.5z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-3H8V5h11V19z\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"7\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"7\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"10\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"10\"/></g>";
        /// <summary>
        /// Both titles stay empty until a schema resolves, so on the error path the browser title
        /// is just " - " followed by the application title.
        /// </summary>
        private string _pageTitle = "";
        private string _headerTitle = "";
        private string? _schemaError;
        /// <summary>
        /// Starts as the current calendar month so the field is never unset; OnParametersSetAsync
        /// replaces it on each parameter set that passes the code check.
        /// </summary>
        private DateRange _dateRange = BuildDefaultMonthRange();
        private IReadOnlyDictionary<string, object?> _fixedParameters = new Dictionary<string, object?>();
        /// <summary>
        /// Used as the back link whenever parameter handling returns early, because the
        /// MenuId-based link is only assigned after the code check passes.
        /// </summary>
        private string _backHref = "/congno/PhaiThu";
        private EntitySchema? _schema;

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        [Inject]
        private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;

        [Inject]
        private IStringLocalizer<SharedResource> L { get; set; } = default!;

        [Parameter]
        public string MenuId { get; set; } = "";

        [Parameter]
        public string MaKH { get; set; } = "";

        [SupplyParameterFromQuery(Name = "tuNgay")]
        public string? TuNgayQuery { get; set; }

        [SupplyParameterFromQuery(Name = "denNgay")]
        public string? DenNgayQuery { get; set; }

        [SupplyParameterFromQuery(Name = "tenKH")]
        public string? TenKhQuery { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers 0 to 22 are fixed literals so Blazor's diff can match frames
            // between renders; the error branch and the report branch use separate ranges so the
            // two never collide.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(2, _pageTitle);
                titleBuilder.AddContent(3, " - ");
                titleBuilder.AddContent(4, L["AppTitle"].Value);
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n\r\n");

            builder.OpenComponent<PageHeader>(6);
            builder.AddComponentParameter(7, "Title", _headerTitle);
            builder.AddComponentParameter(8, "Icon", HeaderIcon);
            builder.AddComponentParameter(9, "BackHref", _backHref);
            builder.CloseComponent();

            // The alert takes precedence over the report, and the early return keeps a schema
            // loaded on an earlier parameter set from still being shown beside the error.
            if (!string.IsNullOrWhiteSpace(_schemaError))
            {
                builder.OpenComponent<MudAlert>(10);
                builder.AddComponentParameter(11, "Severity", Severity.Error);
                builder.AddComponentParameter(12, "Dense", true);
                builder.AddComponentParameter(13, "Class", "mb-4");
                builder.AddAttribute(14, "ChildContent", (RenderFragment)(alertBuilder =>
                {
                    alertBuilder.AddContent(15, _schemaError);
                }));
                builder.CloseComponent();
                return;
            }

            if (_schema != null)
            {
                builder.OpenComponent<ReportList>(16);
                builder.AddComponentParameter(17, "EntityKey", DetailSchemaKey);
                builder.AddComponentParameter(18, "DateRange", _dateRange);
                builder.AddComponentParameter(19, "FixedParameters", _fixedParameters);
                builder.AddComponentParameter(20, "ShowRightPanel", false);
                builder.AddComponentParameter(21, "ShowAddChartButton", false);
                // The method group is passed so the report asks this page for a link on every
                // cell; a null result leaves that cell as plain text.
                builder.AddComponentParameter(22, "ResolveCellHref", (Func<EntityRow, EntityColumn, string?>)ResolveDetailCellHref);
                builder.CloseComponent();
            }
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();

            // The route value is unescaped and trimmed before use, so a value made only of spaces
            // or an encoded blank counts as missing.
            var maKh = Uri.UnescapeDataString(MaKH ?? "").Trim();
            if (string.IsNullOrWhiteSpace(maKh))
            {
                _schemaError = "Customer code is required.";
                return;
            }

            _backHref = "/" + Uri.EscapeDataString(MenuId) + "/PhaiThu";
            // Both query dates must be present and parse, otherwise the whole range falls back to
            // the current month; a single valid bound is discarded.
            _dateRange = ParseDateRange(TuNgayQuery, DenNgayQuery) ?? BuildDefaultMonthRange();
            // Keys are matched case-insensitively, so the report can look up "makh" or "MaKH" and
            // get the same value; "lang" is always fixed to "v".
            _fixedParameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaKH"] = maKh,
                ["lang"] = "v"
            };

            try
            {
                var schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(DetailSchemaKey);
                _schema = schema;
                // The display name comes from the tenKH query value when it is given. Otherwise
                // the code itself is shown, so the header never ends in an empty name.
                var tenKh = string.IsNullOrWhiteSpace(TenKhQuery)
                    ? maKh
                    : Uri.UnescapeDataString(TenKhQuery).Trim();
                // A schema title that is not blank takes priority over the localized
                // "PhaiThuChiTiet_Title" resource.
                _headerTitle = string.IsNullOrWhiteSpace(schema.Title)
                    ? $"{L["PhaiThuChiTiet_Title"]}: {tenKh}"
                    : $"{schema.Title}: {tenKh}";
                _pageTitle = _headerTitle;
            }
            catch (Exception ex)
            {
                // Any failure while resolving the schema or building the titles becomes the alert
                // text. _schema is assigned before the titles are built, so it can already be set
                // when the error is recorded.
                _schemaError = ex.Message;
            }
        }

        private string? ResolveDetailCellHref(EntityRow row, EntityColumn column)
        {
            // Only the SoCT column gets a link, and the name comparison ignores case.
            if (!string.Equals(column.Name, "SoCT", StringComparison.OrdinalIgnoreCase))
                return null;

            // Rows without an ID1 value produce no link rather than a link with an empty id.
            var id = row.GetValue("ID1", "").Trim();
            if (string.IsNullOrWhiteSpace(id))
                return null;

            return LoaiCtEntityResolver.TryBuildEditPath(row.GetValue("LoaiCT", ""), id);
        }

        private static DateRange? ParseDateRange(string? fromText, string? toText)
        {
            if (string.IsNullOrWhiteSpace(fromText) || string.IsNullOrWhiteSpace(toText))
                return null;

            // Each bound is parsed on its own. A from date later than the to date is passed
            // through unchanged.
            if (!TryParseReportDate(fromText, out var fromDate) || !TryParseReportDate(toText, out var toDate))
                return null;

            return new DateRange(fromDate, toDate);
        }

        private static bool TryParseReportDate(string text, out DateTime date)
        {
            // The exact formats are tried in order, so an ambiguous value such as 03/04 plus a
            // year matches MM/dd/yyyy first and is read as month 3, day 4. When none of them
            // match, DateTime.TryParse with the current culture is the fallback.
            var formats = new[] { "MM/dd/yyyy", "dd/MM/yyyy", "yyyy-MM-dd" };
            return DateTime.TryParseExact(
                       text.Trim(),
                       formats,
                       System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.None,
                       out date)
                || DateTime.TryParse(text, out date);
        }

        private static DateRange BuildDefaultMonthRange()
        {
            var today = DateTime.Today;
            var start = new DateTime(today.Year, today.Month, 1);
            // Going to the first day of the next month and stepping back one day gives the month's
            // last day whatever its length, for example day 28 or 29 for February. Both ends carry
            // a midnight time part.
            var end = start.AddMonths(1).AddDays(-1);
            return new DateRange(start, end);
        }
    }
}
