/*
 * Builds a page for printing product labels from a chosen price list, with the whole UI produced
 * in code instead of markup. At start-up the page loads the price-list options. The Load button
 * then fills _rows with each product's code, name and price, and selects all of them. The user can
 * filter and tick rows and set the page and label sizes. Those settings are applied to a PDF
 * template that TemplatePdfRenderer turns into bytes. The bytes are previewed in an iframe through
 * JS interop and can be printed, downloaded or exported. _selectedMaHang, _lastPdfBytes and the
 * busy flags tie these steps together.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Sydara.Initialize;
using Sydara.Prints;
using Sydara.Resources;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using MudBlazor;

namespace Sydara.Components.Pages.HangHoa;

/// <summary>
/// The page needs an authorized user and is reached at this route. It derives from ComponentBase
/// and writes its own BuildRenderTree, so there is no Razor markup behind it.
/// </summary>
[Authorize]
[Route("/dm/hanghoa-barcode-labels")]
public class HangHoaBarcodeLabelsPage : ComponentBase
{
    /// <summary>
    /// The icon constants hold inner SVG markup, which MudBlazor icon parameters accept as plain
    /// strings. They are passed straight to StartIcon, Icon or AdornmentIcon.
    /// </summary>
    private const string QrCodeIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M3,11h8V3H3V11z M5,5h4v4H5V5z\"/><path d=\"M3,21h8v-8H3V21z M5,15h4v4H5V15z\"/><path d=\"M13,3v8h8V3H13z M19,9h-4V5h4V9z\"/><rect height=\"2\" width=\"2\" x=\"19\" y=\"19\"/><rect height=\"2\" width=\"2\" x=\"13\" y=\"13\"/><rect height=\"2\" width=\"2\" x=\"15\" y=\"15\"/><rect height=\"2\" width=\"2\" x=\"13\" y=\"17\"/><rect height=\"2\" width=\"2\" x=\"15\" y=\"19\"/><rect height=\"2\" width=\"2\" x=\"17\" y=\"17\"/><rect height=\"2\" width=\"2\" x=\"17\" y=\"13\"/><rect height=\"2\" width=\"2\" x=\"19\" y=\"15\"/></g></g>";
    private const string LoadIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M21,8H3V4h18V8z M21,10H3v4h18V10z M21,16H3v4h18V16z\"/>";
    private const string PdfIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v2H7.5V7H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2.5V7H15c.83 0 1.5.67 1.5 1.5v3zm4-3H19v1h1.5V11H19v2h-1.5V7h3v1.5zM9 9.5h1v-1H9v1zM4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6zm10 5.5h1v-3h-1v3z\"/>";
    private const string DownloadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z\"/>";
    private const string CancelIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm5 13.59L15.59 17 12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59z\"/>";
    private const string PrintIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v6h4v4h12v-4h4v-6c0-1.66-1.34-3-3-3zm-3 11H8v-5h8v5zm3-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-1-9H6v4h12V3z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    /// <summary>
    /// These are the price-list choices for the toolbar select. They are filled by
    /// LoadBangGiaAndDefaultAsync and stay empty if that load fails.
    /// </summary>
    private List<BangGiaRow> _bangGiaOptions = [];
    /// <summary>
    /// This is the full set of loaded products. LoadRowsAsync replaces it as a whole on success and
    /// empties it on failure. FilteredRows and the selection both read from it.
    /// </summary>
    private List<HangHoaBarcodeRow> _rows = [];
    /// <summary>
    /// Selection is keyed by product code and ignores case, so "a1" and "A1" count as one entry.
    /// Because it lives apart from _rows, changing the search filter does not drop ticks on rows
    /// that are hidden.
    /// </summary>
    private HashSet<string> _selectedMaHang = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is the table search text. A blank or whitespace value means no filtering.
    /// </summary>
    private string _tableSearch = "";


    /// <summary>
    /// This is bound to the price-list select. It is trimmed before it is sent to the repository,
    /// and a blank value stops LoadRowsAsync with a warning.
    /// </summary>
    private string? _selectedMaBG;
    /// <summary>
    /// The id is unique to each component instance ("N" gives 32 hex digits without hyphens). That
    /// lets the JS calls find this page's iframe even when another instance is on screen.
    /// </summary>
    private readonly string _iframeId = $"hanghoa-barcode-pdf-{Guid.NewGuid():N}";

    /// <summary>
    /// This is true while LoadRowsAsync runs. It shows the indeterminate bar and disables the Load
    /// button.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// It starts true, so the price-list select and the Load button stay disabled until the first
    /// list load has finished or failed.
    /// </summary>
    private bool _loadingLists = true;
    /// <summary>
    /// This covers both the preview build and the export. While it is set, every PDF-related button
    /// is disabled.
    /// </summary>
    private bool _busyPdf;
    private string? _error;
    /// <summary>
    /// These are the bytes of the last preview. Print and download read them. A reload of rows sets
    /// them to null, which disables those two buttons until a new preview is built.
    /// </summary>
    private byte[]? _lastPdfBytes;
    /// <summary>
    /// This is the handshake between RefreshPdfPreviewAsync and OnAfterRenderAsync. The bytes are
    /// pushed to the iframe only after a render, once the iframe element exists in the DOM.
    /// </summary>
    private bool _shouldUpdateIframe;
    /// <summary>
    /// This is set after the first host-script check succeeds, and later checks are then skipped.
    /// </summary>
    private bool _jsInteropVerified;

    /// <summary>
    /// This is the table's current page index. It is kept here so that GetCurrentPageRows can
    /// rebuild exactly the page the table shows.
    /// </summary>
    private int _currentGridPage;
    /// <summary>
    /// The starting value of 20 is one of the pager's options (10, 20, 50, 100).
    /// </summary>
    private int _rowsPerPage = 20;

    /// <summary>
    /// The label settings hold the raw values from the UI fields. ApplyLocalizedPdfTemplate clamps
    /// them again when it copies them into the template.
    /// </summary>
    private int _labelColumns = 3;
    private decimal _labelWidthMm = 65m;
    private decimal _labelHeightMm = 30m;
    private decimal _barcodeHeightMm = 11m;
    private bool _labelUseQr;

    /// <summary>
    /// The default key matches the 100 x 50 preset below, and the width and height defaults repeat
    /// that preset's numbers. As a result, the fields agree with the selected preset before the
    /// user changes anything.
    /// </summary>
    private string _pageSizePreset = "barcode-100x50";
    private decimal _pageWidthMm = 100m;
    private decimal _pageHeightMm = 50m;

    /// <summary>
    /// This is the export state shown in the progress panel. _exportCts belongs to the export that
    /// is running; it is cancelled by the Cancel button and disposed in the export's finally block.
    /// </summary>
    private bool _exportingPdf;
    private int _exportProgressPercent;
    private string _exportStatusText = "";
    private CancellationTokenSource? _exportCts;

    /// <summary>
    /// The "custom" entry's 0 x 0 size is never copied into the page fields, because
    /// OnPageSizePresetChanged returns before the lookup for that key.
    /// </summary>
    private readonly List<PageSizePresetOption> _pageSizePresets =
    [
        new("barcode-50x30", "Barcode 50 x 30 mm", 50m, 30m),
        new("barcode-75x50", "Barcode 75 x 50 mm", 75m, 50m),
        new("barcode-100x50", "Barcode 100 x 50 mm", 100m, 50m),
        new("barcode-125x75", "Barcode 125 x 75 mm", 125m, 75m),
        new("a4", "A4 210 x 297 mm", 210m, 297m),
        new("custom", "Custom", 0m, 0m)
    ];
    private bool _isCustomPageSize => string.Equals(_pageSizePreset, "custom", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is false when nothing matches the filter, so the header checkbox shows unticked on an
    /// empty table. For example, with 3 matched rows that are all selected it is true, and with one
    /// of them unticked it is false.
    /// </summary>
    private bool _allFilteredRowsSelected =>
        FilteredRows.Count > 0 && FilteredRows.All(x => _selectedMaHang.Contains(x.MaHang));

    /// <summary>
    /// This keeps the order of _rows. It counts selected rows even when the filter hides them, and
    /// it decides whether the Refresh PDF button is enabled.
    /// </summary>
    private List<HangHoaBarcodeRow> SelectedRows =>
        _rows.Where(x => _selectedMaHang.Contains(x.MaHang)).ToList();

    /// <summary>
    /// This is recomputed on every access. A blank search returns the _rows list itself; otherwise
    /// a new list is built of rows whose code or name contains the text, ignoring case. For
    /// example, "ab" matches code "XAB01" and also a name containing "Tab".
    /// </summary>
    private List<HangHoaBarcodeRow> FilteredRows
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_tableSearch))
                return _rows;

            return _rows
                .Where(x =>
                    x.MaHang.Contains(_tableSearch, StringComparison.OrdinalIgnoreCase)
                    || x.TenHang_V.Contains(_tableSearch, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }

    /// <summary>
    /// The injected services supply snackbar messages, JS interop for the iframe, printing and
    /// downloads, the database handle passed to the repository, and localized text.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// The page is laid out top to bottom: title, header, toolbar, an export progress panel, an
    /// error alert, a loading bar, then the grid. Each conditional block uses its own sequence
    /// range (20s, 40s, 50s), so the diff stays stable when the block appears or disappears.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["HangHoaBarcode_PageTitle"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<Sydara.Components.Shared.PageHeader>(3);
        builder.AddComponentParameter(4, "Title", L["HangHoaBarcode_PageTitle"].Value);
        builder.AddComponentParameter(5, "Subtitle", L["HangHoaBarcode_Subtitle"].Value);
        builder.AddComponentParameter(6, "Icon", QrCodeIcon);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(10);
        builder.AddComponentParameter(11, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(12, "Elevation", 1);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)RenderToolbar);
        builder.CloseComponent();

        // The progress panel shows only while an export runs. It reads _exportStatusText and
        // _exportProgressPercent, which BuildPdfBytesAsync updates and then re-renders through
        // InvokeAsync(StateHasChanged).
        if (_exportingPdf)
        {
            builder.OpenComponent<MudPaper>(20);
            builder.AddComponentParameter(21, "Class", "pa-3 mb-3");
            builder.AddComponentParameter(22, "Elevation", 1);
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(progress =>
            {
                progress.OpenComponent<MudText>(24);
                progress.AddComponentParameter(25, "Typo", Typo.body2);
                progress.AddComponentParameter(26, "Class", "mb-1");
                progress.AddAttribute(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, _exportStatusText)));
                progress.CloseComponent();

                progress.OpenComponent<MudProgressLinear>(29);
                progress.AddComponentParameter(30, "Value", (double)_exportProgressPercent);
                progress.AddComponentParameter(31, "Color", Color.Info);
                progress.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Errors from loading the lists or the rows land in _error, which is shown here. PDF
        // errors go to the snackbar instead.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(40);
            builder.AddComponentParameter(41, "Severity", Severity.Error);
            builder.AddComponentParameter(42, "Dense", true);
            builder.AddComponentParameter(43, "Class", "mb-3");
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(alert => alert.AddContent(45, _error)));
            builder.CloseComponent();
        }

        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(50);
            builder.AddComponentParameter(51, "Indeterminate", true);
            builder.AddComponentParameter(52, "Class", "mb-3");
            builder.CloseComponent();
        }

        // On large screens the table takes 4 of 12 columns and the preview takes 8; on small
        // screens each takes the full width. The fixed height lets both panels scroll inside the
        // viewport.
        builder.OpenComponent<MudGrid>(60);
        builder.AddComponentParameter(61, "Class", "mb-4");
        builder.AddComponentParameter(62, "Style", "height:calc(100vh - 260px); min-height:520px;");
        builder.AddAttribute(63, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(64);
            grid.AddComponentParameter(65, "xs", 12);
            grid.AddComponentParameter(66, "lg", 4);
            grid.AddComponentParameter(67, "Style", "display:flex; min-height:0;");
            grid.AddAttribute(68, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(69);
                item.AddComponentParameter(70, "Elevation", 1);
                item.AddComponentParameter(71, "Class", "pa-2");
                item.AddComponentParameter(72, "Style", "flex:1 1 auto; min-height:0; display:flex; flex-direction:column;");
                item.AddAttribute(73, "ChildContent", (RenderFragment)RenderTablePanel);
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(74);
            grid.AddComponentParameter(75, "xs", 12);
            grid.AddComponentParameter(76, "lg", 8);
            grid.AddComponentParameter(77, "Style", "display:flex; min-height:0; flex-direction:column;");
            grid.AddAttribute(78, "ChildContent", (RenderFragment)RenderPreviewPanel);
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(outer =>
        {
            outer.OpenComponent<MudStack>(3);
            outer.AddComponentParameter(4, "Row", true);
            outer.AddComponentParameter(5, "Spacing", 2);
            outer.AddComponentParameter(6, "AlignItems", (AlignItems?)AlignItems.End);
            outer.AddComponentParameter(7, "Style", "flex-wrap:wrap;");
            outer.AddAttribute(8, "ChildContent", (RenderFragment)RenderToolbarItems);
            outer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderToolbarItems(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Label", L["HangHoaBarcode_Label_PriceList"].Value);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Style", "min-width:280px; max-width:420px;");
        builder.AddComponentParameter(5, "Dense", true);
        builder.AddComponentParameter(6, "Disabled", _loadingLists);
        builder.AddComponentParameter(7, "Value", _selectedMaBG);
        // Choosing a price list only stores its code. Rows are not reloaded until the Load button
        // is pressed.
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _selectedMaBG = value));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(items =>
        {
            // Each option shows as "code — name" and carries the code as its value.
            foreach (var bg in _bangGiaOptions)
            {
                items.OpenComponent<MudSelectItem<string>>(10);
                items.AddComponentParameter(11, "Value", bg.MaBG);
                items.AddAttribute(12, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(13, bg.MaBG);
                    text.AddContent(14, " — ");
                    text.AddContent(15, bg.TenBG_V);
                }));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(20);
        builder.AddComponentParameter(21, "Variant", Variant.Filled);
        builder.AddComponentParameter(22, "Color", Color.Primary);
        builder.AddComponentParameter(23, "StartIcon", LoadIcon);
        builder.AddComponentParameter(24, "Disabled", _loading || _loadingLists);
        builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadRowsAsync));
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, L["HangHoaBarcode_Button_Load"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(30);
        builder.AddComponentParameter(31, "Variant", Variant.Outlined);
        builder.AddComponentParameter(32, "Color", Color.Secondary);
        builder.AddComponentParameter(33, "StartIcon", PdfIcon);
        // This button is enabled when any row is selected, even one on another grid page.
        // RefreshPdfPreviewAsync checks the current page itself and reports when that page has
        // nothing selected.
        builder.AddComponentParameter(34, "Disabled", _busyPdf || SelectedRows.Count == 0);
        builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPdfPreviewAsync));
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, L["HangHoaBarcode_Button_RefreshPdf"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(40);
        builder.AddComponentParameter(41, "Variant", Variant.Outlined);
        builder.AddComponentParameter(42, "Color", Color.Info);
        builder.AddComponentParameter(43, "StartIcon", DownloadIcon);
        // Export depends on the number of matched rows, not on the selection, because
        // ExportFilteredPdfAsync exports every filtered row.
        builder.AddComponentParameter(44, "Disabled", _busyPdf || _exportingPdf || FilteredRows.Count == 0);
        builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportFilteredPdfAsync));
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(text => text.AddContent(47, "Export matched PDF")));
        builder.CloseComponent();

        // The Cancel button appears only during an export. It cancels the token that
        // BuildPdfBytesAsync checks.
        if (_exportingPdf)
        {
            builder.OpenComponent<MudButton>(50);
            builder.AddComponentParameter(51, "Variant", Variant.Text);
            builder.AddComponentParameter(52, "Color", Color.Error);
            builder.AddComponentParameter(53, "StartIcon", CancelIcon);
            builder.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelExportPdf));
            builder.AddAttribute(55, "ChildContent", (RenderFragment)(text => text.AddContent(56, "Cancel export")));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTooltip>(60);
        builder.AddComponentParameter(61, "Text", L["Shared_Button_Print"].Value);
        builder.AddAttribute(62, "ChildContent", (RenderFragment)(tooltip =>
        {
            tooltip.OpenComponent<MudIconButton>(63);
            tooltip.AddComponentParameter(64, "Icon", PrintIcon);
            tooltip.AddComponentParameter(65, "Color", Color.Default);
            // Print and download stay disabled until a preview has produced bytes.
            tooltip.AddComponentParameter(66, "Disabled", _busyPdf || _lastPdfBytes == null);
            tooltip.AddComponentParameter(67, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
            tooltip.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTooltip>(70);
        builder.AddComponentParameter(71, "Text", L["PdfPreview_Download"].Value);
        builder.AddAttribute(72, "ChildContent", (RenderFragment)(tooltip =>
        {
            tooltip.OpenComponent<MudIconButton>(73);
            tooltip.AddComponentParameter(74, "Icon", DownloadIcon);
            tooltip.AddComponentParameter(75, "Color", Color.Default);
            tooltip.AddComponentParameter(76, "Disabled", _busyPdf || _lastPdfBytes == null);
            tooltip.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAsync));
            tooltip.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// When rows are loaded, this draws the search bar, a counter and the table. When none are
    /// loaded, it shows the empty message and returns before building the table.
    /// </summary>
    private void RenderTablePanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, L["HangHoaBarcode_Section_PreviewTable"].Value)));
        builder.CloseComponent();

        if (_rows.Count > 0)
        {
            builder.OpenComponent<MudStack>(10);
            builder.AddComponentParameter(11, "Row", true);
            builder.AddComponentParameter(12, "Spacing", 2);
            builder.AddComponentParameter(13, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(14, "Class", "mb-2");
            builder.AddComponentParameter(15, "Style", "flex-wrap:wrap;");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)RenderTableFilter);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(20);
            builder.AddComponentParameter(21, "Typo", Typo.caption);
            builder.AddComponentParameter(22, "Class", "mb-2");
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(text =>
                text.AddContent(24, $"{_selectedMaHang.Count}/{FilteredRows.Count} ({_rows.Count} {L["Shared_Total"].Value})")));
            builder.CloseComponent();
        }

        if (_rows.Count == 0)
        {
            builder.OpenComponent<MudText>(30);
            builder.AddComponentParameter(31, "Typo", Typo.body2);
            builder.AddComponentParameter(32, "Color", Color.Secondary);
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, L["HangHoaBarcode_EmptyTable"].Value)));
            builder.CloseComponent();
            return;
        }

        // The table gets FilteredRows. RowsPerPage and CurrentPage are two-way bound to fields, so
        // GetCurrentPageRows can rebuild the same page slice for the preview.
        builder.OpenComponent<MudTable<HangHoaBarcodeRow>>(40);
        builder.AddComponentParameter(41, "Items", FilteredRows);
        builder.AddComponentParameter(42, "Dense", true);
        builder.AddComponentParameter(43, "Hover", true);
        builder.AddComponentParameter(44, "Striped", true);
        builder.AddComponentParameter(45, "FixedHeader", true);
        builder.AddComponentParameter(46, "FixedFooter", true);
        builder.AddComponentParameter(47, "Height", "calc(100vh - 420px)");
        builder.AddComponentParameter(48, "RowsPerPage", _rowsPerPage);
        builder.AddComponentParameter(48, "RowsPerPageChanged", EventCallback.Factory.Create<int>(this, OnRowsPerPageChanged));
        builder.AddComponentParameter(49, "CurrentPage", _currentGridPage);
        builder.AddComponentParameter(50, "CurrentPageChanged", EventCallback.Factory.Create<int>(this, value => _currentGridPage = value));
        builder.AddAttribute(51, "HeaderContent", (RenderFragment)RenderTableHeader);
        // The row template is a lambda, so each row's cells are rendered by RenderTableRow with
        // that row in hand.
        builder.AddAttribute(52, "RowTemplate", (RenderFragment<HangHoaBarcodeRow>)(row => cells => RenderTableRow(cells, row)));
        builder.AddAttribute(53, "PagerContent", (RenderFragment)RenderTablePager);
        builder.CloseComponent();
    }

    /// <summary>
    /// Typing updates _tableSearch, and the next render recomputes FilteredRows. Select All adds
    /// every matched row, while Clear empties the whole selection, including rows hidden by the
    /// filter.
    /// </summary>
    private void RenderTableFilter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", L["Shared_Search"].Value);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Adornment", Adornment.Start);
        builder.AddComponentParameter(5, "AdornmentIcon", SearchIcon);
        builder.AddComponentParameter(6, "Style", "min-width:280px; max-width:420px;");
        builder.AddComponentParameter(7, "Value", _tableSearch);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _tableSearch = value));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(10);
        builder.AddComponentParameter(11, "Variant", Variant.Text);
        builder.AddComponentParameter(12, "Color", Color.Primary);
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAllFilteredRows));
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(15, L["Shared_SelectAll"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(20);
        builder.AddComponentParameter(21, "Variant", Variant.Text);
        builder.AddComponentParameter(22, "Color", Color.Default);
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAllSelections));
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, L["Shared_Clear"].Value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The header checkbox shows whether every matched row is ticked. Toggling it adds or removes
    /// only the matched rows and leaves hidden selections untouched.
    /// </summary>
    private void RenderTableHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Style", "width:52px;");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudCheckBox<bool>>(3);
            cell.AddComponentParameter(4, "Size", Size.Small);
            cell.AddComponentParameter(5, "Value", _allFilteredRowsSelected);
            cell.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool>(this, ToggleSelectAllFilteredRows));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(cell => cell.AddContent(12, L["HangHoaBarcode_Col_MaHang"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(20);
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(cell => cell.AddContent(22, L["HangHoaBarcode_Col_TenHang"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(30);
        builder.AddComponentParameter(31, "Class", "text-end");
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(cell => cell.AddContent(33, L["HangHoaBarcode_Col_GiaBan"].Value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each checkbox callback captures its own row, so ticking it adds or removes that row's code
    /// in _selectedMaHang.
    /// </summary>
    private void RenderTableRow(RenderTreeBuilder builder, HangHoaBarcodeRow row)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudCheckBox<bool>>(2);
            cell.AddComponentParameter(3, "Size", Size.Small);
            cell.AddComponentParameter(4, "Value", IsRowSelected(row));
            cell.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => ToggleRowSelection(row, value)));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(10);
        builder.AddComponentParameter(11, "DataLabel", L["HangHoaBarcode_Col_MaHang"].Value);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(cell => cell.AddContent(13, row.MaHang)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(20);
        builder.AddComponentParameter(21, "DataLabel", L["HangHoaBarcode_Col_TenHang"].Value);
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(cell => cell.AddContent(23, row.TenHang_V)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(30);
        builder.AddComponentParameter(31, "DataLabel", L["HangHoaBarcode_Col_GiaBan"].Value);
        builder.AddComponentParameter(32, "Class", "text-end");
        // The price cell uses FormatMoney, so it follows the user's culture with no decimals. The
        // PDF receives the invariant price string instead.
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(cell => cell.AddContent(34, FormatMoney(row.GiaBan))));
        builder.CloseComponent();
    }

    /// <summary>
    /// These sizes are the choices offered by the pager; a change is routed through
    /// OnRowsPerPageChanged.
    /// </summary>
    private void RenderTablePager(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTablePager>(0);
        builder.AddComponentParameter(1, "PageSizeOptions", new[] { 10, 20, 50, 100 });
        builder.CloseComponent();
    }

    /// <summary>
    /// The settings row sits above a dark frame that holds the preview iframe. Blazor never sets
    /// the iframe's source; SetIframeAsync fills it through JS after a render.
    /// </summary>
    private void RenderPreviewPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.End);
        builder.AddComponentParameter(4, "Style", "flex-wrap:wrap;");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderLabelSettings);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(10);
        builder.AddComponentParameter(11, "Elevation", 1);
        builder.AddComponentParameter(12, "Class", "pa-2");
        builder.AddComponentParameter(13, "Style", "flex:1 1 auto; min-height:0; display:flex; flex-direction:column;");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(15);
            paper.AddComponentParameter(16, "Typo", Typo.subtitle2);
            paper.AddComponentParameter(17, "Class", "mb-2");
            paper.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, L["HangHoaBarcode_Section_PdfPreview"].Value)));
            paper.CloseComponent();

            if (_busyPdf)
            {
                paper.OpenComponent<MudProgressLinear>(20);
                paper.AddComponentParameter(21, "Indeterminate", true);
                paper.AddComponentParameter(22, "Class", "mb-2");
                paper.CloseComponent();
            }

            paper.OpenElement(30, "div");
            paper.AddAttribute(31, "style", "flex:1 1 auto; min-height:0; border-radius:4px; overflow:hidden; background:#525659;");
            paper.OpenElement(32, "iframe");
            paper.AddAttribute(33, "id", _iframeId);
            paper.AddAttribute(34, "style", "width:100%; height:100%; border:none; display:block; min-height:360px;");
            paper.AddAttribute(35, "title", "PDF");
            paper.CloseElement();
            paper.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// These controls edit the page-size preset, the page size, the labels per row, the label and
    /// barcode heights, and the QR switch. Nothing is rebuilt until the preview or export is run
    /// again.
    /// </summary>
    private void RenderLabelSettings(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Value", _pageSizePreset);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, OnPageSizePresetChanged));
        builder.AddComponentParameter(3, "Label", "Page size preset");
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "Dense", true);
        builder.AddComponentParameter(7, "Style", "width:220px;");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var preset in _pageSizePresets)
            {
                items.OpenComponent<MudSelectItem<string>>(9);
                items.AddComponentParameter(10, "Value", preset.Key);
                items.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, preset.Label)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // The page width and height fields stay disabled unless the preset is "custom". Picking a
        // fixed preset overwrites them with that preset's size.
        RenderMmField(builder, 20, "Page width (mm)", _pageWidthMm, value => _pageWidthMm = value, 40m, 300m, "width:160px;", !_isCustomPageSize);
        RenderMmField(builder, 21, "Page height (mm)", _pageHeightMm, value => _pageHeightMm = value, 40m, 500m, "width:160px;", !_isCustomPageSize);

        builder.OpenComponent<MudSelect<int>>(30);
        builder.AddComponentParameter(31, "Label", "Tags/row");
        builder.AddComponentParameter(32, "Variant", Variant.Outlined);
        builder.AddComponentParameter(33, "Margin", Margin.Dense);
        builder.AddComponentParameter(34, "Dense", true);
        builder.AddComponentParameter(35, "Style", "width:120px;");
        builder.AddComponentParameter(36, "Value", _labelColumns);
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _labelColumns = value));
        builder.AddAttribute(38, "ChildContent", (RenderFragment)(items =>
        {
            // The select offers 2, 3 or 4 labels per row. The template clamp to 1–6 allows a wider
            // range than the UI can produce.
            foreach (var columns in new[] { 2, 3, 4 })
            {
                items.OpenComponent<MudSelectItem<int>>(39);
                items.AddComponentParameter(40, "Value", columns);
                items.AddAttribute(41, "ChildContent", (RenderFragment)(text => text.AddContent(42, columns.ToString(CultureInfo.InvariantCulture))));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        RenderMmField(builder, 50, "Tag width (mm)", _labelWidthMm, value => _labelWidthMm = value, 30m, 120m, "width:150px;");
        RenderMmField(builder, 51, "Tag height (mm)", _labelHeightMm, value => _labelHeightMm = value, 20m, 80m, "width:150px;");
        RenderMmField(builder, 52, "Barcode height (mm)", _barcodeHeightMm, value => _barcodeHeightMm = value, 6m, 30m, "width:170px;");

        builder.OpenComponent<MudSwitch<bool>>(60);
        builder.AddComponentParameter(61, "Color", Color.Primary);
        builder.AddComponentParameter(62, "Label", "Print as QR code");
        builder.AddComponentParameter(63, "Class", "mt-1");
        builder.AddComponentParameter(64, "Value", _labelUseQr);
        builder.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _labelUseQr = value));
        builder.CloseComponent();
    }

    /// <summary>
    /// OpenRegion gives each call its own sequence space, so the inner numbers 0–10 can repeat
    /// across calls without clashing. The caller's sequence (20, 21, 50, 51, 52) places each region
    /// in the parent. The min and max values only guide the numeric field; the template applies its
    /// own clamps later.
    /// </summary>
    private void RenderMmField(RenderTreeBuilder builder, int sequence, string label, decimal value, Action<decimal> setValue, decimal min, decimal max, string style, bool disabled = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudNumericField<decimal>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Min", min);
        builder.AddComponentParameter(5, "Max", max);
        builder.AddComponentParameter(6, "Step", 1m);
        builder.AddComponentParameter(7, "Disabled", disabled);
        builder.AddComponentParameter(8, "Style", style);
        builder.AddComponentParameter(9, "Value", value);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<decimal>(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The price lists load once, before the first interactive render finishes, so the select has
    /// options and a default when it becomes enabled.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadBangGiaAndDefaultAsync();
    }

    /// <summary>
    /// This runs after each render. It pushes a new preview into the iframe only when
    /// RefreshPdfPreviewAsync flagged one and bytes exist.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_shouldUpdateIframe && _lastPdfBytes != null)
        {
            // The flag is cleared before the JS call, so a render that happens during the await
            // does not push the same PDF twice.
            _shouldUpdateIframe = false;
            await SetIframeAsync(_lastPdfBytes);
        }
    }

    /// <summary>
    /// This fills the price-list options and picks a default. Failures are stored in _error, and
    /// the finally block always re-enables the select and the Load button.
    /// </summary>
    private async Task LoadBangGiaAndDefaultAsync()
    {
        _loadingLists = true;
        _error = null;

        try
        {
            var lists = await HangHoaBarcodeLabelsPageRepository.LoadBangGiaListsAsync(AppDb);
            _bangGiaOptions = lists.Options
                .Select(r => new BangGiaRow { MaBG = r.MaBG, TenBG_V = r.TenBG_V })
                .ToList();

            // A non-blank default from the repository wins, after trimming (" BG01 " becomes
            // "BG01"). Otherwise the first option's code is used, or null when there are no
            // options.
            _selectedMaBG = !string.IsNullOrWhiteSpace(lists.DefaultMaBg)
                ? lists.DefaultMaBg.Trim()
                : _bangGiaOptions.FirstOrDefault()?.MaBG;
        }
        catch (Exception ex)
        {
            _error = GetRootError(ex);
        }
        finally
        {
            _loadingLists = false;
        }
    }

    /// <summary>
    /// This loads the products for the selected price list. It replaces _rows, selects every loaded
    /// row and drops the previous preview bytes.
    /// </summary>
    private async Task LoadRowsAsync()
    {
        _error = null;

        if (string.IsNullOrWhiteSpace(_selectedMaBG))
        {
            Snackbar.Add(L["HangHoaBarcode_Msg_SelectPriceList"], Severity.Warning);
            return;
        }

        _loading = true;
        try
        {
            var rows = await HangHoaBarcodeLabelsPageRepository.LoadHangHoaWithGiaAsync(AppDb, _selectedMaBG.Trim());
            // Rows with a blank product code are dropped, because the code is the selection key.
            _rows = rows.Where(x => !string.IsNullOrWhiteSpace(x.MaHang))
                .Select(x => new HangHoaBarcodeRow
                {
                    MaHang = x.MaHang,
                    TenHang_V = x.TenHang_V,
                    GiaBan = x.GiaBan
                })
                .ToList();

            // A new set replaces the old one, so ticks from a previous price list do not carry
            // over. Every loaded row starts out selected.
            _selectedMaHang = _rows.Select(x => x.MaHang).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _lastPdfBytes = null;
        }
        catch (Exception ex)
        {
            // On failure, the rows, the selection and the preview bytes are all cleared, so the
            // table shows its empty message next to the error alert.
            _error = GetRootError(ex);
            _rows = [];
            _selectedMaHang.Clear();
            _lastPdfBytes = null;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// The preview covers only the selected rows on the grid page currently shown. For example,
    /// with 20 rows per page on the second page, only ticked rows among matched rows 21–40 are
    /// rendered.
    /// </summary>
    private async Task RefreshPdfPreviewAsync()
    {
        var selected = GetCurrentPageRows()
            .Where(x => _selectedMaHang.Contains(x.MaHang))
            .ToList();
        // When the current page has nothing ticked, the old bytes are dropped, which disables
        // print and download.
        if (selected.Count == 0)
        {
            _lastPdfBytes = null;
            Snackbar.Add("No selected items on current page to preview.", Severity.Info);
            return;
        }

        _busyPdf = true;
        StateHasChanged();

        try
        {
            // The PDF is built synchronously here. OnAfterRenderAsync then sends it to the iframe
            // after the finally block's render.
            _lastPdfBytes = BuildPdfBytes(selected);
            _shouldUpdateIframe = true;
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", GetRootError(ex)], Severity.Error);
            _lastPdfBytes = null;
        }
        finally
        {
            _busyPdf = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// This exports every row that matches the search, ticked or not, as a download. It shows
    /// staged progress and can be cancelled.
    /// </summary>
    private async Task ExportFilteredPdfAsync()
    {
        var rows = FilteredRows;
        if (rows.Count == 0)
        {
            Snackbar.Add("No matched rows to export.", Severity.Info);
            return;
        }

        _busyPdf = true;
        _exportingPdf = true;
        _exportProgressPercent = 0;
        _exportStatusText = "Preparing rows...";
        // Any previous token source is cancelled and disposed before a new one is created, so at
        // most one export token is live.
        _exportCts?.Cancel();
        _exportCts?.Dispose();
        _exportCts = new CancellationTokenSource();
        StateHasChanged();

        try
        {
            // The host-script check runs before the heavy build, so a failure there is reported
            // without any rendering work.
            await EnsurePdfInteropAsync("sydaraDownloadBase64File");

            var bytes = await BuildPdfBytesAsync(rows, _exportCts.Token);
            // The file name carries the local time in yyyyMMdd-HHmm form, so repeated exports get
            // distinct names down to the minute.
            var fileName = $"hanghoa-barcodes-matched-{DateTime.Now:yyyyMMdd-HHmm}.pdf";

            await JS.InvokeVoidAsync("sydaraDownloadBase64File", fileName, "application/pdf", Convert.ToBase64String(bytes));
            _exportProgressPercent = 100;
            _exportStatusText = "Export completed.";
        }
        catch (OperationCanceledException)
        {
            Snackbar.Add("Export canceled.", Severity.Info);
            _exportStatusText = "Export canceled.";
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", GetRootError(ex)], Severity.Error);
        }
        finally
        {
            // Whatever the outcome, the busy and exporting flags are reset and the token source is
            // disposed and cleared, which re-enables the buttons and removes the Cancel button.
            _busyPdf = false;
            _exportingPdf = false;
            _exportCts?.Dispose();
            _exportCts = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// This builds the template from current settings and turns each row into a detail EntityRow
    /// with the code, name and price. It then renders with an empty master row and an empty company
    /// dictionary, without cancellation.
    /// </summary>
    private byte[] BuildPdfBytes(IEnumerable<HangHoaBarcodeRow> rows)
    {
        var template = HangHoaBarcodeLabelPdfTemplate.CreateDefault();
        ApplyLocalizedPdfTemplate(template);

        var master = new Sydara.Schema.EntityRow();
        var details = rows.Select(r =>
        {
            var detail = new Sydara.Schema.EntityRow();
            detail.SetString("MaHang", r.MaHang);
            detail.SetString("TenHang_V", r.TenHang_V);
            // The price is written with the invariant culture, so the template gets a culture-free
            // string such as "12500.5", whatever the user's locale.
            detail.SetString("GiaBan", r.GiaBan.ToString(CultureInfo.InvariantCulture));
            return detail;
        }).ToList();

        Dictionary<string, string> company = new(StringComparer.OrdinalIgnoreCase);
        return TemplatePdfRenderer.Render(
            template,
            master,
            details,
            company,
            null,
            CancellationToken.None);
    }

    /// <summary>
    /// This does the same as BuildPdfBytes but reports progress. Building the rows accounts for up
    /// to 70%, rendering is marked at 80% and finishing at 95%. Cancellation is checked before
    /// every row and before rendering.
    /// </summary>
    private async Task<byte[]> BuildPdfBytesAsync(IReadOnlyList<HangHoaBarcodeRow> rows, CancellationToken cancellationToken)
    {
        var template = HangHoaBarcodeLabelPdfTemplate.CreateDefault();
        ApplyLocalizedPdfTemplate(template);

        var master = new Sydara.Schema.EntityRow();
        var details = new List<Sydara.Schema.EntityRow>(rows.Count);
        for (var i = 0; i < rows.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var r = rows[i];
            var detail = new Sydara.Schema.EntityRow();
            detail.SetString("MaHang", r.MaHang);
            detail.SetString("TenHang_V", r.TenHang_V);
            detail.SetString("GiaBan", r.GiaBan.ToString(CultureInfo.InvariantCulture));
            details.Add(detail);

            // Progress is refreshed on every 25th row and on the last one. For 100 rows that is i
            // = 0, 25, 50, 75 and 99, giving 1% (0.7 rounds to 1, clamped to at least 1), 18%,
            // 36%, 53% and 70%.
            if (i % 25 == 0 || i == rows.Count - 1)
            {
                _exportProgressPercent = Math.Clamp((int)Math.Round(((i + 1d) / rows.Count) * 70d), 1, 70);
                _exportStatusText = $"Preparing rows... {i + 1}/{rows.Count}";
                await InvokeAsync(StateHasChanged);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        _exportProgressPercent = 80;
        _exportStatusText = "Rendering PDF...";
        await InvokeAsync(StateHasChanged);

        Dictionary<string, string> company = new(StringComparer.OrdinalIgnoreCase);
        // Rendering runs on a thread-pool thread, so the UI can still process the Cancel click.
        // The token is passed to the renderer and to Task.Run.
        var bytes = await Task.Run(() => TemplatePdfRenderer.Render(
            template,
            master,
            details,
            company,
            null,
            cancellationToken), cancellationToken);

        // These progress writes happen after the await, and InvokeAsync marshals the re-render
        // back onto the renderer's synchronization context.
        _exportProgressPercent = 95;
        _exportStatusText = "Finalizing download...";
        await InvokeAsync(StateHasChanged);

        return bytes;
    }

    /// <summary>
    /// This does nothing when no export is running. During an export, it makes the next token check
    /// throw OperationCanceledException.
    /// </summary>
    private void CancelExportPdf()
    {
        _exportCts?.Cancel();
    }

    private bool IsRowSelected(HangHoaBarcodeRow row)
    {
        return _selectedMaHang.Contains(row.MaHang);
    }

    /// <summary>
    /// Adding an existing code or removing an absent one leaves the set unchanged, so repeated
    /// clicks are harmless.
    /// </summary>
    private void ToggleRowSelection(HangHoaBarcodeRow row, bool selected)
    {
        if (selected)
            _selectedMaHang.Add(row.MaHang);
        else
            _selectedMaHang.Remove(row.MaHang);
    }

    /// <summary>
    /// This acts only on the rows matching the current search. Rows selected behind the filter stay
    /// selected when the box is unticked.
    /// </summary>
    private Task ToggleSelectAllFilteredRows(bool selected)
    {
        var visibleRows = FilteredRows;
        if (selected)
        {
            foreach (var row in visibleRows)
                _selectedMaHang.Add(row.MaHang);
        }
        else
        {
            foreach (var row in visibleRows)
                _selectedMaHang.Remove(row.MaHang);
        }

        return Task.CompletedTask;
    }

    private void SelectAllFilteredRows()
    {
        foreach (var row in FilteredRows)
            _selectedMaHang.Add(row.MaHang);
    }

    private void ClearAllSelections() => _selectedMaHang.Clear();

    /// <summary>
    /// A new page size resets the table to its first page. The old index could otherwise point past
    /// the end: for example, page 4 of 20-row pages does not exist with 100-row pages and 150 rows.
    /// </summary>
    private void OnRowsPerPageChanged(int rowsPerPage)
    {
        _rowsPerPage = rowsPerPage;
        _currentGridPage = 0;
    }

    /// <summary>
    /// "custom" keeps the current width and height and unlocks their fields. Any other key copies
    /// its preset size, and a key missing from the list changes nothing.
    /// </summary>
    private Task OnPageSizePresetChanged(string value)
    {
        _pageSizePreset = value;
        if (_isCustomPageSize)
            return Task.CompletedTask;

        var selected = _pageSizePresets.FirstOrDefault(x =>
            string.Equals(x.Key, value, StringComparison.OrdinalIgnoreCase));
        if (selected != null)
        {
            _pageWidthMm = selected.WidthMm;
            _pageHeightMm = selected.HeightMm;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// This mirrors the table's paging. For example, with page index 2 and 20 rows per page it
    /// skips 40 and takes 20, giving matched rows 41–60. A non-positive page size returns every
    /// matched row, and a negative skip is raised to 0.
    /// </summary>
    private List<HangHoaBarcodeRow> GetCurrentPageRows()
    {
        if (_rowsPerPage <= 0)
            return FilteredRows;

        var skip = _currentGridPage * _rowsPerPage;
        if (skip < 0) skip = 0;

        return FilteredRows.Skip(skip).Take(_rowsPerPage).ToList();
    }

    /// <summary>
    /// This is a page-local copy of a price-list option, holding its code and display name.
    /// </summary>
    private sealed class BangGiaRow
    {
        public string MaBG { get; set; } = "";
        public string TenBG_V { get; set; } = "";
    }

    /// <summary>
    /// This is a page-local product row. MaHang is the selection key and must be non-blank, and
    /// GiaBan is the price used in the table and the PDF.
    /// </summary>
    private sealed class HangHoaBarcodeRow
    {
        public string MaHang { get; set; } = "";
        public string TenHang_V { get; set; } = "";
        public decimal GiaBan { get; set; }
    }

    /// <summary>
    /// This copies the page and label settings onto a freshly created template, clamping each
    /// value. Every PDF build calls it, so the output always reflects the controls at the moment of
    /// the build.
    /// </summary>
    private void ApplyLocalizedPdfTemplate(PdfTemplate template)
    {
        template.Title = L["HangHoaBarcode_PageTitle"];
        // Page sizes are clamped to 40–400 mm wide and 40–600 mm high. For example, a width of 500
        // becomes 400 and a height of 30 becomes 40. A 100 x 50 page then gets Landscape, while A4
        // at 210 x 297 gets Portrait.
        template.PageWidthMm = (float)Math.Clamp(_pageWidthMm, 40m, 400m);
        template.PageHeightMm = (float)Math.Clamp(_pageHeightMm, 40m, 600m);
        // The renderer turns a page to the orientation named, so it is named from the chosen size.
        template.Orientation = template.PageWidthMm > template.PageHeightMm ? "Landscape" : "Portrait";

        // Sections are matched by type, ignoring case. A template section of any other type is
        // left as it was created.
        foreach (var s in template.Sections)
        {
            if (string.Equals(s.Type, "Title", StringComparison.OrdinalIgnoreCase))
                s.Text = L["HangHoaBarcode_PdfTitle"];

            if (string.Equals(s.Type, "BarcodeLabels", StringComparison.OrdinalIgnoreCase))
            {
                // The labels are clamped to 1–6 per row, a width of 20–200 mm, a height of 20–120
                // mm and a barcode height of 6–50 mm. For example, a label width of 10 becomes 20.
                s.LabelColumns = Math.Clamp(_labelColumns, 1, 6);
                s.LabelWidthMm = (float)Math.Clamp(_labelWidthMm, 20m, 200m);
                s.LabelHeightMm = (float)Math.Clamp(_labelHeightMm, 20m, 120m);
                s.BarcodeHeightMm = (float)Math.Clamp(_barcodeHeightMm, 6m, 50m);
                s.LabelUseQr = _labelUseQr;
            }
        }
    }

    /// <summary>
    /// This sends the last preview to the host print function. With no bytes it returns quietly,
    /// and any interop error is shown in the snackbar.
    /// </summary>
    private async Task PrintAsync()
    {
        try
        {
            await EnsurePdfInteropAsync("sydaraPrintBase64Pdf");

            // A null value is treated as an empty array, so the length check covers both cases.
            var bytes = _lastPdfBytes ?? [];
            if (bytes.Length == 0)
                return;

            await JS.InvokeVoidAsync("sydaraPrintBase64Pdf", Convert.ToBase64String(bytes));
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", GetRootError(ex)], Severity.Error);
        }
    }

    /// <summary>
    /// This downloads the last preview, naming it from the local time in yyyyMMdd-HHmm form. Like
    /// printing, it does nothing without bytes and reports errors in the snackbar.
    /// </summary>
    private async Task DownloadAsync()
    {
        try
        {
            await EnsurePdfInteropAsync("sydaraDownloadBase64File");

            var bytes = _lastPdfBytes ?? [];
            if (bytes.Length == 0)
                return;

            var fileName = $"hanghoa-barcodes-{DateTime.Now:yyyyMMdd-HHmm}.pdf";
            await JS.InvokeVoidAsync("sydaraDownloadBase64File", fileName, "application/pdf", Convert.ToBase64String(bytes));
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", GetRootError(ex)], Severity.Error);
        }
    }

    /// <summary>
    /// The PDF is sent as base64 together with this instance's iframe id. It runs from
    /// OnAfterRenderAsync, so the iframe element already exists.
    /// </summary>
    private async Task SetIframeAsync(byte[] pdfBytes)
    {
        await EnsurePdfInteropAsync("sydaraSetIframePdfBase64");

        var b64 = Convert.ToBase64String(pdfBytes);
        await JS.InvokeVoidAsync("sydaraSetIframePdfBase64", _iframeId, b64);
    }

    /// <summary>
    /// The first call that succeeds sets the flag, and every later call returns at once, whichever
    /// function names it passes. If the JS call throws, the flag stays false and the next call
    /// tries again.
    /// </summary>
    private async Task EnsurePdfInteropAsync(params string[] requiredFunctions)
    {
        if (_jsInteropVerified)
            return;

        await JS.InvokeVoidAsync("sydaraEnsureHostScripts", requiredFunctions);
        _jsInteropVerified = true;
    }

    /// <summary>
    /// "N0" uses group separators and no decimals in the current culture. For example, 1234567
    /// shows as "1,234,567" under en-US.
    /// </summary>
    private static string FormatMoney(decimal value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// This follows InnerException to the deepest exception and returns its message. For example,
    /// an exception wrapping B, which wraps C, yields C's message.
    /// </summary>
    private static string GetRootError(Exception ex)
    {
        var current = ex;
        while (current.InnerException != null)
            current = current.InnerException;
        return current.Message;
    }

    /// <summary>
    /// A preset is defined by its key, display label and size in millimetres. The select uses Key
    /// as the value and Label as the text.
    /// </summary>
    private sealed record PageSizePresetOption(string Key, string Label, decimal WidthMm, decimal HeightMm);
}
