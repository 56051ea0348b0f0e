/*
 * Renders the detail page for one payable account code from the route, with a localized page
 * title, a header linking back to the list, and a report list bound to the "PhaiTraChiTiet"
 * schema. On every parameter set, OnParametersSetAsync decodes the code, chooses the date range
 * from the tenKH, tuNgay and denNgay query values, and builds the fixed report parameters. It then
 * loads the schema. BuildRenderTree draws from that state: if an error was stored it shows an
 * alert in place of the report, and otherwise it shows the report once the schema is loaded. The
 * SoCT cells in the report link to edit pages chosen by each row's LoaiCT and ID1.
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
    [Route("/{MenuId}/PhaiTra/{MaKH}")]
    public class PhaiTraChiTietPage : ComponentBase
    {
        private const string DetailSchemaKey = "PhaiTraChiTiet";
        private const string HeaderIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M14,2H6C4.9,2,4.01,2.9,4.01,4L4,20c0,1.1,0.89,2,1.99,2H18c1.1,0,2-0.9,2-2V8L14,2z M15,12h-4v1h3c0.55,0,1,0.45,1,1v3 c0,0.55-0.45,1-1,1h-1v1h-2v-1H9v-2h4v-1h-3c-0.55,0-1-0.45-1-1v-3c0-0.55,0.45-1,1-1h1V9h2v1h2V12z M13,8V3.5L17.5,8H13z\"/></g>";
        private string _pageTitle = "";
        private string _headerTitle = "";
        private string? _schemaError;
        /// <summary>
        /// Initialized to the current month so a render before parameters are processed still has a
        /// valid range.
        /// </summary>
        private DateRange _dateRange = BuildDefaultMonthRange();
        private IReadOnlyDictionary<string, object?> _fixedParameters = new Dictionary<string, object?>();
        /// <summary>
        /// Stays at this default, or at the last value assigned, when the supplier code is blank,
        /// since the MenuId-based path is built only after that check.
        /// </summary>
        private string _backHref = "/congno/PhaiTra";
        private EntitySchema? _schema;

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

            // An error set here hides the report entirely, even if a schema was resolved on an
            // earlier parameter set.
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

            // Until ResolveEntitySchemaAsync completes, nothing below the header is drawn.
            if (_schema != null)
            {
                builder.OpenComponent<ReportList>(16);
                builder.AddComponentParameter(17, "EntityKey", DetailSchemaKey);
                builder.AddComponentParameter(18, "DateRange", _dateRange);
                builder.AddComponentParameter(19, "FixedParameters", _fixedParameters);
                builder.AddComponentParameter(20, "ShowRightPanel", false);
                builder.AddComponentParameter(21, "ShowAddChartButton", false);
                builder.AddComponentParameter(22, "ResolveCellHref", (Func<EntityRow, EntityColumn, string?>)ResolveDetailCellHref);
                builder.CloseComponent();
            }
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();

            // Unescaping and trimming first means an encoded or whitespace-only route value fails
            // the blank check below.
            var maKh = Uri.UnescapeDataString(MaKH ?? "").Trim();
            if (string.IsNullOrWhiteSpace(maKh))
            {
                _schemaError = "Supplier code is required.";
                return;
            }

            // MenuId is escaped so that special characters in it stay inside one path segment of
            // the back link.
            _backHref = "/" + Uri.EscapeDataString(MenuId) + "/PhaiTra";
            _dateRange = ParseDateRange(TuNgayQuery, DenNgayQuery) ?? BuildDefaultMonthRange();
            // The dictionary is case-insensitive. Besides the supplier code and the fixed "v" for
            // lang, this page also sends MaDa as an empty string to the report.
            _fixedParameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaKH"] = maKh,
                ["MaDa"] = "",
                ["lang"] = "v"
            };

            try
            {
                var schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(DetailSchemaKey);
                _schema = schema;
                // The tenKH query value, unescaped and trimmed, is preferred for display, and the
                // raw code is used when it is absent or blank.
                var tenKh = string.IsNullOrWhiteSpace(TenKhQuery)
                    ? maKh
                    : Uri.UnescapeDataString(TenKhQuery).Trim();
                // The schema's own title wins when it is not blank; otherwise the localized
                // "PhaiTraChiTiet_Title" resource is used.
                _headerTitle = string.IsNullOrWhiteSpace(schema.Title)
                    ? $"{L["PhaiTraChiTiet_Title"]}: {tenKh}"
                    : $"{schema.Title}: {tenKh}";
                _pageTitle = _headerTitle;
            }
            catch (Exception ex)
            {
                // The exception message is stored as the error and becomes the alert text on the
                // next render.
                _schemaError = ex.Message;
            }
        }

        private string? ResolveDetailCellHref(EntityRow row, EntityColumn column)
        {
            // Every column other than SoCT gets no link; the column name is compared without
            // regard to case.
            if (!string.Equals(column.Name, "SoCT", StringComparison.OrdinalIgnoreCase))
                return null;

            // A missing or blank ID1 returns null, so the cell renders without a link.
            var id = row.GetValue("ID1", "").Trim();
            if (string.IsNullOrWhiteSpace(id))
                return null;

            return LoaiCtEntityResolver.TryBuildEditPath(row.GetValue("LoaiCT", ""), id);
        }

        private static DateRange? ParseDateRange(string? fromText, string? toText)
        {
            // A blank bound on either side makes the caller use the current month instead.
            if (string.IsNullOrWhiteSpace(fromText) || string.IsNullOrWhiteSpace(toText))
                return null;

            if (!TryParseReportDate(fromText, out var fromDate) || !TryParseReportDate(toText, out var toDate))
                return null;

            return new DateRange(fromDate, toDate);
        }

        private static bool TryParseReportDate(string text, out DateTime date)
        {
            // TryParseExact checks the formats in listed order against the trimmed text, so
            // MM/dd/yyyy wins over dd/MM/yyyy whenever both fit. The culture-dependent TryParse
            // runs only when no exact format matches.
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
            // The result is the first of the current month through its last day; for a 31-day
            // month, the first of the next month minus one day lands on day 31.
            var end = start.AddMonths(1).AddDays(-1);
            return new DateRange(start, end);
        }
    }
}
