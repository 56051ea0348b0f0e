/*
 * Loads the price-list rows for the item whose code comes from the bound Model and lets the user
 * edit and save each row's first price. OnParametersSetAsync reads the code: a blank code clears
 * everything, and a code equal to the last completed query is not reloaded; otherwise it calls
 * LoadPricesAsync. A version counter lets only the newest load write rows, errors and the loading
 * flag. Saving compares each row's draft Gia1 with OriginalGia1, marks one row key as saving, and
 * on success makes the saved value the new baseline.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.HangHoa;

public partial class HangHoaPriceSection : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Inject] private AppDatabase AppDb { get; set; } = default!;

    [Parameter, EditorRequired] public EntityRow Model { get; set; } = default!;

    private string _maHang = "";
    private string? _lastQueriedMaHang;
    private bool _loadingPrices;
    private string? _priceLoadError;
    private List<HangHoaBangGiaPriceRow> _priceRows = new();
    private string? _savingGia1RowKey;
    private int _priceLoadVersion;

    protected override async Task OnParametersSetAsync()
    {
        var maHang = Model.GetValue("MaHang", "").Trim();
        _maHang = maHang;

        if (string.IsNullOrWhiteSpace(_maHang))
        {
            _priceRows = new();
            _lastQueriedMaHang = null;
            _priceLoadError = null;
            // Bumping the version makes any load still in flight drop its result, because that
            // load compares its captured version with this counter.
            _priceLoadVersion++;
            _loadingPrices = false;
            return;
        }

        // _lastQueriedMaHang is set only when the current load finishes, including a failed one,
        // so a code that errored is not retried until the code changes.
        if (string.Equals(_lastQueriedMaHang, _maHang, System.StringComparison.Ordinal))
        {
            // A query still running is for another code; dropping it keeps its rows out.
            if (_loadingPrices)
            {
                _priceLoadVersion++;
                _loadingPrices = false;
            }
            return;
        }

        await LoadPricesAsync();
    }

    private async Task LoadPricesAsync()
    {
        if (string.IsNullOrWhiteSpace(_maHang))
            return;

        // Each load captures its own version; a later load or parameter change increments the
        // counter, and the checks below then drop the stale result.
        var version = ++_priceLoadVersion;
        // Copied so the finally block records the code that was actually queried, even if _maHang
        // changes during the await.
        var maHang = _maHang;
        _loadingPrices = true;
        _priceLoadError = null;
        await InvokeAsync(StateHasChanged);

        try
        {
            var rows = await HangHoaPriceRepository.LoadPricesAsync(AppDb, maHang);
            if (version != _priceLoadVersion)
                return;
            _priceRows = rows.Select(r => new HangHoaBangGiaPriceRow
            {
                MaBG = r.MaBG,
                TenBG_V = r.TenBG_V,
                LoaiBG = r.LoaiBG,
                MaDVT = r.MaDVT,
                Gia1 = r.Gia1,
                Gia2 = r.Gia2,
                Gia3 = r.Gia3,
                Gia4 = r.Gia4,
                Gia5 = r.Gia5,
                OriginalGia1 = r.Gia1
            }).ToList();
            foreach (var r in _priceRows)
                r.OriginalGia1 = r.Gia1;
        }
        catch (System.Exception ex)
        {
            if (version != _priceLoadVersion)
                return;
            _priceLoadError = ex.Message;
            _priceRows = new();
        }
        finally
        {
            // A stale load leaves the loading flag and last-queried code to the newer load that
            // superseded it.
            if (version == _priceLoadVersion)
            {
                _loadingPrices = false;
                _lastQueriedMaHang = maHang;
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Unknown values are shown as plain invariant numbers, e.g. 5 becomes "5".
    /// </summary>
    private string FormatLoaiBG(int value) =>
        value switch
        {
            0 => L["HangHoa_LoaiBG_GiaSi"],
            1 => L["HangHoa_LoaiBG_GiaLe"],
            2 => L["HangHoa_LoaiBG_GiaMua"],
            _ => value.ToString(CultureInfo.InvariantCulture)
        };

    private sealed class HangHoaBangGiaPriceRow
    {
        public string MaBG { get; set; } = "";
        public string TenBG_V { get; set; } = "";
        public int LoaiBG { get; set; }
        public string MaDVT { get; set; } = default!;
        public decimal? Gia1 { get; set; }
        public decimal? OriginalGia1 { get; set; }
        public decimal? Gia2 { get; set; }
        public decimal? Gia3 { get; set; }
        public decimal? Gia4 { get; set; }
        public decimal? Gia5 { get; set; }
    }

    private static string Gia1RowKey(HangHoaBangGiaPriceRow row) => row.MaBG + "\u001e" + row.MaDVT;

    private bool IsGia1RowSaving(HangHoaBangGiaPriceRow row) =>
        string.Equals(_savingGia1RowKey, Gia1RowKey(row), System.StringComparison.Ordinal);

    private static bool Gia1ValuesDiffer(decimal? a, decimal? b)
    {
        // Null counts as zero, so changing null to 0 is not treated as an edit.
        var av = a ?? 0m;
        var bv = b ?? 0m;
        return av != bv;
    }

    private bool CanSaveGia1(HangHoaBangGiaPriceRow row) =>
        !IsGia1RowSaving(row) && Gia1ValuesDiffer(row.Gia1, row.OriginalGia1);

    private void OnGia1DraftChanged(HangHoaBangGiaPriceRow row, decimal? value)
    {
        row.Gia1 = value;
        StateHasChanged();
    }

    private async Task SaveGia1Async(HangHoaBangGiaPriceRow row)
    {
        // Blocks a second save of the same row while one is running, and skips unchanged values.
        if (!CanSaveGia1(row) || string.IsNullOrWhiteSpace(_maHang))
            return;

        _savingGia1RowKey = Gia1RowKey(row);
        await InvokeAsync(StateHasChanged);
        try
        {
            var n = await HangHoaPriceRepository.UpdateGia1Async(AppDb, row.MaBG, _maHang, row.MaDVT, row.Gia1);
            // With zero affected rows, OriginalGia1 stays unchanged, so the row can still be saved
            // again.
            if (n == 0)
            {
                Snackbar.Add(L["HangHoa_Price_Gia1_NotUpdated"], Severity.Warning);
                return;
            }

            row.OriginalGia1 = row.Gia1;
            Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
        }
        catch (System.Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            // Cleared whatever the outcome, so the row's save control becomes usable again.
            _savingGia1RowKey = null;
            await InvokeAsync(StateHasChanged);
        }
    }
}
