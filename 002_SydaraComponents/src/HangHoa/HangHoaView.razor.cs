/*
 * Loads one product row by the primary key parameter, then an overview snapshot for it over a
 * chosen number of months, and holds the flags the markup reads. OnParametersSetAsync resets
 * state, resolves the schema, fetches the row and copies it. LoadOverviewAsync then asks
 * HangHoaOverviewRepository for the snapshot using the row's MaHang. Changing the period reruns
 * only that second step.
 */
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Sydara.Components.HangHoa;

/// <summary>
/// Read-only product overview: wholesale and retail totals, monthly wholesale sales, top customers
/// and recent sales for the chosen period.
/// </summary>
public partial class HangHoaView : EntityViewViewBase
{
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] private IEntityRepository Repository { get; set; } = default!;
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private EntityNavigation Navigation { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private ILogger<HangHoaView> Logger { get; set; } = default!;

    private EntitySchema? _schema;
    private EntityRow? _model;
    private bool _loading = true;
    private string? _error;
    private int _periodMonths = 6;
    private HangHoaOverviewSnapshot? _overview;

    /// <summary>
    /// Runs on every parameter change, so the old error and overview are cleared first; the finally
    /// block clears _loading on each path that enters the try, including the missing-row return.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = null;
        _overview = null;

        var pk = (PrimaryKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(pk))
        {
            _error = L["MasterDetailEdit_MissingPrimaryKeyShort"];
            _loading = false;
            return;
        }

        try
        {
            _schema = await SchemaMenuRepository.ResolveEntitySchemaAsync("HangHoa");
            var row = await Repository.GetByPrimaryKeyAsync(_schema, pk);
            if (row == null)
            {
                _error = L["MasterDetailEdit_NoRowFoundForPrimaryKey", pk];
                return;
            }

            _model = new EntityRow(row);
            await LoadOverviewAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "HangHoaView load failed for {PrimaryKey}", pk);
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task LoadOverviewAsync()
    {
        // When called from OnParametersSetAsync, a blank MaHang leaves _overview null, since that
        // method already cleared it.
        var maHang = _model?.GetValue("MaHang", "")?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(maHang))
            return;

        _overview = await HangHoaOverviewRepository.LoadAsync(AppDb, maHang, _periodMonths);
    }

    private async Task OnPeriodMonthsChangedAsync(int months)
    {
        // This path leaves _loading and _error untouched; it only reruns the snapshot query and
        // then asks for a re-render through InvokeAsync.
        _periodMonths = months;
        await LoadOverviewAsync();
        await InvokeAsync(StateHasChanged);
    }

    private void NavigateToEdit()
    {
        var pk = _model?.GetPrimaryKeyValue(_schema!)?.Trim();
        if (string.IsNullOrWhiteSpace(pk))
            return;

        Navigation.NavigateToEdit("dm", "HangHoa", pk);
    }

    private void BackToList() => Navigation.NavigateToList("dm", "HangHoa");

    /// <summary>
    /// 3 and 6 have their own labels; any other value, 12 included, shows the 12-month label.
    /// </summary>
    private string PeriodLabel => _periodMonths switch
    {
        3 => L["HangHoa_View_Period_3Months"],
        6 => L["HangHoa_View_Period_6Months"],
        _ => L["HangHoa_View_Period_12Months"]
    };
}
