/*
 * Provides a point-of-sale product input built on a MudBlazor autocomplete, where a typed or
 * scanned code is resolved to an option and forwarded to the parent in three forms: a key, a row
 * of grid values and the option itself. Each parameter set reconfigures the column's dropdown
 * through PosHangHoaScanRepository. The selection is rebuilt only when the value, column or lookup
 * mode changed. Enter runs its own lookup, first by key and then by alternate codes within MaBG,
 * and afterwards clears the input. The fields _scanEnterKey, _scanForwarding and
 * _lastForwardedSelectionKey stop this path and the list's own pick of the same code from
 * forwarding it twice.
 */
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using MudBlazor.Extensions;
using System.Collections.Generic;
using System.Globalization;

namespace Sydara.Components.Shared;

public partial class PosHangHoaScanEditor : ComponentBase
{
    #region Services

    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ILogger<PosHangHoaScanEditor> Logger { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    #endregion

    #region Parameters

    [Parameter, EditorRequired] public EntityColumn Column { get; set; } = default!;
    [Parameter] public object? Label { get; set; }
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    [Parameter] public string Class { get; set; } = "";
    [Parameter] public Variant Variant { get; set; } = Variant.Outlined;
    [Parameter] public bool ShowValueWhenClosed { get; set; } = true;
    /// <summary>
    /// With the default true, loading a value builds a placeholder option instead of querying the
    /// database.
    /// </summary>
    [Parameter] public bool SkipFindOption { get; set; } = true;
    [Parameter] public EventCallback<DropdownEditorOption?> SelectedOptionChanged { get; set; }
    [Parameter] public string? MaBG { get; set; }

    /// <summary>Bind lưới theo schema (GiaBan, SoLuong, TenHang2, …).</summary>
    [Parameter] public EventCallback<IReadOnlyDictionary<string, object?>> BindColumnsChanged { get; set; }
    [Parameter] public RenderFragment<DropdownEditorOption?>? ItemTemplate { get; set; }
    [Parameter] public bool Clearable { get; set; }
    [Parameter] public bool Disabled { get; set; }
    // ── Popover CSS class ─────────────────────────────────────────────────────────
    [Parameter] public string PopoverClass { get; set; } = "hanghoa-dropdown-popover";

    #endregion

    #region Fields & Properties

    /// <summary>
    /// Set by the markup reference; while it is null, GetAutocompleteInputText returns an empty
    /// string and Enter does nothing.
    /// </summary>
    private MudAutocomplete<DropdownEditorOption>? _autocompleteRef;
    private DropdownEditorOption? _selectedOption;
    private string _resolvedValue = string.Empty;
    private string? _resolvedColumnName;
    /// <summary>
    /// Remembers which SkipFindOption mode built _selectedOption, so switching the mode forces a
    /// rebuild even when the value is unchanged.
    /// </summary>
    private bool _appliedSkipFindOption;
    /// <summary>
    /// Key of the last selection sent through OnSelectedOptionChanged; Enter compares against it so
    /// that a code the list already forwarded during the lookup is not sent again.
    /// </summary>
    private string? _lastForwardedSelectionKey;
    /// <summary>Code that the current scan's Enter forwarded, and whether that forward is starting.</summary>
    private string? _scanEnterKey;
    private bool _scanForwarding;

    private string _text = "";
    /// <summary>
    /// A LocalizedString label yields its Value and any other label its ToString; with no label the
    /// column name is used, then an empty string.
    /// </summary>
    private string ResolvedLabel => Label switch
    {
        LocalizedString localized => localized.Value ?? Column.Name ?? string.Empty,
        _ => Label?.ToString() ?? Column.Name ?? string.Empty
    };

    #endregion

    #region Lifecycle

    protected override async Task OnParametersSetAsync()
    {
        // Runs before the early returns, so the column's dropdown is reconfigured with the current
        // MaBG on every parameter set, including one with an empty value.
        ApplyHangHoaDropdownDefinition();
        var rawValue = (Value ?? string.Empty).Trim();

        // A blank value clears the selection and text but still records the column and mode, so a
        // later non-empty value is compared against current state.
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            _selectedOption = null;
            _text = "";
            _resolvedValue = string.Empty;
            _resolvedColumnName = Column.Name;
            _appliedSkipFindOption = SkipFindOption;
            return;
        }

        // Skips all work when the column, the value, the selected option's key and the lookup mode
        // match the last pass, ignoring case; for example, a value "sp01" after option "SP01" was
        // selected causes no new query.
        if (string.Equals(_resolvedColumnName, Column.Name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_resolvedValue, rawValue, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_selectedOption?.Key, rawValue, StringComparison.OrdinalIgnoreCase)
            && _appliedSkipFindOption == SkipFindOption)
        {
            return;
        }

        if (SkipFindOption)
        {
            // Chỉ tạo option tạm — không query DB khi load/reset form.
            _selectedOption = new DropdownEditorOption(rawValue, rawValue);
            _appliedSkipFindOption = true;
        }
        else
        {
            // May return null when nothing matches. The selected key then stays null, so the check
            // above fails and the lookup repeats on the next parameter set.
            _selectedOption = await FindDropdownOptionAsync(Column, rawValue, CancellationToken.None);
            _appliedSkipFindOption = false;
        }

        _resolvedValue = rawValue;
        _resolvedColumnName = Column.Name;
        _text = FormatOption(_selectedOption);
    }


