using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Prints;
using Sydara.Schema;

namespace Sydara.Components.Views.ListView;

/// <summary>
/// PDF of one master record from a list: a print button and a download button. Rows, company
/// values and logo come lazily from the caller's delegates; the layout is the saved template of
/// <see cref="LoaiBaoCao"/> (else a category's own fields, or the built-in master/detail export).
/// </summary>
public sealed class MasterDetailPdfViewer : ComponentBase
{
    [Inject] private PdfTemplateProvider TemplateProvider { get; set; } = default!;
    [Inject] private IPdfImagePathResolver PdfImagePathResolver { get; set; } = default!;
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private Sydara.Settings.IGridColumnProvider GridColumnProvider { get; set; } = default!;

    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public string? Title { get; set; }
    [Parameter] public string EntityKey { get; set; } = "";
    [Parameter] public string? LoaiBaoCao { get; set; }
    /// <summary>The list's schema: a category (no detail) without a saved layout prints its own fields.</summary>
    [Parameter] public EntitySchema? Schema { get; set; }
    [Parameter] public string MasterDetailRoutePrefix { get; set; } = "dm";
    [Parameter] public string? DocumentPrimaryKey { get; set; }
    [Parameter] public string? OutputFileName { get; set; }
    [Parameter] public Func<Task<(EntityRow, IReadOnlyList<EntityRow>)>>? LoadRowsAsync { get; set; }
    [Parameter] public Func<Task<IReadOnlyDictionary<string, string>>>? LoadCompanyValuesAsync { get; set; }
    [Parameter] public Func<Task<byte[]?>>? LoadCompanyLogoAsync { get; set; }

    private bool _busy;

    /// <summary>
    /// Layouts are tried in this order: the saved template for LoaiBaoCao, then the record template
    /// when the schema has no detail, then the built-in master/detail export.
    /// </summary>
    private async Task<byte[]> BuildPdfAsync()
    {
        // RunAsync returns early when LoadRowsAsync is null, so this call never reaches a null
        // delegate.
        var (master, details) = await LoadRowsAsync!();
        // The enricher runs before any layout is chosen, so every path renders the same master
        // row.
        MasterExportFieldEnricher.Apply(EntityKey, master, AppDb);
        // A missing delegate yields empty company values or no logo rather than an error.
        var company = LoadCompanyValuesAsync != null ? await LoadCompanyValuesAsync() : new Dictionary<string, string>();
        var logo = LoadCompanyLogoAsync != null ? await LoadCompanyLogoAsync() : null;

        PdfTemplate? template = null;
        if (!string.IsNullOrWhiteSpace(LoaiBaoCao))
        {
            // The template is loaded and then read back from the cache by EntityKey; a null result
            // falls through to the next option.
            await TemplateProvider.LoadFromDatabaseAsync(LoaiBaoCao, EntityKey);
            template = TemplateProvider.GetCached(EntityKey);
        }
        // The pattern also requires Schema to be non-null.
        if (template == null && Schema is { Detail: null })
            template = await MasterDetailPdfPreviewView.BuildRecordTemplateAsync(Schema, GridColumnProvider, EntityKey);
        return template != null
            ? TemplatePdfRenderer.Render(template, master, details, company, logo, CancellationToken.None, PdfImagePathResolver)
            : MasterDetailPdfExport.Build(Title ?? EntityKey, master, details, company);
    }

    private async Task RunAsync(string jsFunction)
    {
        // _busy drops clicks made while a PDF is being built. The other checks match the disabled
        // state set in BuildRenderTree.
        if (_busy || LoadRowsAsync == null || string.IsNullOrWhiteSpace(DocumentPrimaryKey)) return;
        _busy = true;
        try
        {
            var base64 = Convert.ToBase64String(await BuildPdfAsync());
            await JS.InvokeVoidAsync("sydaraEnsureHostScripts", jsFunction);
            // Printing passes only the data. Downloading also passes a file name and MIME type;
            // the default name for EntityKey "hd" and key "42" is "hd-42.pdf".
            if (jsFunction == "sydaraPrintBase64Pdf")
                await JS.InvokeVoidAsync(jsFunction, base64);
            else
                await JS.InvokeVoidAsync(jsFunction, OutputFileName ?? $"{EntityKey}-{DocumentPrimaryKey}.pdf", "application/pdf", base64);
        }
        catch (Exception ex)
        {
            // Any failure, from loading rows to the JS call, is shown as a message. The finally
            // block then clears _busy so the buttons work again.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible) return;
        // These are the same conditions RunAsync checks, so a disabled button and an ignored click
        // always agree.
        var disabled = _busy || LoadRowsAsync == null || string.IsNullOrWhiteSpace(DocumentPrimaryKey);
        builder.OpenComponent<MudIconButton>(0);
        builder.AddComponentParameter(1, "Icon", Icons.Material.Filled.Print);
        builder.AddComponentParameter(2, "Disabled", disabled);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync("sydaraPrintBase64Pdf")));
        builder.AddComponentParameter(4, "title", Title);
        builder.CloseComponent();
        builder.OpenComponent<MudIconButton>(5);
        builder.AddComponentParameter(6, "Icon", Icons.Material.Filled.PictureAsPdf);
        builder.AddComponentParameter(7, "Disabled", disabled);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync("sydaraDownloadBase64File")));
        builder.AddComponentParameter(9, "title", OutputFileName);
        builder.CloseComponent();
    }
}
