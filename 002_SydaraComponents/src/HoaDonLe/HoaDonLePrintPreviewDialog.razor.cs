/*
 * A Blazor dialog that previews a retail invoice PDF in an iframe and can print it. When the
 * dialog becomes visible or its data changes, OnParametersSetAsync builds the PDF through the
 * invoice builder and caches the bytes. OnAfterRenderAsync then pushes those bytes into the iframe
 * over JavaScript interop, since the iframe element exists only after rendering. A signature built
 * from the entity key, master IDs, detail lines and total prevents rebuilding when parameters
 * arrive again with the same data. Printing reuses the cached bytes and passes them to the print
 * interop, which shares the script-verified flag with the iframe code.
 */
using Sydara.Initialize;
using Sydara.Prints;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Resources;
using Sydara.Services;

namespace Sydara.Components.HoaDonLe;

public class HoaDonLePrintPreviewDialog : ComponentBase
{
    private static readonly DialogOptions DialogOptions = new()
    {
        CloseOnEscapeKey = true,
        FullWidth = true,
        MaxWidth = MaxWidth.Large
    };

    /// <summary>
    /// The ID is unique per instance, so several dialogs on one page each target their own iframe
    /// from script.
    /// </summary>
    private readonly string _iframeId = $"hoa-don-le-pdf-{Guid.NewGuid():N}";

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private PdfTemplateProvider TemplateProvider { get; set; } = null!;
    [Inject] private AppDatabase AppDb { get; set; } = null!;
    [Inject] private IPdfImagePathResolver PdfImagePathResolver { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private HoaDonLePrintSettingsService PrintSettings { get; set; } = null!;
    [Inject] private IPosPdfPrintService PosPrinter { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Parameter]
    public bool Visible { get; set; }

    [Parameter]
    public EventCallback<bool> VisibleChanged { get; set; }

    [Parameter]
    public string EntityKey { get; set; } = "hoadonle";

    [Parameter]
    public EntityRow MasterRow { get; set; } = new();

    [Parameter]
    public IReadOnlyList<EntityRow> DetailRows { get; set; } = Array.Empty<EntityRow>();

    private bool _busy;
    private string? _error;
    private byte[]? _lastPdfBytes;
    private bool _shouldUpdateIframe;
    private bool _jsInteropVerified;
    private string? _renderSignature;
    private bool _wasVisible;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", DialogOptions);
        builder.AddComponentParameter(2, "Visible", Visible);
        // Updates the local Visible field and passes the change on to the parent.
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (Func<bool, Task>)(value => { Visible = value; return VisibleChanged.InvokeAsync(value); })));
        builder.AddAttribute(4, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(5);
            title.AddComponentParameter(6, "Typo", Typo.h6);
            title.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, L["HoaDonLe_Edit_PrintPreview_Title"].Value)));
            title.CloseComponent();
        }));
        builder.AddAttribute(9, "DialogContent", (RenderFragment)(content =>
        {
            // The progress bar and alert are optional, but the iframe is always rendered at the
            // same sequence numbers. The element is therefore kept across busy and error states,
            // and the PDF already set into it survives those renders.
            if (_busy)
            {
                content.OpenComponent<MudProgressLinear>(10);
                content.AddComponentParameter(11, "Indeterminate", true);
                content.AddComponentParameter(12, "Class", "mb-2");
                content.CloseComponent();
            }

            if (!string.IsNullOrEmpty(_error))
            {
                content.OpenComponent<MudAlert>(13);
                content.AddComponentParameter(14, "Severity", Severity.Error);
                content.AddComponentParameter(15, "Dense", true);
                content.AddComponentParameter(16, "Class", "mb-2");
                content.AddAttribute(17, "ChildContent", (RenderFragment)(alert => alert.AddContent(18, _error)));
                content.CloseComponent();
            }

            content.OpenElement(19, "div");
            content.AddAttribute(20, "style", "height: min(70vh, 640px); min-height: 360px; border-radius: 4px; overflow: hidden; background: #525659;");
            content.OpenElement(21, "iframe");
            content.AddAttribute(22, "id", _iframeId);
            content.AddAttribute(23, "style", "width:100%; height:100%; border:none; display:block;");
            content.AddAttribute(24, "title", L["HoaDonLe_Edit_PrintPreview_Title"].Value);
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddAttribute(25, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(26);
            actions.AddComponentParameter(27, "Variant", Variant.Text);
            actions.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            actions.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, L["Shared_Button_Close"].Value)));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(32);
            actions.AddComponentParameter(33, "Variant", Variant.Filled);
            actions.AddComponentParameter(34, "Color", Color.Primary);
            actions.AddComponentParameter(35, "StartIcon", Icons.Material.Filled.Print);
            actions.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
            // Print stays disabled during a build and whenever no PDF is cached, for example after
            // a failed build cleared the bytes.
            actions.AddComponentParameter(37, "Disabled", _busy || _lastPdfBytes is null);
            actions.AddAttribute(38, "ChildContent", (RenderFragment)(text => text.AddContent(39, L["Shared_Button_Print"].Value)));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Hiding only resets the visibility tracker. The cached PDF and signature are kept so a
        // reopen with the same data skips the rebuild.
        if (!Visible)
        {
            _wasVisible = false;
            return;
        }

        var reopened = !_wasVisible;
        _wasVisible = true;
        var signature = BuildRenderSignature();
        // With unchanged data and cached bytes, no rebuild is needed.
        if (string.Equals(signature, _renderSignature, StringComparison.Ordinal) && _lastPdfBytes is not null)
        {
            // A reopened dialog renders a fresh iframe that still needs the cached PDF.
            _shouldUpdateIframe |= reopened;
            return;
        }

        _renderSignature = signature;
        // On success the build sets _shouldUpdateIframe, and OnAfterRenderAsync delivers the bytes
        // once the dialog has rendered.
        await RenderPreviewAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is cleared before the interop call, so a failing call is not repeated on every
        // later render.
        if (_shouldUpdateIframe && _lastPdfBytes is not null)
        {
            _shouldUpdateIframe = false;
            await SetIframeAsync(_lastPdfBytes);
        }
    }

    private string BuildRenderSignature()
    {
        // Master identity is ID1 and ID2 joined with "|", with "" passed as the default value for
        // each.
        var masterId = MasterRow.GetValue("ID1", "") + "|" + MasterRow.GetValue("ID2", "");
        var detailCount = DetailRows.Count;
        var detailHash = 0;
        foreach (var row in DetailRows)
        {
            // XOR of per-row hashes ignores row order, so reordered lines give the same value. Two
            // identical rows cancel each other to zero, though the row count in the signature
            // still changes. HashCode values are randomized per process, so signatures are only
            // compared within one run.
            detailHash ^= HashCode.Combine(
                row.GetValue("MaBienThe", ""),
                row.GetValue("SoLuong", ""),
                row.GetValue("GiaBan", ""),
                row.GetValue("ThanhTien", ""));
        }

        // For key "hoadonle", IDs "A" and "1", two lines and total "50000", the signature is
        // "hoadonle|A|1|2|<hash>|50000".
        return $"{EntityKey}|{masterId}|{detailCount}|{detailHash}|{MasterRow.GetValue("TongTien", "")}";
    }

    private async Task RenderPreviewAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            var pdfBytes = await HoaDonLeInvoicePdfBuilder.BuildPdfBytesAsync(
                TemplateProvider,
                AppDb,
                PdfImagePathResolver,
                EntityKey,
                MasterRow,
                DetailRows,
                L);

            _lastPdfBytes = pdfBytes;
            _shouldUpdateIframe = true;
        }
        catch (Exception ex)
        {
            // Only the innermost message is shown. Clearing the bytes disables Print, while the
            // iframe keeps whatever it last displayed.
            _error = GetRootError(ex);
            _lastPdfBytes = null;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Unlike the dialog's own VisibleChanged handler, this does not set Visible locally; it only
    /// notifies the parent.
    /// </summary>
    private Task CloseAsync()
        => VisibleChanged.InvokeAsync(false);

    private async Task PrintAsync()
    {
        // Clicks are ignored while a preview build is running.
        if (_busy)
            return;

        try
        {
            // The PDF is built here only when no preview is cached, for example after the preview
            // build failed.
            var pdfBytes = _lastPdfBytes
                ?? await HoaDonLeInvoicePdfBuilder.BuildPdfBytesAsync(
                    TemplateProvider,
                    AppDb,
                    PdfImagePathResolver,
                    EntityKey,
                    MasterRow,
                    DetailRows,
                    L);
            _lastPdfBytes = pdfBytes;

            // The returned flag is stored, so a script check done by printing also counts for
            // later iframe updates.
            _jsInteropVerified = await HoaDonLePdfPrintInterop.PrintPdfAsync(
                JS,
                Snackbar,
                L,
                PosPrinter,
                PrintSettings,
                pdfBytes,
                _jsInteropVerified);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", GetRootError(ex)], Severity.Error);
        }
    }

    private async Task SetIframeAsync(byte[] pdfBytes)
    {
        // One flag covers both script names this dialog uses, so whichever check runs first causes
        // the other to be skipped.
        if (!_jsInteropVerified)
        {
            await JS.InvokeVoidAsync("sydaraEnsureHostScripts", "sydaraSetIframePdfBase64");
            _jsInteropVerified = true;
        }

        // The whole PDF is sent to script as one Base64 string, about a third larger than the raw
        // bytes.
        var b64 = Convert.ToBase64String(pdfBytes);
        await JS.InvokeVoidAsync("sydaraSetIframePdfBase64", _iframeId, b64);
    }

    private static string GetRootError(Exception ex)
    {
        var current = ex;
        // Follows InnerException down to the innermost exception. Other inner exceptions of an
        // AggregateException are not visited.
        while (current.InnerException is not null)
            current = current.InnerException;
        return current.Message;
    }
}