    #endregion

    #region Autocomplete Events

    /// <summary>
    /// User gõ
    /// </summary>
    private Task OnTextChanged(string text)
    {
        _text = text ?? "";
        return Task.CompletedTask;
    }

    private string FormatOption(DropdownEditorOption? option)
    {
        // With ShowValueWhenClosed the closed box shows the option's key, otherwise its display
        // text; a null option gives an empty string.
        return ShowValueWhenClosed ? option?.Key ?? string.Empty : option?.Display ?? string.Empty;
    }


    private async Task<IEnumerable<DropdownEditorOption>> SearchAsync(
        string? text, CancellationToken cancellationToken)
    {
        var search = text;
        // With empty text and an existing selection, the search runs on the selected key instead.
        if (string.IsNullOrWhiteSpace(search) && !string.IsNullOrWhiteSpace(_selectedOption?.Key))
            search = _selectedOption.Key;

        var results = (await SearchDropdownOptionsAsync(Column, search, cancellationToken)).ToList();

        var selected = _selectedOption;
        // The selected option is put first when the search did not return it, as happens with the
        // placeholder built under SkipFindOption.
        if (selected is not null
            && !results.Any(x => string.Equals(x.Key, selected.Key, StringComparison.OrdinalIgnoreCase)))
        {
            results.Insert(0, selected);
        }

        return results;
    }

    /// <summary>
    /// User accept option <paramref name="option"/> from dropdown list.
    /// </summary>
    private async Task OnDropdownSelectedChanged(DropdownEditorOption? option)
    {
        if (Disabled)
            return;

        if (option is null)
        {
            // A null that arrives while text remains in the box is ignored; only an empty box
            // clears the selection and forwards null.
            if (!string.IsNullOrWhiteSpace(_text))
                return;

            _selectedOption = null;
            _resolvedValue = string.Empty;
            _resolvedColumnName = Column.Name;
            await OnSelectedOptionChanged(null);
            return;
        }

        // When the list picks the code that Enter already forwarded, that pick is swallowed once
        // and the marker cleared. This check runs before the first await, so during Enter's own
        // call _scanForwarding is still true and the branch is skipped.
        if (!_scanForwarding && string.Equals((option.Key ?? "").Trim(), _scanEnterKey, StringComparison.OrdinalIgnoreCase))
        {
            _scanEnterKey = null;
            return;
        }

        _selectedOption = option;
        _text = FormatOption(option);
        _resolvedValue = (option.Key ?? string.Empty).Trim();
        _resolvedColumnName = Column.Name;
        await OnSelectedOptionChanged(option);
    }

    private Task OnAutocompleteKeyDownAsync(KeyboardEventArgs e) => OnScanKeyDownAsync(e);

    public string GetAutocompleteInputText()
    {
        // Reads the autocomplete's live input text, not _text, which changes only through
        // OnTextChanged and selection.
        return _autocompleteRef?.GetState(static x => x.Text) ?? "";
    }

    /// <summary>
    /// Leaves _resolvedColumnName unchanged and clears the autocomplete itself only after the
    /// fields are reset.
    /// </summary>
    public async Task ClearAutocompleteAsync()
    {
        _text = "";
        _selectedOption = null;
        _resolvedValue = string.Empty;
        if (_autocompleteRef is not null)
            await _autocompleteRef.ClearAsync();
    }

    /// <summary>Resolve option từ DB theo mã (nút Add / Enter chưa mở dropdown).</summary>
    public Task<DropdownEditorOption?> FindOptionByKeyAsync(
        string? value,
        CancellationToken cancellationToken = default)
    {
        var key = (value ?? string.Empty).Trim();
        // A blank value returns null without querying the database.
        if (string.IsNullOrEmpty(key))
            return Task.FromResult<DropdownEditorOption?>(null);

        return FindDropdownOptionAsync(Column, key, cancellationToken);
    }

    private Task<IReadOnlyList<DropdownEditorOption>> SearchDropdownOptionsAsync(
        EntityColumn column,
        string? search,
        CancellationToken cancellationToken)
    {
        return PosHangHoaScanRepository.SearchDropdownOptionsAsync(
           AppDb,
           column,
           search,
           Logger,
           cancellationToken);
    }

