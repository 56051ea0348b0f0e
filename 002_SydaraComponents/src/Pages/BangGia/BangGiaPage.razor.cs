/*
 * Drives one price-list page shared by three routes, whose path picks a route key that maps to a
 * LoaiBG of 0, 1 or 2 for prefilling a new master. Each bulk action on the selected master
 * (percent or amount change of Gia1, filling missing goods, taking the latest invoiced price) has
 * a matching Can* predicate and its own guard. It asks for confirmation, calls
 * BangGiaPageRepository, then bumps _groupedRowsReloadNonce before awaiting the list context's
 * refresh. The last successful percent or amount change is kept in a single snapshot so it can be
 * undone once for the same master. The LocationChanged handler added in OnInitialized is removed
 * in Dispose.
 */
using Sydara.Components.Shared.Dialogs;
using Sydara.Components.Views.MasterView;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Pages.BangGia;

[Authorize]
[Route("/bh/BangGiaSi")]
[Route("/bh/BangGiaLe")]
[Route("/mh/BangGiaMua")]
public partial class BangGiaPage : IDisposable
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private AppDatabase AppDb { get; set; } = null!;

    /// <summary>
    /// Route key, always one of BangGiaSi, BangGiaLe or BangGiaMua; TryResolveLoaiBgFromRoute maps
    /// it to 0, 1 or 2.
    /// </summary>
    private string _resolvedEntityKey = "BangGiaSi";
    /// <summary>
    /// Unsigned step sizes for the adjust panel. The sign comes from the increase flag when
    /// applying, so each must be above zero for an adjustment to run.
    /// </summary>
    private decimal _percentValue;
    private decimal _amountValue;
    private bool _adjustPanelExpanded;
    /// <summary>
    /// Busy flags, set for the duration of the database call. They make a second run return early
    /// and disable the matching Can* checks until the finally block clears them.
    /// </summary>
    private bool _fillMissingLoading;
    private bool _updateLatestPriceLoading;
    /// <summary>
    /// Bumped before each context refresh that follows a data change, so rows keyed on it reload
    /// even when the selected master stays the same.
    /// </summary>
    private int _groupedRowsReloadNonce;
    /// <summary>
    /// Bumped by StartAddDetailRowAsync when a master is selected; each new value asks the grid to
    /// start a new row.
    /// </summary>
    private int _startCreateNonce;
    /// <summary>
    /// Only the latest successful adjustment is remembered. A new one overwrites it and a revert
    /// clears it, so at most one undo is possible.
    /// </summary>
    private LastAdjustmentSnapshot? _lastAdjustment;

    /// <summary>
    /// The key is re-resolved on every parameter set. The same component instance is reused when
    /// navigating between the three routes, and that brings no parameter set, so each navigation
    /// re-resolves it too (OnLocationChanged).
    /// </summary>
    protected override void OnParametersSet()
    {
        _resolvedEntityKey = ResolveEntityKeyFromRoute();
    }

    protected override void OnInitialized()
    {
        // Subscribed once per instance. Dispose removes the handler so navigation no longer calls
        // into a disposed page.
        Navigation.LocationChanged += OnLocationChanged;
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        _resolvedEntityKey = ResolveEntityKeyFromRoute();
        // The event can be raised outside the renderer's context, so the re-render goes through
        // InvokeAsync; the returned task is not awaited.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        Navigation.LocationChanged -= OnLocationChanged;
    }

    private static string? NormalizeFilters(string? value)
    {
        // Null, empty or all-whitespace input becomes null; otherwise the trimmed text is
        // returned, e.g. "  ABC " gives "ABC".
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    private bool CanAdjust(SelectableEditListContext context)
    {
        // Every bulk action needs edit mode and a non-blank selected master; the other Can* checks
        // build on this one.
        return context.EditMode && !string.IsNullOrWhiteSpace(context.SelectedGroup);
    }

    private bool CanApplyPercent(SelectableEditListContext context)
    {
        // A zero or negative step disables the action; ApplyAdjustByPercentAsync repeats the check
        // and shows a warning.
        return CanAdjust(context) && _percentValue > 0m;
    }

    private bool CanApplyAmount(SelectableEditListContext context)
    {
        return CanAdjust(context) && _amountValue > 0m;
    }

    private bool CanAddDetails(SelectableEditListContext context)
    {
        if (!context.EditMode)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(context.SelectedGroup))
        {
            // No master is selected yet: allow create flow when master table has a primary key.
            return context.MasterSchema?.GetPrimaryKeyColumn() != null;
        }

        // With a master selected, adding rows needs a detail schema with a primary key; a null
        // schema gives false.
        return context.DetailSchema?.GetPrimaryKeyColumn() != null;
    }

    private bool CanFillMissingMaHang(SelectableEditListContext context)
    {
        return CanAdjust(context) && !_fillMissingLoading;
    }

    private bool CanUpdateLatestPrice(SelectableEditListContext context)
    {
        // Also needs the selected master's LoaiBG field to parse as 0, 1 or 2, the value
        // UpdateLatestPriceAsync sends to the query.
        return CanAdjust(context) && !_updateLatestPriceLoading && TryGetLoaiBg(context, out _);
    }

    private Task OnPercentValueChanged(decimal value)
    {
        // Only stores the value; the completed task lets it serve as an asynchronous change
        // handler.
        _percentValue = value;
        return Task.CompletedTask;
    }

    private Task OnAmountValueChanged(decimal value)
    {
        _amountValue = value;
        return Task.CompletedTask;
    }

    private void SetPercentPreset(decimal value)
    {
        // Presets overwrite the step without validation; a preset of 0 leaves the apply actions
        // disabled.
        _percentValue = value;
    }

    private void SetAmountPreset(decimal value)
    {
        _amountValue = value;
    }

    private void ToggleAdjustPanel()
    {
        _adjustPanelExpanded = !_adjustPanelExpanded;
    }

    /// <summary>
    /// The grid reloads its rows only when this page's nonce moves; the list's own refresh
    /// reloads the selected master.
    /// </summary>
    private async Task RefreshGridAsync(SelectableEditListContext context)
    {
        // The nonce changes before the await, so the render caused by the refresh already sees the
        // new value.
        _groupedRowsReloadNonce++;
        await context.RefreshAsync();
    }

    private async Task StartAddDetailRowAsync(SelectableEditListContext context)
    {
        // Without a master the add action creates a master instead; no detail row can be added
        // until one exists.
        if (string.IsNullOrWhiteSpace(context.SelectedGroup))
        {
            await OpenCreateMasterDialogAsync(context);
            return;
        }

        // The grid owns add-row state, so increment nonce to let it react.
        _startCreateNonce++;
    }

    private async Task OpenCreateMasterDialogAsync(SelectableEditListContext context)
    {
        // Without a master schema there is nothing to edit, so the call does nothing.
        if (context.MasterSchema == null)
        {
            return;
        }

        try
        {
            // Prefilled with the route's LoaiBG, so a master created here gets the list type of
            // the current route.
            IReadOnlyDictionary<string, string> createPrefill = BuildMasterCreatePrefill();
            DialogParameters<EntityQuickEditDialog> parameters = new()
            {
                { x => x.Schema, context.MasterSchema },
                { x => x.IsCreate, true },
                { x => x.CreatePrefill, createPrefill }
            };
            DialogOptions options = new()
            {
                CloseButton = true,
                MaxWidth = MaxWidth.Large,
                FullWidth = true
            };

            IDialogReference dialog = await DialogService.ShowAsync<EntityQuickEditDialog>(
                L["Shared_Title_Create"],
                parameters,
                options);
            DialogResult? result = await dialog.Result;

            // A null result or a cancelled dialog leaves the grid as is; only a confirmed save
            // reloads it.
            if (result != null && !result.Canceled)
            {
                _groupedRowsReloadNonce++;
                await context.RefreshAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure from opening or awaiting the dialog is shown as an error toast instead
            // of propagating.
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Row editor of the grid: "Thêm" hands over a draft row holding only the list key (create), a
    /// row's edit button a listed row (edit by its key).
    /// </summary>
    private async Task OpenDetailRowDialogAsync(SelectableEditListContext context, EntityRow row)
    {
        // A missing or blank key marks the row as a draft, so the dialog opens in create mode with
        // an empty PrimaryKey.
        string pk = row.GetPrimaryKeyValue(context.DetailSchema) ?? "";
        bool isCreate = string.IsNullOrWhiteSpace(pk);
        try
        {
            // Every column of the row is passed as text in a case-insensitive map, with nulls as
            // empty strings. A draft that carries only the list key therefore prefills just that
            // field.
            DialogParameters<EntityQuickEditDialog> parameters = new()
            {
                { x => x.Schema, context.DetailSchema },
                { x => x.IsCreate, isCreate },
                { x => x.PrimaryKey, pk },
                { x => x.CreatePrefill, row.ToDictionary(kv => kv.Key, kv => Convert.ToString(kv.Value) ?? "", StringComparer.OrdinalIgnoreCase) }
            };
            DialogOptions options = new() { CloseButton = true, MaxWidth = MaxWidth.Large, FullWidth = true };

            IDialogReference dialog = await DialogService.ShowAsync<EntityQuickEditDialog>(
                L[isCreate ? "Shared_Title_Create" : "Shared_Button_Edit"],
                parameters,
                options);
            DialogResult? result = await dialog.Result;
            if (result != null && !result.Canceled)
            {
                // Goes through RefreshGridAsync, so both the grid rows and the selected master
                // reload.
                await RefreshGridAsync(context);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    private IReadOnlyDictionary<string, string> BuildMasterCreatePrefill()
    {
        int? loaiBg = TryResolveLoaiBgFromRoute();

        // With no LoaiBG mapping for the key, an empty case-insensitive map is returned.
        if (!loaiBg.HasValue)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["LoaiBG"] = loaiBg.Value.ToString()
        };
    }

    private int? TryResolveLoaiBgFromRoute()
    {
        // Lower-cased so letter case does not matter: BangGiaSi is 0, BangGiaLe 1, BangGiaMua 2.
        return _resolvedEntityKey.ToLowerInvariant() switch
        {
            "banggiasi" => 0,
            "banggiale" => 1,
            "banggiamua" => 2,
            _ => null
        };
    }

    private string ResolveEntityKeyFromRoute()
    {
        // Route constraints already bound this page to one entity:
        // /bh/BangGiaSi, /bh/BangGiaLe, /mh/BangGiaMua
        string path = new Uri(Navigation.Uri).AbsolutePath.TrimEnd('/');
        // The trailing slash is trimmed first, so "/bh/BangGiaLe/" still matches. Matching on the
        // end allows a base path before the route.
        if (path.EndsWith("/bh/BangGiaSi", StringComparison.OrdinalIgnoreCase))
        {
            return "BangGiaSi";
        }

        if (path.EndsWith("/bh/BangGiaLe", StringComparison.OrdinalIgnoreCase))
        {
            return "BangGiaLe";
        }

        if (path.EndsWith("/mh/BangGiaMua", StringComparison.OrdinalIgnoreCase))
        {
            return "BangGiaMua";
        }

        // Any other path falls back to BangGiaSi, the same as the field's initial value.
        return "BangGiaSi";
    }

    private async Task ApplyAdjustByPercentAsync(SelectableEditListContext context, bool increase)
    {
        // The trimmed master code is both the value checked here and the one sent to the update.
        string? maBg = context.SelectedGroup?.Trim();
        if (string.IsNullOrWhiteSpace(maBg))
        {
            return;
        }

        if (_percentValue <= 0m)
        {
            Snackbar.Add(L["BangGia_Adjust_Error_InvalidPercent"], Severity.Warning);
            return;
        }

        // The step is stored unsigned and the sign is applied here, e.g. a step of 10 gives +10
        // for increase and -10 for decrease.
        decimal signedPercent = increase ? _percentValue : -_percentValue;
        string opLabel = increase
            ? L["BangGia_Adjust_Button_IncreasePercent"].Value
            : L["BangGia_Adjust_Button_DecreasePercent"].Value;
        // The confirmation shows the unsigned value with the operation label. The same label and
        // value form the description the revert prompt shows later.
        LocalizedString confirmMessage = L["BangGia_Adjust_Confirm_Percent", opLabel, _percentValue, maBg];

        if (!await ConfirmAdjustmentAsync(confirmMessage))
        {
            return;
        }

        await ApplyAdjustmentAsync(
            context,
            maBg,
            percentDelta: signedPercent,
            amountDelta: null,
            description: $"{opLabel} {_percentValue}%");
    }

    private async Task ApplyAdjustByAmountAsync(SelectableEditListContext context, bool increase)
    {
        string? maBg = context.SelectedGroup?.Trim();
        if (string.IsNullOrWhiteSpace(maBg))
        {
            return;
        }

        if (_amountValue <= 0m)
        {
            Snackbar.Add(L["BangGia_Adjust_Error_InvalidAmount"], Severity.Warning);
            return;
        }

        // Same flow as the percent case, except the amount is an absolute change to Gia1 and
        // percentDelta stays null.
        decimal signedAmount = increase ? _amountValue : -_amountValue;
        string opLabel = increase
            ? L["BangGia_Adjust_Button_IncreaseAmount"].Value
            : L["BangGia_Adjust_Button_DecreaseAmount"].Value;
        LocalizedString confirmMessage = L["BangGia_Adjust_Confirm_Amount", opLabel, _amountValue, maBg];

        if (!await ConfirmAdjustmentAsync(confirmMessage))
        {
            return;
        }

        await ApplyAdjustmentAsync(
            context,
            maBg,
            percentDelta: null,
            amountDelta: signedAmount,
            description: $"{opLabel} {_amountValue}");
    }

    private async Task ApplyAdjustmentAsync(
        SelectableEditListContext context,
        string maBg,
        decimal? percentDelta,
        decimal? amountDelta,
        string description)
    {
        try
        {
            // Exactly one of percentDelta and amountDelta is non-null here; the repository returns
            // the number of price rows changed.
            int affected = await BangGiaPageRepository.AdjustPriceGia1Async(
                AppDb,
                maBg,
                percentDelta,
                amountDelta);

            // When no row changed, no snapshot is taken, so any earlier adjustment stays the one
            // that can be reverted.
            if (affected <= 0)
            {
                Snackbar.Add(L["BangGia_Adjust_Msg_NoRowsAffected"], Severity.Info);
                return;
            }

            // Replaces any earlier snapshot, even one for a different master.
            _lastAdjustment = new LastAdjustmentSnapshot(
                MaBg: maBg,
                PercentDelta: percentDelta,
                AmountDelta: amountDelta,
                Description: description,
                AffectedRows: affected);

            _groupedRowsReloadNonce++;
            await context.RefreshAsync();
            Snackbar.Add(L["BangGia_Adjust_Msg_Success", affected, "Gia1"], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    private bool CanRevert(SelectableEditListContext context)
    {
        if (!context.EditMode || _lastAdjustment == null)
        {
            return false;
        }

        // Revert is offered only while the same master is selected, comparing trimmed codes
        // case-insensitively.
        return string.Equals(context.SelectedGroup?.Trim(), _lastAdjustment.MaBg, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<bool> ConfirmAdjustmentAsync(string message)
    {
        bool? confirm = await DialogService.ShowMessageBoxAsync(
            title: L["BangGia_Adjust_Confirm_Title"],
            message: message,
            yesText: L["Shared_Button_Apply"],
            cancelText: L["Shared_Button_Cancel"]);

        // A message box closed without a choice returns null, which counts as a refusal.
        return confirm == true;
    }

    private async Task RevertLastAdjustmentAsync(SelectableEditListContext context)
    {
        // Checked again when invoked, because the selection or snapshot may have changed since the
        // predicate last ran.
        if (!CanRevert(context) || _lastAdjustment == null)
        {
            return;
        }

        // Copied to a local so the values used below stay fixed while the confirmation is awaited.
        LastAdjustmentSnapshot snapshot = _lastAdjustment;

        bool? confirm = await DialogService.ShowMessageBoxAsync(
            title: L["BangGia_Adjust_Revert_Confirm_Title"],
            message: L["BangGia_Adjust_Revert_Confirm_Message", snapshot.Description, snapshot.MaBg],
            yesText: L["BangGia_Adjust_Button_RevertLast"],
            cancelText: L["Shared_Button_Cancel"]);

        if (confirm != true)
        {
            return;
        }

        decimal? revertPercent = null;
        decimal? revertAmount = null;

        if (snapshot.PercentDelta.HasValue)
        {
            // A percent change multiplies prices by this factor, so the revert uses its inverse.
            // For example, +10% gives factor 1.1, inverse 0.90909… and a revert percent of about
            // -9.0909%.
            decimal factor = 1m + (snapshot.PercentDelta.Value / 100m);
            // A -100% change set prices to zero, which no percentage can undo, so that case is
            // refused.
            if (factor == 0m)
            {
                Snackbar.Add(L["BangGia_Adjust_Revert_Error_Unsupported"], Severity.Error);
                return;
            }

            decimal inverseFactor = 1m / factor;
            decimal inversePercent = (inverseFactor - 1m) * 100m;
            revertPercent = inversePercent;
        }
        else if (snapshot.AmountDelta.HasValue)
        {
            // An amount change is undone by the same amount with the opposite sign, e.g. +5000 is
            // reverted by -5000.
            revertAmount = -snapshot.AmountDelta.Value;
        }
        else
        {
            Snackbar.Add(L["BangGia_Adjust_Revert_Error_Unsupported"], Severity.Error);
            return;
        }

        try
        {
            // Runs the same UPDATE as an adjustment, with the inverse deltas, over the active rows
            // of the master.
            int affected = await BangGiaPageRepository.RevertAdjustPriceGia1Async(
                AppDb,
                snapshot.MaBg,
                revertPercent,
                revertAmount);

            // The snapshot is cleared once the call succeeds, whatever the affected count. If the
            // call throws, the snapshot stays so the revert can be tried again.
            _lastAdjustment = null;
            _groupedRowsReloadNonce++;
            await context.RefreshAsync();
            Snackbar.Add(L["BangGia_Adjust_Revert_Msg_Success", affected], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    private async Task FillMissingMaHangAsync(SelectableEditListContext context)
    {
        string? maBg = context.SelectedGroup?.Trim();
        // Returns while a previous fill is still running, so a second click does nothing.
        if (string.IsNullOrWhiteSpace(maBg) || _fillMissingLoading)
        {
            return;
        }

        bool? confirm = await DialogService.ShowMessageBoxAsync(
            title: L["BangGia_FillMissing_Confirm_Title"],
            message: L["BangGia_FillMissing_Confirm_Message", maBg],
            yesText: L["Shared_Button_Apply"],
            cancelText: L["Shared_Button_Cancel"]);

        if (confirm != true)
        {
            return;
        }

        try
        {
            // The flag is set and a render forced before the await, so the busy state shows during
            // the database call.
            _fillMissingLoading = true;
            StateHasChanged();

            int affected = await BangGiaPageRepository.FillMissingMaHangAsync(AppDb, maBg);

            // First refresh grouped rows (master dropdown), then refresh detail rows.
            _groupedRowsReloadNonce++;
            await context.RefreshAsync();

            // The refresh runs before the count check, so the view reloads even when nothing was
            // filled.
            if (affected <= 0)
            {
                Snackbar.Add(L["BangGia_FillMissing_Msg_NoRows"], Severity.Info);
                return;
            }

            Snackbar.Add(L["BangGia_FillMissing_Msg_Success", affected], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            // Cleared in finally, so an error or the early return on zero rows still re-enables
            // the action.
            _fillMissingLoading = false;
        }
    }

    private async Task UpdateLatestPriceAsync(SelectableEditListContext context)
    {
        string? maBg = context.SelectedGroup?.Trim();
        if (string.IsNullOrWhiteSpace(maBg))
        {
            return;
        }

        // The list type comes from the selected master's own LoaiBG field, not from the route.
        if (!TryGetLoaiBg(context, out int loaiBg))
        {
            Snackbar.Add(L["BangGia_UpdateLatest_Error_InvalidLoaiBG"], Severity.Warning);
            return;
        }

        bool? confirm = await DialogService.ShowMessageBoxAsync(
            title: L["BangGia_UpdateLatest_Confirm_Title"],
            message: L["BangGia_UpdateLatest_Confirm_Message", maBg],
            yesText: L["Shared_Button_Apply"],
            cancelText: L["Shared_Button_Cancel"]);

        if (confirm != true)
        {
            return;
        }

        try
        {
            _updateLatestPriceLoading = true;
            StateHasChanged();

            // loaiBg picks which invoice type supplies the latest price of each item.
            int affected = await BangGiaPageRepository.UpdateLatestPriceGia1Async(AppDb, maBg, loaiBg);

            _groupedRowsReloadNonce++;
            await context.RefreshAsync();

            if (affected <= 0)
            {
                Snackbar.Add(L["BangGia_UpdateLatest_Msg_NoRows"], Severity.Info);
                return;
            }

            Snackbar.Add(L["BangGia_UpdateLatest_Msg_Success", affected], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _updateLatestPriceLoading = false;
        }
    }

    private static bool TryGetLoaiBg(SelectableEditListContext context, out int loaiBg)
    {
        // A missing master model or field gives an empty string, which does not parse, so the
        // result is false.
        loaiBg = 0;
        string raw = (context.MasterModel?.GetValue("LoaiBG", "") ?? "").Trim();
        if (int.TryParse(raw, out loaiBg))
        {
            // A parsed value outside 0..2, e.g. 3, returns false even though loaiBg holds that
            // number.
            return loaiBg is >= 0 and <= 2;
        }

        return false;
    }

    /// <summary>
    /// Holds what is needed to undo one adjustment; the inverse is computed from PercentDelta or
    /// AmountDelta.
    /// </summary>
    private sealed record LastAdjustmentSnapshot(
        string MaBg,
        decimal? PercentDelta,
        decimal? AmountDelta,
        string Description,
        int AffectedRows);
}
