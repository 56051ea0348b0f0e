/*
 * Shows the on-hand quantity for the selected detail row's item and warehouse codes, rendered as a
 * caption, a "MaHang / MaKho" label and a value. OnParametersSetAsync resolves both codes and
 * skips work when they and the row instance are unchanged; otherwise it calls LoadStockAsync. Each
 * load replaces _loadCts, so a newer load, ClearDisplay or DisposeAsync cancels the older one, and
 * the older one's result is then dropped.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Sydara.Components.Views.MasterView;

/// <summary>
/// On-hand stock readout for the selected detail row.
/// </summary>
public class DetailLineOnHandStockReadout : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<DetailLineOnHandStockReadout> Logger { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private AppDatabase AppDb { get; set; } = null!;

    [Parameter] public EntityRow? SelectedDetailRow { get; set; }
    [Parameter] public EntityRow? MasterRow { get; set; }
    [Parameter] public EntitySchema? MasterSchema { get; set; }
    [Parameter] public bool HideWhileLoading { get; set; }

    /// <summary>
    /// Identity hash of the row plus both codes from the last load started; empty forces the next
    /// qualifying parameter set to load.
    /// </summary>
    private string _lastFingerprint = "";
    private CancellationTokenSource? _loadCts;
    private string _lineLabel = "";
    private string _valueText = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty label means no load has started since the last clear, so nothing is drawn.
        if (HideWhileLoading || string.IsNullOrWhiteSpace(_lineLabel))
            return;

        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, nameof(MudStack.Row), true);
        builder.AddComponentParameter(2, nameof(MudStack.AlignItems), (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(3, nameof(MudStack.Spacing), 2);
        builder.AddComponentParameter(4, nameof(MudStack.Class), "pt-1");
        builder.AddComponentParameter(5, nameof(MudStack.ChildContent), (RenderFragment)(content =>
        {
            RenderText(content, 6, Typo.caption, Color.Secondary, null, L["EntityDetailsGrid_CurrentStockLabel"]);
            RenderText(content, 7, Typo.body2, null, "font-weight-medium", _lineLabel);
            RenderText(content, 8, Typo.body2, null, "font-weight-bold", _valueText);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The region keeps this method's inner sequence numbers 0 to 5 distinct across the three
    /// calls, which pass regions 6, 7 and 8; Color and Class are set only when given.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int region, Typo typo, Color? color, string? cssClass, string text)
    {
        builder.OpenRegion(region);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, nameof(MudText.Typo), typo);
        if (color.HasValue)
            builder.AddComponentParameter(2, nameof(MudText.Color), color.Value);
        if (cssClass != null)
            builder.AddComponentParameter(3, nameof(MudText.Class), cssClass);
        builder.AddComponentParameter(4, nameof(MudText.ChildContent), (RenderFragment)(inner => inner.AddContent(5, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (HideWhileLoading || SelectedDetailRow == null)
        {
            ClearDisplay();
            // Resetting the fingerprint makes the same row load again once it is shown.
            _lastFingerprint = "";
            return;
        }

        var maHang = ResolveStockMaHang(SelectedDetailRow);
        var maKho = ResolveDetailMaKho(SelectedDetailRow, MasterRow, MasterSchema).Trim();
        if (string.IsNullOrWhiteSpace(maHang) || string.IsNullOrWhiteSpace(maKho))
        {
            ClearDisplay();
            _lastFingerprint = "";
            return;
        }

        // RuntimeHelpers.GetHashCode is identity-based, so a new row object with equal codes still
        // reloads, while re-renders with the same instance skip the query; e.g. hash 4711, MaHang
        // A1, MaKho K2 gives "4711:A1:K2".
        var fingerprint = $"{RuntimeHelpers.GetHashCode(SelectedDetailRow)}:{maHang}:{maKho}";
        if (string.Equals(fingerprint, _lastFingerprint, StringComparison.Ordinal))
            return;

        _lastFingerprint = fingerprint;
        await LoadStockAsync(maHang, maKho);
    }

    private void ClearDisplay()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        _lineLabel = "";
        _valueText = "";
    }

    private async Task LoadStockAsync(string maHang, string maKho)
    {
        // Cancelling the previous source makes its pending call see IsCancellationRequested, so it
        // neither writes _valueText nor re-renders.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        _lineLabel = $"{maHang} / {maKho}";
        _valueText = L["EntityDetailsGrid_CurrentStockLoading"];
        await InvokeAsync(StateHasChanged);

        try
        {
            var qty = await DetailLineOnHandStockRepository.GetCurrentStockAsync(AppDb, maHang, maKho, cancellationToken: token);
            // A newer load or a clear may have run during the await; its state must not be
            // overwritten.
            if (token.IsCancellationRequested)
                return;

            // A null quantity shows the unavailable text; otherwise up to four decimals without
            // trailing zeros, e.g. 12.50 shows as 12.5 and 3.0000 as 3, with the current culture's
            // separator.
            _valueText = qty is null
                ? L["EntityDetailsGrid_CurrentStockUnavailable"]
                : qty.Value.ToString("0.####", CultureInfo.CurrentCulture);
        }
        catch (Exception ex)
        {
            // Failures after cancellation are dropped silently; others are logged at Debug level
            // and shown as unavailable instead of reaching the page.
            if (!token.IsCancellationRequested)
            {
                Logger.LogDebug(ex, "On-hand stock readout failed for MaHang={MaHang}, MaKho={MaKho}", maHang, maKho);
                _valueText = L["EntityDetailsGrid_CurrentStockUnavailable"];
            }
        }

        if (!token.IsCancellationRequested)
            await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A non-blank MaBienThe is queried instead of MaHang; missing values read as empty.
    /// </summary>
    private static string ResolveStockMaHang(EntityRow row)
    {
        var variant = row.GetValue<string>("MaBienThe", "").Trim();
        if (!string.IsNullOrWhiteSpace(variant))
            return variant;
        return row.GetValue<string>("MaHang", "").Trim();
    }

    private static string ResolveDetailMaKho(EntityRow detailRow, EntityRow? masterRow, EntitySchema? masterSchema)
    {
        var onDetail = detailRow.GetValue<string>("MaKho", "").Trim();
        if (!string.IsNullOrWhiteSpace(onDetail))
            return onDetail;

        // The master's MaKho is used only when the master schema declares that column
        // (case-insensitive) and a master row exists; an empty result makes OnParametersSetAsync
        // clear the readout.
        if (masterSchema != null &&
            masterSchema.Columns.Any(c => string.Equals(c.Name, "MaKho", StringComparison.OrdinalIgnoreCase)) &&
            masterRow != null)
        {
            return masterRow.GetValue<string>("MaKho", "").Trim();
        }

        return "";
    }

    public ValueTask DisposeAsync()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        return ValueTask.CompletedTask;
    }
}