    private Task<DropdownEditorOption?> FindDropdownOptionAsync(
        EntityColumn column,
        string value,
        CancellationToken cancellationToken)
    {
        return PosHangHoaScanRepository.FindDropdownOptionAsync(
            AppDb,
            column,
            value,
            cancellationToken);
    }
    private void ApplyHangHoaDropdownDefinition()
    {
        PosHangHoaScanRepository.ConfigureHangHoaDropdown(
            Column,
            MaBG,
            DotThousandsNumberFormat);
    }
    private async Task OnScanKeyDownAsync(KeyboardEventArgs e)
    {
        // Any key other than Enter returns at once.
        if (!string.Equals(e.Key, "Enter", StringComparison.Ordinal))
            return;

        if (Disabled || _autocompleteRef is null)
            return;

        // Both markers are reset before the lookup, so a list selection made while awaiting is
        // forwarded normally and recorded in _lastForwardedSelectionKey.
        _scanEnterKey = null;
        _lastForwardedSelectionKey = null;
        var query = (GetAutocompleteInputText() ?? "").Trim();
        if (query.Length == 0)
            return;
        // The open list may still show an earlier search: it is closed so that its own Enter picks
        // nothing from it.
        await _autocompleteRef.CloseMenuAsync();

        DropdownEditorOption? option;
        try
        {
            option = await FindOptionByKeyAsync(query);
            // When no item has this key, the code is tried as an alternate code within the trimmed
            // MaBG; a null MaBG is passed as an empty string.
            if (option is null)
                option = await PosHangHoaScanRepository.FindHangHoaByAlternateCodesAsync(
                    AppDb,
                    (MaBG ?? string.Empty).Trim(),
                    query,
                    DotThousandsNumberFormat);
        }
        catch (Exception ex)
        {
            // On a failed lookup nothing is forwarded and the input keeps its text.
            Logger.LogWarning(ex, "PosHangHoaScanEditor: lookup failed for {Code}", query);
            Snackbar.Add(L["Pos_ScanLookupError"], Severity.Error);
            return;
        }

        if (option is null)
        {
            // An unknown code also leaves the text in place and forwards nothing.
            Snackbar.Add(L["Pos_CodeNotFoundOrDuplicate"], Severity.Warning);
            return;
        }
        // Selection is forwarded first so the grid receives the found item's price, name and unit,
        // then the input is cleared so the next scan starts from empty text. The open list's own
        // Enter selection of the same code may come before this (during the lookup) or after it;
        // either way the code is forwarded once.
        _scanEnterKey = (option.Key ?? "").Trim();
        if (!string.Equals(_lastForwardedSelectionKey, _scanEnterKey, StringComparison.OrdinalIgnoreCase))
        {
            // The flag is raised only around the synchronous start of OnDropdownSelectedChanged,
            // which is where its scan-key check runs. It is lowered before awaiting, so later list
            // selections see it as false.
            _scanForwarding = true;
            var forward = OnDropdownSelectedChanged(option);
            _scanForwarding = false;
            await forward;
        }
        // Runs whether or not the code was forwarded here, so the next scan starts from an empty
        // input.
        await ClearAutocompleteAsync();
    }

    /// <summary>
    /// Sends the trimmed key to ValueChanged first, then the grid row to BindColumnsChanged when
    /// bound, then the option itself to SelectedOptionChanged.
    /// </summary>
    private async Task OnSelectedOptionChanged(DropdownEditorOption? option)
    {
        var key = string.IsNullOrWhiteSpace(option?.Key) ? string.Empty : option!.Key!.Trim();
        // Recorded before any callback runs; a null option records an empty string.
        _lastForwardedSelectionKey = key;

        await ValueChanged.InvokeAsync(key);

        // Keys are case-insensitive; a found item starts with quantity 1, while a cleared
        // selection gets 0.
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["SoLuong"] = option is not null ? 1 : 0,
        };

        // Bind giá vào lưới — chỉ copy field cần thiết.
        var gia = option?.GetDouble("GiaBan") ?? 0.0;
        // The same price fills GiaBan, GiaTruoc and DonGiaNet; with no option it is 0.0.
        row["GiaBan"] = gia;
        row["GiaTruoc"] = gia;
        row["DonGiaNet"] = gia;
        row["MaHang"] = option?.GetField("MaHang") ?? option?.Key;
        // The name falls back from TenHang2 to Label, then to the option's display text, then to
        // an empty string.
        row["TenHang2"] = option?.GetField("TenHang2") ?? option?.GetField("Label") ?? option?.Display ?? "";
        row["MaDVT"] = option?.GetField("DVT") ?? "";
        // The unit code comes from DVT, and the unit name falls back to DVT when TenDVT is absent.
        row["TenDVT"] = option?.GetField("TenDVT") ?? option?.GetField("DVT") ?? "";

        // Without a bound handler the row is built but neither logged nor sent.
        if (BindColumnsChanged.HasDelegate)
        {
            Logger.LogDebug(
                "PosHangHoaScanEditor: bind GiaBan={GiaBan}, MaHang={MaHang}, MaBG={MaBG}",
                gia, row["MaHang"], MaBG);
            await BindColumnsChanged.InvokeAsync(row);
        }

        await SelectedOptionChanged.InvokeAsync(option);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Groups thousands with dots and uses a comma for decimals, so 1234567.5 formatted with "N1"
    /// gives "1.234.567,5". It is passed to the repository for the dropdown definition and for the
    /// alternate-code lookup.
    /// </summary>
    private static readonly NumberFormatInfo DotThousandsNumberFormat = new()
    {
        NumberGroupSeparator = ".",
        NumberDecimalSeparator = ",",
        NumberGroupSizes = [3],
    };

    #endregion
}
