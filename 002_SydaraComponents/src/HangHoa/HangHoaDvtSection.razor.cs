/*
 * Loads, edits and saves the list of HangHoaDvtRow entries that belong to the MaHang value read
 * from the parent Model. OnParametersSetAsync loads the option list and then the rows, and it
 * loads again only when MaHang changes; _lastLoadedMaHangDvt records the last MaHang loaded. Edit
 * handlers change the rows in _dvtRows in memory, and nothing is written until SaveDvtRowsAsync
 * runs. That method validates the rows and sends them, with the IDs captured at load time, to
 * HangHoaDvtRepository, then loads them again. Rows are copied between the repository's row type
 * and the private row class in both directions.
 */
using System.Globalization;
using Sydara.Initialize;
using Sydara.Schema;
using MudBlazor;

namespace Sydara.Components.HangHoa;

public partial class HangHoaDvtSection :
    Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Parameter]
    [Microsoft.AspNetCore.Components.EditorRequired]
    public EntitySchema Schema { get; set; } = null!;

    /// <summary>
    /// Besides MaHang, Model supplies the DVT and MaDVTCW values, which SaveDvtRowsAsync forbids as
    /// a row's MaDVT.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    [Microsoft.AspNetCore.Components.EditorRequired]
    public EntityRow Model { get; set; } = null!;

    [Microsoft.AspNetCore.Components.Parameter]
    public bool IsCreate { get; set; }

    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback<string> FormFieldChanged { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    private MudBlazor.ISnackbar Snackbar { get; set; } = null!;

    [Microsoft.AspNetCore.Components.Inject]
    private AppDatabase AppDb { get; set; } = null!;

    private string _maHang = "";

    private List<HangHoaDvtRow> _dvtRows = new List<HangHoaDvtRow>();
    /// <summary>
    /// Holds the IDs returned by the last successful load. RemoveDvtRow does not change it, so
    /// after an edit it can differ from the IDs still in _dvtRows.
    /// </summary>
    private HashSet<long> _loadedDvtRowIds = new HashSet<long>();

    private List<DonViTinhOption> _donViTinhOptions = new List<DonViTinhOption>();

    private EntityColumn? _dvtColumn;
    private EntityColumn? _maDvtcwColumn;
    private EntityColumn? _hsqdcwColumn;
    /// <summary>
    /// Holds the MaHang of the last load. Null forces the next OnParametersSetAsync to load again.
    /// </summary>
    private string? _lastLoadedMaHangDvt;

    protected override async System.Threading.Tasks.Task OnParametersSetAsync()
    {
        // The three column lookups run on every parameter set and yield null when the schema lacks
        // the column.
        _dvtColumn = Schema.Columns.FirstOrDefault(c =>
            string.Equals(c.Name, "DVT", StringComparison.OrdinalIgnoreCase));
        _maDvtcwColumn = Schema.Columns.FirstOrDefault(c =>
            string.Equals(c.Name, "MaDVTCW", StringComparison.OrdinalIgnoreCase));

        _hsqdcwColumn = Schema.Columns.FirstOrDefault(c =>
            string.Equals(c.Name, "HSQDCW", StringComparison.OrdinalIgnoreCase));

        var newMaHang = Model.GetValue("MaHang", "").Trim();
        _maHang = newMaHang;

        // A blank MaHang clears the rows, the IDs and the error and skips loading. The option list
        // is kept.
        if (string.IsNullOrWhiteSpace(_maHang))
        {
            _dvtRows = new List<HangHoaDvtRow>();
            _loadedDvtRowIds = new HashSet<long>();
            _lastLoadedMaHangDvt = null;
            _dvtLoadError = null;
            return;
        }

        // Skips the reload when MaHang is unchanged, so a re-render by the parent does not replace
        // _dvtRows and discard unsaved edits.
        if (string.Equals(_lastLoadedMaHangDvt, _maHang, StringComparison.Ordinal))
        {
            return;
        }

        // Options must load first, because LoadDvtRowsAsync inserts missing codes into
        // _donViTinhOptions and a later option load would replace the list and drop them.
        await LoadDonViTinhOptionsAsync();
        await LoadDvtRowsAsync();
        // Both loads catch their own exceptions, so this line also runs after a failed load, and
        // the same MaHang is not tried again until it changes.
        _lastLoadedMaHangDvt = _maHang;
    }

    /// <summary>
    /// With no delegate bound, the call completes at once and does nothing.
    /// </summary>
    private System.Threading.Tasks.Task ForwardFieldChangedAsync(string columnName)
    {
        if (!FormFieldChanged.HasDelegate)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }
        return FormFieldChanged.InvokeAsync(columnName);
    }

    /// <summary>
    /// EditableWhen names a Model column, optionally prefixed with '!' to negate it. For example,
    /// "!X" gives false when Model's X parses as true. A blank expression or a lone "!" counts as
    /// no condition.
    /// </summary>
    private bool IsColumnEditable(EntityColumn c)
    {
        if (!c.Editable)
        {
            return false;
        }

        var expr = c.EditableWhen?.Trim();
        if (string.IsNullOrWhiteSpace(expr))
        {
            return true;
        }

        var negated = expr.StartsWith('!');
        var colName = negated ? expr.Substring(1).Trim() : expr;
        if (string.IsNullOrWhiteSpace(colName))
        {
            return true;
        }

        var raw = Model.GetValue(colName, "");
        var flag = EntityFormColumns.ParseBool(raw);
        return negated ? !flag : flag;
    }

    /// <summary>
    /// A failure leaves an empty list and shows nothing, so AddDvtRow then defaults MaDVT to "".
    /// </summary>
    private async System.Threading.Tasks.Task LoadDonViTinhOptionsAsync()
    {
        try
        {
            var options = await HangHoaDvtRepository.LoadDonViTinhOptionsAsync(AppDb);
            _donViTinhOptions = options
                .Select(o => new DonViTinhOption { Code = o.Code, Label = o.Label })
                .ToList();
        }
        catch
        {
            _donViTinhOptions = new List<DonViTinhOption>();
        }
    }

    private bool _loadingDvtRows;
    private bool _savingDvtRows;
    private string? _dvtLoadError;

    private async System.Threading.Tasks.Task LoadDvtRowsAsync()
    {
        if (string.IsNullOrWhiteSpace(_maHang))
        {
            return;
        }

        // The flag is set and a render is forced before the await so the loading state shows
        // during the query.
        _loadingDvtRows = true;
        _dvtLoadError = null;
        await InvokeAsync(StateHasChanged);

        try
        {
            var rows = await HangHoaDvtRepository.LoadDvtRowsAsync(AppDb, _maHang);
            _dvtRows = rows.Select(r => new HangHoaDvtRow
            {
                ID = r.ID,
                MaHang = r.MaHang,
                MaDVT = r.MaDVT,
                DienGiai = r.DienGiai,
                HeSoQD = r.HeSoQD,
                CoBan = r.CoBan,
                Ban = r.Ban,
                Mua = r.Mua,
                MaBienThe = r.MaBienThe,
            }).ToList();

            // Turns nulls into "" and trims each field. A code that is missing from the options,
            // compared case-insensitively, is inserted at the front with the code as its label, so
            // an existing value still has a matching option.
            foreach (var r in _dvtRows)
            {
                r.MaHang = (r.MaHang ?? "").Trim();
                r.MaDVT = (r.MaDVT ?? "").Trim();
                r.DienGiai = (r.DienGiai ?? "").Trim();
                r.MaBienThe = (r.MaBienThe ?? "").Trim();

                var code = (r.MaDVT ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(code)
                    && !_donViTinhOptions.Exists(o => string.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase)))
                {
                    _donViTinhOptions.Insert(0, new DonViTinhOption { Code = code, Label = code });
                }
            }

            // Rows without an ID are left out.
            _loadedDvtRowIds = _dvtRows
                .Where(r => r.ID.HasValue)
                .Select(r => r.ID!.Value)
                .ToHashSet();
        }
        catch (Exception ex)
        {
            // On failure the message is kept for display and the rows and IDs are cleared.
            _dvtLoadError = ex.Message;
            _dvtRows = new List<HangHoaDvtRow>();
            _loadedDvtRowIds = new HashSet<long>();
        }
        finally
        {
            _loadingDvtRows = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private void AddDvtRow()
    {
        // The new row takes the first option, which may be a code inserted from the loaded rows.
        // Its ID stays null.
        var defaultDvt = _donViTinhOptions.FirstOrDefault()?.Code ?? "";
        _dvtRows.Add(new HangHoaDvtRow
        {
            MaHang = _maHang,
            MaDVT = defaultDvt,
            HeSoQD = 1m,
            Ban = true,
            Mua = true,
        });
        StateHasChanged();
    }

    private void RemoveDvtRow(HangHoaDvtRow row)
    {
        // HangHoaDvtRow does not override Equals, so Remove matches this exact instance.
        _dvtRows.Remove(row);
        StateHasChanged();
    }

    private void OnDvtRowCodeChanged(HangHoaDvtRow row, string? value)
    {
        row.MaDVT = value ?? "";
        StateHasChanged();
    }

    private void OnDienGiaiChanged(HangHoaDvtRow row, string? value)
    {
        row.DienGiai = value ?? "";
        StateHasChanged();
    }

    private void OnHeSoQdChanged(HangHoaDvtRow row, decimal? value)
    {
        row.HeSoQD = value;
        StateHasChanged();
    }

    /// <summary>
    /// Checking CoBan clears it on every other row, so at most one stays checked. Unchecking leaves
    /// no row checked.
    /// </summary>
    private void OnCoBanChanged(HangHoaDvtRow row, bool value)
    {
        row.CoBan = value;
        if (value)
        {
            foreach (var other in _dvtRows)
            {
                if (!ReferenceEquals(other, row))
                {
                    other.CoBan = false;
                }
            }
        }
        StateHasChanged();
    }

    private void OnBanChanged(HangHoaDvtRow row, bool value)
    {
        row.Ban = value;
        StateHasChanged();
    }

    private void OnMuaChanged(HangHoaDvtRow row, bool value)
    {
        row.Mua = value;
        StateHasChanged();
    }

    private void OnMaBienTheChanged(HangHoaDvtRow row, string? value)
    {
        row.MaBienThe = value ?? "";
        StateHasChanged();
    }

    /// <summary>
    /// The checks run in order: for each row the MaDVT, HeSoQD and DVT/MaDVTCW checks, then
    /// duplicate codes, then the CoBan count. The first failure shows one warning and returns
    /// without saving.
    /// </summary>
    private async System.Threading.Tasks.Task SaveDvtRowsAsync()
    {
        if (string.IsNullOrWhiteSpace(_maHang))
        {
            return;
        }

        foreach (var r in _dvtRows)
        {
            // MaHang is overwritten on each row it reaches, even when a later check returns.
            r.MaHang = _maHang;

            var code = (r.MaDVT ?? "").Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                Snackbar.Add(L["HangHoa_Dvt_Validate_MaDvtRequired"], MudBlazor.Severity.Warning);
                return;
            }

            if (r.HeSoQD is null || r.HeSoQD <= 0m)
            {
                Snackbar.Add(L["HangHoa_Dvt_Validate_SoLuongPositive"], MudBlazor.Severity.Warning);
                return;
            }

            // For example, if Model's DVT is "A", a row whose MaDVT is "a" is rejected.
            var baseDvt = Model.GetValue("DVT", "").Trim();
            var cwDvt = Model.GetValue("MaDVTCW", "").Trim();
            if (!string.IsNullOrWhiteSpace(baseDvt) &&
                string.Equals(code, baseDvt, StringComparison.OrdinalIgnoreCase))
            {
                Snackbar.Add(L["HangHoa_Dvt_Validate_NotBaseDvt"], MudBlazor.Severity.Warning);
                return;
            }
            if (!string.IsNullOrWhiteSpace(cwDvt) &&
                string.Equals(code, cwDvt, StringComparison.OrdinalIgnoreCase))
            {
                Snackbar.Add(L["HangHoa_Dvt_Validate_NotCwDvt"], MudBlazor.Severity.Warning);
                return;
            }
        }

        // Codes are trimmed and grouped case-insensitively, so "A" and "a " form one group of two
        // and the save is blocked.
        var duplicate = _dvtRows
            .Select(r => (r.MaDVT ?? "").Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            Snackbar.Add(L["HangHoa_Dvt_Validate_DuplicateMaDvt"], MudBlazor.Severity.Warning);
            return;
        }

        // Zero CoBan rows passes this check; only two or more are rejected.
        var cobanCount = _dvtRows.Count(r => r.CoBan);
        if (cobanCount > 1)
        {
            Snackbar.Add("Chỉ được có một dòng đơn vị tính đánh dấu Cơ bản.", MudBlazor.Severity.Warning);
            return;
        }

        _savingDvtRows = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // Values are copied as stored. The trimming above only affected validation, so MaDVT
            // keeps any spaces the user typed.
            var repoRows = _dvtRows
                .Select(r => new HangHoaDvtRepository.HangHoaDvtRow
                {
                    ID = r.ID,
                    MaHang = r.MaHang,
                    MaDVT = r.MaDVT,
                    DienGiai = r.DienGiai,
                    HeSoQD = r.HeSoQD,
                    CoBan = r.CoBan,
                    Ban = r.Ban,
                    Mua = r.Mua,
                    MaBienThe = r.MaBienThe,
                })
                .ToList();

            // The repository gets both the current rows and the IDs present at the last load.
            await HangHoaDvtRepository.SaveDvtRowsAsync(AppDb, _maHang, repoRows, _loadedDvtRowIds);

            Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], MudBlazor.Severity.Success);
            // Clearing and then restoring the marker around the reload makes the next
            // OnParametersSetAsync skip a second load. The reload replaces _dvtRows and
            // _loadedDvtRowIds with what the repository returns.
            _lastLoadedMaHangDvt = null;
            await LoadDvtRowsAsync();
            _lastLoadedMaHangDvt = _maHang;
        }
        catch (Exception ex)
        {
            // On failure the edited rows stay in _dvtRows unchanged, and nothing is reloaded.
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], MudBlazor.Severity.Error);
        }
        finally
        {
            _savingDvtRows = false;
            await InvokeAsync(StateHasChanged);
        }
    }


    private sealed class HangHoaDvtRow
    {
        public long? ID { get; set; }
        public string MaHang { get; set; } = "";
        public string MaDVT { get; set; } = "";
        public string DienGiai { get; set; } = "";
        public decimal? HeSoQD { get; set; }
        public bool CoBan { get; set; }
        public bool Ban { get; set; }
        public bool Mua { get; set; }
        public string MaBienThe { get; set; } = "";
    }

    private sealed class DonViTinhOption
    {
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";
    }

    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.Extensions.Localization.IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = null!;

    /// <summary>
    /// Formats with the invariant culture and returns "" for a null ID.
    /// </summary>
    private static string FormatId(long? id)
    {
        if (!id.HasValue)
        {
            return "";
        }
        return id.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the trimmed text, or null when the input is null or only whitespace.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        var t = value?.Trim();
        return string.IsNullOrWhiteSpace(t) ? null : t;
    }
}
