/*
 * Shows a master-detail record as a PDF inside an iframe, with a layout picker and buttons to go
 * back, refresh, print and download. When the entity and key parameters change,
 * OnParametersSetAsync loads the schema, the report type and the saved JSON layouts, then builds
 * the first PDF. BuildPdfAsync produces the PDF bytes, which are kept in _lastPdfBytes.
 * _shouldUpdateIframe then tells OnAfterRenderAsync to push those bytes into the iframe through JS
 * interop. Print and download reuse the last bytes, or build a PDF when none exist yet. A load
 * signature lets a newer parameter set win over a load that is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.JSInterop;
using Sydara.Initialize;
using Sydara.Prints;
using Sydara.Resources;
using Sydara.Schema;
using MudBlazor;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Shared;

/// <summary>
/// Builds its UI directly with RenderTreeBuilder, and keeps all preview state in private fields
/// that the async handlers change between renders.
/// </summary>
public class MasterDetailPdfPreviewView : ComponentBase
{
    [Inject] private IPdfImagePathResolver PdfImagePathResolver { get; set; } = default!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private PdfTemplateProvider TemplateProvider { get; set; } = default!;
    [Inject] private Sydara.Settings.IGridColumnProvider GridColumnProvider { get; set; } = default!;

    /// <summary>
    /// Trimmed and URL-escaped before use. A blank value, like a blank PrimaryKey, stops
    /// OnParametersSetAsync from loading anything.
    /// </summary>
    [Parameter, EditorRequired] public string EntityKey { get; set; } = "";
    [Parameter, EditorRequired] public string PrimaryKey { get; set; } = "";
    /// <summary>
    /// Only its surrounding slashes are trimmed before it becomes the first segment of the edit
    /// route.
    /// </summary>
    [Parameter, EditorRequired] public string RoutePrefix { get; set; } = "bh";

    /// <summary>
    /// Unique for each instance, so the JS call that fills the iframe targets this component's
    /// frame even when several previews are on one page.
    /// </summary>
    private readonly string _iframeId = $"pdf-preview-{Guid.NewGuid():N}";
    private List<SysReportSummary> _reports = [];
    /// <summary>
    /// Zero means no saved layout is chosen, and BuildPdfAsync then skips loading a layout by id.
    /// </summary>
    private long _selectedReportId;
    private bool _busy;
    private string? _error;
    private byte[]? _lastPdfBytes;
    /// <summary>
    /// Set after new bytes exist. It is read and cleared in OnAfterRenderAsync, because the iframe
    /// can only be filled after it has been rendered.
    /// </summary>
    private bool _shouldUpdateIframe;
    private EntitySchema? _schema;
    /// <summary>
    /// The report type key. It comes from the schema's EntityKey, or from the EntityKey parameter
    /// when the schema's is blank.
    /// </summary>
    private string? _loaiBaoCao;
    /// <summary>
    /// EntityKey and PrimaryKey from the load that currently owns the state, used to skip repeat
    /// loads and to detect stale ones.
    /// </summary>
    private string? _loadSignature;
    /// <summary>
    /// Set only after the host-script check has completed, so a check that throws is tried again on
    /// the next interop call.
    /// </summary>
    private bool _jsInteropVerified;

    /// <summary>
    /// Sequence numbers are fixed literals, so the diff stays stable when optional parts, such as
    /// the layout picker, the progress bar or the alert, are left out.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "pa-4 ma-2");
        builder.AddComponentParameter(3, "Style", "height: calc(100vh - 96px); min-height: 640px; display:flex; flex-direction:column;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(5);
            paper.AddComponentParameter(6, "Row", true);
            paper.AddComponentParameter(7, "AlignItems", (AlignItems?)AlignItems.Center);
            paper.AddComponentParameter(8, "Spacing", 2);
            paper.AddComponentParameter(9, "Class", "mb-3");
            paper.AddComponentParameter(10, "Style", "flex-wrap:wrap;");
            paper.AddAttribute(11, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudButton>(12);
                stack.AddComponentParameter(13, "Variant", Variant.Text);
                stack.AddComponentParameter(14, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>");
                stack.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToEditAsync));
                stack.AddAttribute(16, "ChildContent", (RenderFragment)(b => b.AddContent(17, (string)L["Shared_Button_Back"])));
                stack.CloseComponent();

                stack.OpenComponent<MudIcon>(19);
                stack.AddComponentParameter(20, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v2H7.5V7H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2.5V7H15c.83 0 1.5.67 1.5 1.5v3zm4-3H19v1h1.5V11H19v2h-1.5V7h3v1.5zM9 9.5h1v-1H9v1zM4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6zm10 5.5h1v-3h-1v3z\"/>");
                stack.AddComponentParameter(21, "Color", Color.Primary);
                stack.CloseComponent();

                stack.OpenComponent<MudText>(23);
                stack.AddComponentParameter(24, "Typo", Typo.h6);
                stack.AddComponentParameter(25, "Style", "flex:1; min-width:80px;");
                stack.AddAttribute(26, "ChildContent", (RenderFragment)(b => b.AddContent(27, (string)L["PdfPreview_Title"])));
                stack.CloseComponent();

                // The picker is rendered only when at least one JSON layout was found. Otherwise
                // the preview uses the fallback chain in BuildPdfAsync.
                if (_reports.Count > 0)
                {
                    stack.OpenComponent<MudSelect<long>>(28);
                    stack.AddComponentParameter(29, "Value", _selectedReportId);
                    stack.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<long>(this, OnReportSelectedAsync));
                    stack.AddComponentParameter(31, "Label", (string)L["PdfPreview_SelectReport"]);
                    stack.AddComponentParameter(32, "Dense", true);
                    stack.AddComponentParameter(33, "Margin", Margin.Dense);
                    stack.AddComponentParameter(34, "Variant", Variant.Outlined);
                    stack.AddComponentParameter(35, "Style", "min-width:220px; max-width:360px;");
                    // Every control that starts a rebuild is disabled while _busy, so a rebuild
                    // cannot start while another is running.
                    stack.AddComponentParameter(36, "Disabled", _busy);
                    stack.AddAttribute(37, "ChildContent", (RenderFragment)(select =>
                    {
                        foreach (var r in _reports)
                        {
                            select.OpenComponent<MudSelectItem<long>>(38);
                            select.AddComponentParameter(39, "Value", r.ID);
                            select.AddAttribute(40, "ChildContent", (RenderFragment)(item =>
                                item.AddContent(41, string.IsNullOrWhiteSpace(r.TenReport_V) ? r.FileReport : r.TenReport_V)));
                            select.CloseComponent();
                        }
                    }));
                    stack.CloseComponent();
                }

                stack.OpenComponent<MudTooltip>(42);
                stack.AddComponentParameter(43, "Text", (string)L["Shared_Button_Refresh"]);
                stack.AddAttribute(44, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(45);
                    tip.AddComponentParameter(46, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
                    tip.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
                    tip.AddComponentParameter(48, "Disabled", _busy);
                    tip.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudTooltip>(50);
                stack.AddComponentParameter(51, "Text", (string)L["Shared_Button_Print"]);
                stack.AddAttribute(52, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(53);
                    tip.AddComponentParameter(54, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v6h4v4h12v-4h4v-6c0-1.66-1.34-3-3-3zm-3 11H8v-5h8v5zm3-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-1-9H6v4h12V3z\"/>");
                    tip.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
                    tip.AddComponentParameter(56, "Disabled", _busy);
                    tip.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudTooltip>(58);
                stack.AddComponentParameter(59, "Text", (string)L["PdfPreview_Download"]);
                stack.AddAttribute(60, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(61);
                    tip.AddComponentParameter(62, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z\"/>");
                    tip.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAsync));
                    tip.AddComponentParameter(64, "Disabled", _busy);
                    tip.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            paper.CloseComponent();

            if (_busy)
            {
                paper.OpenComponent<MudProgressLinear>(65);
                paper.AddComponentParameter(66, "Indeterminate", true);
                paper.AddComponentParameter(67, "Class", "mb-2");
                paper.CloseComponent();
            }

            if (!string.IsNullOrEmpty(_error))
            {
                paper.OpenComponent<MudAlert>(68);
                paper.AddComponentParameter(69, "Severity", Severity.Error);
                paper.AddComponentParameter(70, "Dense", true);
                paper.AddComponentParameter(71, "Class", "mb-2");
                paper.AddAttribute(72, "ChildContent", (RenderFragment)(b => b.AddContent(73, _error)));
                paper.CloseComponent();
            }

            // The iframe has no src here. Its content is set by JS after render, so re-renders do
            // not reset the loaded PDF.
            paper.OpenElement(74, "div");
            paper.AddAttribute(75, "style", "flex:1 1 auto; min-height:0; border-radius:4px; overflow:hidden; background:#525659;");
            paper.OpenElement(76, "iframe");
            paper.AddAttribute(77, "id", _iframeId);
            paper.AddAttribute(78, "style", "width:100%; height:100%; border:none; display:block;");
            paper.AddAttribute(79, "title", "PDF Preview");
            paper.CloseElement();
            paper.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Waits until both keys are present. Nothing is reset, so any previous preview stays
        // visible.
        if (string.IsNullOrWhiteSpace(EntityKey) || string.IsNullOrWhiteSpace(PrimaryKey))
            return;

        // The unit separator keeps pairs apart that would otherwise join into the same text, such
        // as "ab"+"c" and "a"+"bc".
        var signature = $"{EntityKey.Trim()}\u001F{PrimaryKey.Trim()}";
        // Same keys as the current load, so re-renders from the parent do not rebuild the PDF.
        if (string.Equals(signature, _loadSignature, StringComparison.Ordinal))
            return;

        // Clears everything from the previous record before awaiting, so the old layouts and bytes
        // cannot be used with the new keys.
        _loadSignature = signature;
        _schema = null;
        _loaiBaoCao = null;
        _lastPdfBytes = null;
        _error = null;
        _reports = [];
        _selectedReportId = 0;
        _busy = true;
        // Renders the progress bar and the empty picker before the first await.
        StateHasChanged();
        // Compares this call's captured signature with the field. If parameters changed during an
        // await, the newer call owns the state and this one must not write.
        bool IsStale() => !string.Equals(signature, _loadSignature, StringComparison.Ordinal);

        try
        {
            var schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey, CancellationToken.None);
            if (IsStale())
                return;
            _schema = schema;
            // The trimmed schema EntityKey is preferred as the report type over the raw parameter.
            _loaiBaoCao = string.IsNullOrWhiteSpace(_schema.EntityKey)
                ? EntityKey.Trim()
                : _schema.EntityKey.Trim();

            if (!string.IsNullOrWhiteSpace(_loaiBaoCao))
            {
                var saved = await TemplateProvider.ListSavedAsync(_loaiBaoCao);
                if (IsStale())
                    return;
                // Only .json rows are PDF layouts; the entity's Excel templates share its LoaiBaoCao.
                _reports = saved.Where(r => r.FileReport?.EndsWith(".json", StringComparison.OrdinalIgnoreCase) == true).ToList();
                // The first JSON layout becomes the default choice, so BuildPdfAsync loads it by
                // id.
                if (_reports.Count > 0)
                    _selectedReportId = _reports[0].ID;
            }

            var pdf = await BuildPdfAsync();
            if (IsStale())
                return;
            _lastPdfBytes = pdf;
            _shouldUpdateIframe = true;
        }
        catch (Exception ex)
        {
            // A stale call's failure is dropped, so it cannot overwrite the newer load's error or
            // result.
            if (!IsStale())
                _error = GetRootError(ex);
        }
        finally
        {
            // Only the owning load clears _busy. A newer load already set its own flag and will
            // clear it itself.
            if (!IsStale())
                _busy = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is cleared before the await, so a render during the JS call does not send the
        // same bytes twice.
        if (_shouldUpdateIframe && _lastPdfBytes is not null)
        {
            _shouldUpdateIframe = false;
            await SetIframeAsync(_lastPdfBytes);
        }
    }

    private Task BackToEditAsync()
    {
        // For example, RoutePrefix "/bh/", key "Sales Order" and id "7" give
        // "/bh/Sales%20Order/edit/7".
        var route = RoutePrefix.Trim('/');
        var k = Uri.EscapeDataString(EntityKey.Trim());
        var id = Uri.EscapeDataString(PrimaryKey.Trim());
        Nav.NavigateTo($"/{route}/{k}/edit/{id}", forceLoad: false, replace: false);
        return Task.CompletedTask;
    }

    private async Task OnReportSelectedAsync(long reportId)
    {
        _selectedReportId = reportId;
        await RenderPreviewAsync();
    }

    private async Task RefreshAsync() => await RenderPreviewAsync();

    private async Task RenderPreviewAsync()
    {
        // Does nothing until a load has resolved the schema. BuildPdfAsync would otherwise throw.
        if (_schema is null)
            return;

        _busy = true;
        _error = null;
        // Shows the progress bar and clears the old alert before the PDF is built.
        StateHasChanged();

        try
        {
            _lastPdfBytes = await BuildPdfAsync();
            _shouldUpdateIframe = true;
        }
        catch (Exception ex)
        {
            _error = GetRootError(ex);
        }
        finally
        {
            _busy = false;
            // Renders the final state. The new bytes reach the iframe in OnAfterRenderAsync.
            StateHasChanged();
        }
    }

    private async Task PrintAsync()
    {
        try
        {
            await EnsurePdfInteropAsync("sydaraPrintBase64Pdf");
            // If no bytes are cached, for example after a failed load, a fresh PDF is built for
            // this call. It is not stored in _lastPdfBytes.
            var pdf = _lastPdfBytes ?? await BuildPdfAsync();
            await JS.InvokeVoidAsync("sydaraPrintBase64Pdf", Convert.ToBase64String(pdf));
        }
        catch (Exception ex)
        {
            // Failures here go to a snackbar instead of _error, so the current preview and its
            // alert stay as they are.
            Snackbar.Add(L["Shared_Msg_Error", GetRootError(ex)], Severity.Error);
        }
    }

    private async Task DownloadAsync()
    {
        try
        {
            await EnsurePdfInteropAsync("sydaraDownloadBase64File");
            // Uses the same fallback as printing, so the file matches the shown preview when one
            // exists.
            var pdf = _lastPdfBytes ?? await BuildPdfAsync();
            var fileName = GetOutputFileName();
            await JS.InvokeVoidAsync("sydaraDownloadBase64File", fileName, "application/pdf", Convert.ToBase64String(pdf));
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", GetRootError(ex)], Severity.Error);
        }
    }

    /// <summary>
    /// For example, "Invoice" and "42" give "Invoice-42.pdf".
    /// </summary>
    private string GetOutputFileName() =>
        $"{EntityKey.Trim()}-{PrimaryKey.Trim()}.pdf";

    /// <summary>
    /// Layout resolution order: the selected saved layout by id, then the layout loaded from the
    /// database by report type, then whatever is already cached for the entity. If all are null, a
    /// category (no detail) prints its own fields and a document the built-in export.
    /// </summary>
    private async Task<byte[]> BuildPdfAsync()
    {
        // Guards direct callers. RenderPreviewAsync already returns early without a schema.
        if (_schema is null)
            throw new InvalidOperationException("Schema not loaded.");

        PdfTemplate? template = null;
        // Only a positive id is looked up. It is checked against EntityKey, and a null result
        // falls through to the next source.
        if (_selectedReportId > 0)
            template = await TemplateProvider.LoadByIdAsync(_selectedReportId, EntityKey);
        if (template is null && !string.IsNullOrWhiteSpace(_loaiBaoCao))
        {
            // The loaded layout is not returned. It is read back through GetCached under
            // EntityKey.
            await TemplateProvider.LoadFromDatabaseAsync(_loaiBaoCao, EntityKey);
            template = TemplateProvider.GetCached(EntityKey);
        }
        // Last layout source, used when there is no report type or the database load gave nothing.
        template ??= TemplateProvider.GetCached(EntityKey);
        // A category has no detail lines, so the sales slip does not fit it: without a saved layout
        // its record prints its own fields under their captions.
        if (template is null && _schema.Detail is null)
            template = await BuildRecordTemplateAsync(_schema, GridColumnProvider, EntityKey);

        // Loaded after the layout is chosen, so a layout failure stops the build before any record
        // data is queried.
        var (masterRow, detailRows) =
            await MasterDetailPdfPreviewDataLoader.LoadMasterDetailAsync(AppDb, _schema, PrimaryKey, CancellationToken.None);
        MasterExportFieldEnricher.Apply(EntityKey, masterRow, AppDb);

        var company = await MasterDetailPdfPreviewDataLoader.LoadCompanyInfoValuesAsync(AppDb, CancellationToken.None);
        var logo = await MasterDetailPdfPreviewDataLoader.LoadCompanyLogoAsync(AppDb, CancellationToken.None);

        // Every layout path renders through the template renderer. Only a document with no layout
        // at all uses the built-in export.
        if (template is not null)
            return TemplatePdfRenderer.Render(template, masterRow, detailRows, company, logo, CancellationToken.None, PdfImagePathResolver);

        return MasterDetailPdfExport.Build(EntityKey, masterRow, detailRows, company);
    }

    /// <summary>Layout of one category record: company header, the category's title, its form fields under their captions.</summary>
    internal static async Task<PdfTemplate> BuildRecordTemplateAsync(EntitySchema schema, Sydara.Settings.IGridColumnProvider gridColumnProvider, string entityKey)
    {
        // Hidden form columns are left out, and the schema's form order is kept for the printed
        // fields.
        var columns = schema.GetFormColumns().Where(c => !c.Hidden).Select(c => c.Name).ToList();
        // Captions are looked up under LangKey when present, otherwise under EntityKey.
        var captions = await gridColumnProvider.GetPreferredTranslatedCaptionsAsync(schema.LangKey ?? schema.EntityKey, columns);
        return new PdfTemplate
        {
            EntityKey = entityKey,
            Sections =
            [
                PdfSectionTypes.CreateDefault(PdfSectionTypes.CompanyHeader),
                new PdfTemplateSection { Type = PdfSectionTypes.Title, Text = schema.Title ?? entityKey, FontSize = 15, Bold = true, Align = "Center" },
                new PdfTemplateSection
                {
                    Type = PdfSectionTypes.MasterFields,
                    LeftFields = columns.Select(c => new PdfFieldBinding
                    {
                        Label = captions.TryGetValue(c, out var caption) && !string.IsNullOrWhiteSpace(caption) ? caption : c,
                        Field = c
                    }).ToList()
                }
            ]
        };
    }

    private async Task SetIframeAsync(byte[] pdfBytes)
    {
        await EnsurePdfInteropAsync("sydaraSetIframePdfBase64");
        // The bytes travel to JS as one base64 string. The whole PDF is therefore held in memory
        // again as text for each push.
        var base64 = Convert.ToBase64String(pdfBytes);
        await JS.InvokeVoidAsync("sydaraSetIframePdfBase64", _iframeId, base64);
    }

    private async Task EnsurePdfInteropAsync(params string[] requiredFunctions)
    {
        if (_jsInteropVerified)
            return;

        // Each required function name becomes its own argument of the host-script check.
        await JS.InvokeVoidAsync("sydaraEnsureHostScripts", requiredFunctions.Cast<object>().ToArray());
        _jsInteropVerified = true;
    }

    /// <summary>
    /// Returns the innermost exception's message. For example, a SqlException wrapped twice shows
    /// the SQL message, not the wrapper's text.
    /// </summary>
    private static string GetRootError(Exception ex)
    {
        var e = ex;
        while (e.InnerException is not null)
            e = e.InnerException;
        return e.Message;
    }
}
