/*
 * Shows an editable table of colour and size rows for the code read from the bound Model's
 * "MaHang" value. It loads lookup options and rows through HangHoaColorSizeRepository and saves
 * them back through it. OnParametersSetAsync reads and trims the code, loads only when that code
 * differs from the one last loaded, and drops any result that arrives after the code has changed.
 * Edits are written straight into the row objects held in _rows. SaveRowsAsync validates every
 * row, saves the list together with the keys captured at load time, then reloads. The flags
 * _loadingRows and _savingRows are shared by loading, saving and rendering, and decide what is
 * shown and which inputs are disabled.
 */
namespace Sydara.Components.HangHoa
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using Sydara.Initialize;
    using Sydara.Resources;
    using Sydara.Schema;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.Extensions.Localization;
    using MudBlazor;

    /// <summary>
    /// The component has no markup, so everything it renders comes from BuildRenderTree and its
    /// helpers, and any visual change is made through sequence-numbered builder calls here.
    /// </summary>
    public class HangHoaColorSizeSection : ComponentBase
    {
        // ==============================
        // PROPERTIES
        // ==============================
        [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

        [Inject] private ISnackbar Snackbar { get; set; } = default!;

        [Inject] private AppDatabase AppDb { get; set; } = default!;

        /// <summary>
        /// Holds the trimmed code from the Model. When it is empty or whitespace, the section shows
        /// only an info alert and all loaded state is cleared.
        /// </summary>
        private string _maHang = "";
        /// <summary>
        /// Holds the code whose rows were last loaded. A parameter set with the same code skips
        /// loading, and setting this to null makes the next load run.
        /// </summary>
        private string? _lastLoadedMaHang;
        private bool _loadingRows;
        private bool _savingRows;
        /// <summary>
        /// When not null, this replaces the whole section with an error alert. It is cleared at the
        /// start of each row load and when the code becomes blank.
        /// </summary>
        private string? _loadError;

        private List<HangHoaColorSizeRepository.HangHoaColorSizeRow> _rows =
            new List<HangHoaColorSizeRepository.HangHoaColorSizeRow>();

        /// <summary>
        /// Holds the keys the rows had when last loaded, compared case-insensitively, with blank
        /// keys left out. Adding or removing rows in the table does not change it, and it is passed
        /// to the repository save together with the current rows.
        /// </summary>
        private HashSet<string> _loadedKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the select options for the colour column, and _sizeOptions below does the same for
        /// size. Loaded rows may add entries at the front through EnsureLookupOption, and AddRow
        /// takes the first entry of each list as its default.
        /// </summary>
        private List<HangHoaColorSizeRepository.LookupOption> _colorOptions =
            new List<HangHoaColorSizeRepository.LookupOption>();

        private List<HangHoaColorSizeRepository.LookupOption> _sizeOptions =
            new List<HangHoaColorSizeRepository.LookupOption>();

        // ==============================
        // PARAMETERS
        // ==============================
        [Parameter, EditorRequired] public EntityRow Model { get; set; } = default!;

        // ==============================
        // RENDERING
        // ==============================
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddAttribute(1, "Spacing", 2);
            builder.AddAttribute(2, "Class", "pa-2 mud-width-full");
            // The body is passed as a delegate, so it reads the current fields each time this
            // component renders.
            builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildSectionContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Exactly one state is shown, checked in this order: no code, load error, loading, then
        /// toolbar and table. Each branch uses its own sequence numbers so Blazor's diff can tell
        /// the branches apart when the state switches.
        /// </summary>
        private void BuildSectionContent(RenderTreeBuilder builder)
        {
            if (string.IsNullOrWhiteSpace(_maHang))
            {
                AddAlert(builder, 0, Severity.Info, L["HangHoa_ColorSize_EnterCodeFirst"].Value);
                return;
            }

            if (_loadError != null)
            {
                AddAlert(builder, 1, Severity.Error, _loadError);
                return;
            }

            if (_loadingRows)
            {
                builder.OpenComponent<MudProgressLinear>(2);
                builder.AddAttribute(3, "Indeterminate", true);
                builder.AddAttribute(4, "Color", Color.Primary);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<MudText>(5);
            builder.AddAttribute(6, "Typo", Typo.body2);
            builder.AddAttribute(7, "Color", Color.Secondary);
            builder.AddAttribute(8, "ChildContent", TextFragment(L["HangHoa_ColorSize_Hint"].Value));
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(9);
            builder.AddAttribute(10, "Row", true);
            builder.AddAttribute(11, "Spacing", 2);
            builder.AddAttribute(12, "Class", "flex-wrap");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)BuildToolbar);
            builder.CloseComponent();

            // A table min-width of 1380px inside an overflow-x:auto div lets the wide set of input
            // columns scroll sideways instead of being squeezed.
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "style", "overflow-x:auto;");
            builder.OpenComponent<MudTable<HangHoaColorSizeRepository.HangHoaColorSizeRow>>(16);
            builder.AddAttribute(17, "Dense", true);
            builder.AddAttribute(18, "Hover", true);
            builder.AddAttribute(19, "Elevation", 0);
            builder.AddAttribute(20, "Items", _rows);
            // Below the Sm breakpoint MudTable stacks each row, and the DataLabel set on every
            // cell names the field in that layout.
            builder.AddAttribute(21, "Breakpoint", Breakpoint.Sm);
            builder.AddAttribute(22, "Class", "mt-2");
            builder.AddAttribute(23, "Style", "min-width:1380px;");
            builder.AddAttribute(24, "HeaderContent", (RenderFragment)BuildTableHeader);
            // Each row is rendered with the row object itself, so its change handlers close over
            // that instance and write into the same object held in _rows.
            builder.AddAttribute(25, "RowTemplate",
                (RenderFragment<HangHoaColorSizeRepository.HangHoaColorSizeRow>)(row => rowBuilder => BuildTableRow(rowBuilder, row)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void BuildToolbar(RenderTreeBuilder builder)
        {
            AddToolbarButton(builder, 0, Variant.Filled, Icons.Material.Filled.Save,
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveRowsAsync), L["HangHoa_ColorSize_Save"].Value);
            AddToolbarButton(builder, 1, Variant.Outlined, Icons.Material.Filled.Add,
                EventCallback.Factory.Create<MouseEventArgs>(this, AddRow), L["HangHoa_ColorSize_AddRow"].Value);
        }

        private void AddToolbarButton(RenderTreeBuilder builder, int sequence, Variant variant, string icon,
            EventCallback<MouseEventArgs> onClick, string text)
        {
            // The region scopes the inner sequence numbers, so both buttons can reuse 0 to 6 while
            // the caller's sequence keeps them apart.
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudButton>(0);
            builder.AddAttribute(1, "Variant", variant);
            builder.AddAttribute(2, "Color", Color.Primary);
            builder.AddAttribute(3, "StartIcon", icon);
            // Both buttons are disabled during a load or a save, so a second save or a new row
            // cannot start while _rows may be replaced.
            builder.AddAttribute(4, "Disabled", _savingRows || _loadingRows);
            builder.AddAttribute(5, "OnClick", onClick);
            builder.AddAttribute(6, "ChildContent", TextFragment(text));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void BuildTableHeader(RenderTreeBuilder builder)
        {
            AddHeaderCell(builder, 0, "HangHoa_ColorSize_Col_MaBienThe", null);
            AddHeaderCell(builder, 1, "HangHoa_ColorSize_Col_MaHang", null);
            AddHeaderCell(builder, 2, "HangHoa_ColorSize_Col_MauSac", null);
            AddHeaderCell(builder, 3, "HangHoa_ColorSize_Col_Size", null);
            AddHeaderCell(builder, 4, "HangHoa_ColorSize_Col_ChieuDai", null);
            AddHeaderCell(builder, 5, "HangHoa_ColorSize_Col_ChieuRong", null);
            AddHeaderCell(builder, 6, "HangHoa_ColorSize_Col_KichThuoc", null);
            AddHeaderCell(builder, 7, "HangHoa_ColorSize_Col_TrongLuong", null);
            AddHeaderCell(builder, 8, "HangHoa_ColorSize_Col_ChieuDay", "text-end");
            AddHeaderCell(builder, 9, "HangHoa_ColorSize_Col_MaDVT", null);
            AddHeaderCell(builder, 10, "HangHoa_ColorSize_Col_CongThuc", null);
            AddHeaderCell(builder, 11, "HangHoa_ColorSize_Col_Actions", "text-end");
        }

        private void AddHeaderCell(RenderTreeBuilder builder, int sequence, string labelKey, string? cssClass)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudTh>(0);
            // Class is added only when given, as with the text-end alignment used for the numeric
            // and action columns.
            if (cssClass != null)
            {
                builder.AddAttribute(1, "Class", cssClass);
            }

            builder.AddAttribute(2, "ChildContent", TextFragment(L[labelKey].Value));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void BuildTableRow(RenderTreeBuilder builder, HangHoaColorSizeRepository.HangHoaColorSizeRow row)
        {
            // The variant key column is recomputed from the current colour and size on every
            // render. It and the MaHang column are read-only because both get a null onChanged.
            AddTextFieldCell(builder, 0, "HangHoa_ColorSize_Col_MaBienThe", BuildMaBienThe(row), null, "min-width:14rem;");
            AddTextFieldCell(builder, 1, "HangHoa_ColorSize_Col_MaHang", row.MaHang, null, "min-width:8rem;");
            AddSelectCell(builder, 2, "HangHoa_ColorSize_Col_MauSac", row.MauSac, v => OnMauSacChanged(row, v), _colorOptions);
            AddSelectCell(builder, 3, "HangHoa_ColorSize_Col_Size", row.Size, v => OnSizeChanged(row, v), _sizeOptions);
            AddTextFieldCell(builder, 4, "HangHoa_ColorSize_Col_ChieuDai", row.ChieuDai,
                v => OnTextChanged(row, "ChieuDai", v), "min-width:8rem;");
            AddTextFieldCell(builder, 5, "HangHoa_ColorSize_Col_ChieuRong", row.ChieuRong,
                v => OnTextChanged(row, "ChieuRong", v), "min-width:8rem;");
            AddTextFieldCell(builder, 6, "HangHoa_ColorSize_Col_KichThuoc", row.KichThuoc,
                v => OnTextChanged(row, "KichThuoc", v), "min-width:9rem;");
            AddTextFieldCell(builder, 7, "HangHoa_ColorSize_Col_TrongLuong", row.TrongLuong,
                v => OnTextChanged(row, "TrongLuong", v), "min-width:8rem;");
            AddChieuDayCell(builder, 8, row);
            AddTextFieldCell(builder, 9, "HangHoa_ColorSize_Col_MaDVT", row.MaDVT,
                v => OnTextChanged(row, "MaDVT", v), "min-width:8rem;");
            AddTextFieldCell(builder, 10, "HangHoa_ColorSize_Col_CongThuc", row.CongThuc,
                v => OnTextChanged(row, "CongThuc", v), "min-width:14rem;");
            AddActionCell(builder, 11, row);
        }

        // Ô chỉ đọc khi không có onChanged.
        private void AddTextFieldCell(RenderTreeBuilder builder, int sequence, string labelKey, string? value,
            Action<string>? onChanged, string style)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudTd>(0);
            builder.AddAttribute(1, "DataLabel", L[labelKey].Value);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudTextField<string>>(0);
                cell.AddAttribute(1, "Value", value);
                // Without a ValueChanged callback, typed text cannot reach the row, and the
                // Disabled rule below also locks the field in that case.
                if (onChanged != null)
                {
                    cell.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<string>(this, onChanged));
                }

                cell.AddAttribute(3, "Variant", Variant.Outlined);
                cell.AddAttribute(4, "Margin", Margin.Dense);
                // Editable fields lock only during a save and not during a load, because the table
                // is not rendered while loading.
                cell.AddAttribute(5, "Disabled", onChanged == null || _savingRows);
                cell.AddAttribute(6, "Style", style);
                cell.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void AddSelectCell(RenderTreeBuilder builder, int sequence, string labelKey, string? value,
            Action<string> onChanged, List<HangHoaColorSizeRepository.LookupOption> options)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudTd>(0);
            builder.AddAttribute(1, "DataLabel", L[labelKey].Value);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudSelect<string>>(0);
                cell.AddAttribute(1, "Value", value);
                cell.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<string>(this, onChanged));
                cell.AddAttribute(3, "Variant", Variant.Outlined);
                cell.AddAttribute(4, "Margin", Margin.Dense);
                cell.AddAttribute(5, "Dense", true);
                cell.AddAttribute(6, "Disabled", _savingRows);
                cell.AddAttribute(7, "Style", "min-width:10rem;");
                cell.AddAttribute(8, "ChildContent", (RenderFragment)(items =>
                {
                    // The options list is read whenever the select renders its items, so entries
                    // inserted by EnsureLookupOption after a load appear on the next render.
                    foreach (HangHoaColorSizeRepository.LookupOption option in options)
                    {
                        items.OpenComponent<MudSelectItem<string>>(0);
                        items.AddAttribute(1, "Value", option.Code);
                        items.AddAttribute(2, "ChildContent", TextFragment(option.Label));
                        items.CloseComponent();
                    }
                }));
                cell.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void AddChieuDayCell(RenderTreeBuilder builder, int sequence, HangHoaColorSizeRepository.HangHoaColorSizeRow row)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudTd>(0);
            builder.AddAttribute(1, "DataLabel", L["HangHoa_ColorSize_Col_ChieuDay"].Value);
            builder.AddAttribute(2, "Class", "text-end");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(cell =>
            {
                // Using double? lets the field be cleared to null instead of being forced to zero.
                cell.OpenComponent<MudNumericField<double?>>(0);
                cell.AddAttribute(1, "Value", row.ChieuDay);
                cell.AddAttribute(2, "ValueChanged",
                    EventCallback.Factory.Create<double?>(this, v => OnChieuDayChanged(row, v)));
                cell.AddAttribute(3, "Variant", Variant.Outlined);
                cell.AddAttribute(4, "Margin", Margin.Dense);
                cell.AddAttribute(5, "Disabled", _savingRows);
                cell.AddAttribute(6, "Culture", CultureInfo.CurrentCulture);
                // The value is shown with four decimals in the current culture. For example, 1.5
                // displays as 1.5000 in a culture whose decimal separator is a dot.
                cell.AddAttribute(7, "Format", "N4");
                cell.AddAttribute(8, "HideSpinButtons", true);
                cell.AddAttribute(9, "Style", "min-width:8rem;");
                cell.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void AddActionCell(RenderTreeBuilder builder, int sequence, HangHoaColorSizeRepository.HangHoaColorSizeRow row)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudTd>(0);
            builder.AddAttribute(1, "DataLabel", L["HangHoa_ColorSize_Col_Actions"].Value);
            builder.AddAttribute(2, "Class", "text-end");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudIconButton>(0);
                cell.AddAttribute(1, "Icon", Icons.Material.Outlined.Delete);
                cell.AddAttribute(2, "Color", Color.Error);
                cell.AddAttribute(3, "Size", Size.Small);
                cell.AddAttribute(4, "title", L["HangHoa_ColorSize_RemoveRow"].Value);
                cell.AddAttribute(5, "Disabled", _savingRows);
                // The closure removes this exact row instance, not a row matched by its values.
                cell.AddAttribute(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRow(row)));
                cell.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private static void AddAlert(RenderTreeBuilder builder, int sequence, Severity severity, string message)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudAlert>(0);
            builder.AddAttribute(1, "Severity", severity);
            builder.AddAttribute(2, "Dense", true);
            builder.AddAttribute(3, "ChildContent", TextFragment(message));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Wraps plain text as a fragment for components that take ChildContent.
        /// </summary>
        private static RenderFragment TextFragment(string? text)
        {
            return builder => builder.AddContent(0, text);
        }

        // ==============================
        // OVERRIDES
        // ==============================
        protected override async Task OnParametersSetAsync()
        {
            // The code is read with an empty default and then trimmed, so " A01 " and "A01" count
            // as the same code.
            string maHang = Model.GetValue("MaHang", "").Trim();
            _maHang = maHang;

            // A blank code clears the rows, keys and error, and forgets the last loaded code, so
            // entering the same code again later loads it afresh.
            if (string.IsNullOrWhiteSpace(_maHang))
            {
                _rows = new List<HangHoaColorSizeRepository.HangHoaColorSizeRow>();
                _loadedKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                _lastLoadedMaHang = null;
                _loadError = null;
                return;
            }

            if (string.Equals(_lastLoadedMaHang, _maHang, System.StringComparison.Ordinal))
            {
                // A load still running is for another code and its rows are dropped, so its
                // progress bar must not stay.
                _loadingRows = false;
                return;
            }

            // Lookups load before rows because LoadRowsAsync adds missing row values into the
            // option lists that this call fills.
            try
            {
                await LoadLookupsAsync();
            }
            catch (System.Exception ex)
            {
                // The local maHang is this call's copy. _maHang may have been overwritten by a
                // newer parameter set during the await, and in that case the error belongs to a
                // stale code and is dropped. A lookup failure leaves _lastLoadedMaHang unchanged,
                // so the next parameter set tries again.
                if (string.Equals(maHang, _maHang, System.StringComparison.Ordinal))
                {
                    _loadError = ex.Message;
                }

                return;
            }

            // Stops if the code changed while the lookups loaded, leaving the load to the newer
            // call.
            if (!string.Equals(maHang, _maHang, System.StringComparison.Ordinal))
            {
                return;
            }

            // LoadRowsAsync catches its own errors, so the code is marked as loaded even when the
            // row load failed. That code is not retried until it changes or a save clears the
            // marker.
            await LoadRowsAsync();
            if (string.Equals(maHang, _maHang, System.StringComparison.Ordinal))
            {
                _lastLoadedMaHang = maHang;
            }
        }

        // ==============================
        // COMPONENTS
        // ==============================
        private async Task LoadLookupsAsync()
        {
            // Both option lists are replaced with fresh copies on every call, which drops any
            // entries EnsureLookupOption added for an earlier code.
            HangHoaColorSizeRepository.ColorSizeLookups lookups =
                await HangHoaColorSizeRepository.LoadLookupsAsync(AppDb);

            _colorOptions = lookups.Colors.ToList();
            _sizeOptions = lookups.Sizes.ToList();
        }

        private async Task LoadRowsAsync()
        {
            // The code is captured here so the result can be checked against _maHang after the
            // await.
            string maHang = _maHang;
            _loadingRows = true;
            _loadError = null;
            // Renders the progress bar before the database call starts.
            await InvokeAsync(StateHasChanged);

            try
            {
                IReadOnlyList<HangHoaColorSizeRepository.HangHoaColorSizeRow> loaded =
                    await HangHoaColorSizeRepository.LoadRowsAsync(AppDb, maHang);
                if (!string.Equals(maHang, _maHang, System.StringComparison.Ordinal))
                {
                    return;
                }

                _rows = loaded.ToList();
                foreach (HangHoaColorSizeRepository.HangHoaColorSizeRow row in _rows)
                {
                    // Every row gets the current code and keeps its loaded key in
                    // OriginalMaBienThe, and those keys become the set in _loadedKeys.
                    row.MaHang = maHang;
                    row.OriginalMaBienThe = row.MaBienThe;
                    // Values on a loaded row that are missing from the lookups are added as
                    // options, so the selects can still show them.
                    EnsureLookupOption(_colorOptions, row.MauSac);
                    EnsureLookupOption(_sizeOptions, row.Size);
                }

                _loadedKeys = _rows
                    .Select(r => r.OriginalMaBienThe)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s!)
                    .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            }
            catch (System.Exception ex)
            {
                // A failure for a stale code is discarded, leaving the newer load's state
                // untouched.
                if (!string.Equals(maHang, _maHang, System.StringComparison.Ordinal))
                {
                    return;
                }

                // On failure the table is emptied and the key set cleared, so a later save starts
                // from an empty key set.
                _loadError = ex.Message;
                _rows = new List<HangHoaColorSizeRepository.HangHoaColorSizeRow>();
                _loadedKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                // Only the load for the current code clears the flag, and a stale load leaves that
                // to the newer one.
                if (string.Equals(maHang, _maHang, System.StringComparison.Ordinal))
                {
                    _loadingRows = false;
                }

                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Inserts the trimmed code at the front, with itself as label, unless it is blank or
        /// already present ignoring case. For example, options [RED] with code " blue " gain "blue"
        /// at index 0, while "red" adds nothing.
        /// </summary>
        private static void EnsureLookupOption(List<HangHoaColorSizeRepository.LookupOption> options, string? code)
        {
            string? normalized = code?.Trim();
            if (string.IsNullOrWhiteSpace(normalized) ||
                options.Exists(o => string.Equals(o.Code, normalized, System.StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            options.Insert(0, new HangHoaColorSizeRepository.LookupOption { Code = normalized, Label = normalized });
        }

        private void RemoveRow(HangHoaColorSizeRepository.HangHoaColorSizeRow row)
        {
            // The row is removed only from the list, and _loadedKeys still holds its loaded key.
            _rows.Remove(row);
            StateHasChanged();
        }

        private void AddRow()
        {
            // A new row defaults to the first colour and size options. With no options it gets
            // empty strings, which save validation rejects until a value is chosen.
            string color = _colorOptions.FirstOrDefault()?.Code ?? "";
            string size = _sizeOptions.FirstOrDefault()?.Code ?? "";

            _rows.Add(new HangHoaColorSizeRepository.HangHoaColorSizeRow
            {
                MaHang = _maHang,
                MauSac = color,
                Size = size
            });
            StateHasChanged();
        }

        private void OnMauSacChanged(HangHoaColorSizeRepository.HangHoaColorSizeRow row, string? value)
        {
            row.MauSac = value ?? "";
            StateHasChanged();
        }

        private void OnSizeChanged(HangHoaColorSizeRepository.HangHoaColorSizeRow row, string? value)
        {
            row.Size = value ?? "";
            StateHasChanged();
        }

        private void OnTextChanged(HangHoaColorSizeRepository.HangHoaColorSizeRow row, string propertyName, string? value)
        {
            // Null becomes an empty string, and a property name not listed below is ignored. A new
            // text column therefore needs a case here as well as a cell in BuildTableRow.
            value ??= "";
            switch (propertyName)
            {
                case "ChieuDai":
                    row.ChieuDai = value;
                    break;
                case "ChieuRong":
                    row.ChieuRong = value;
                    break;
                case "KichThuoc":
                    row.KichThuoc = value;
                    break;
                case "TrongLuong":
                    row.TrongLuong = value;
                    break;
                case "MaDVT":
                    row.MaDVT = value;
                    break;
                case "CongThuc":
                    row.CongThuc = value;
                    break;
            }

            StateHasChanged();
        }

        private void OnChieuDayChanged(HangHoaColorSizeRepository.HangHoaColorSizeRow row, double? value)
        {
            row.ChieuDay = value;
            StateHasChanged();
        }

        private async Task SaveRowsAsync()
        {
            // Does nothing when there is no code.
            if (string.IsNullOrWhiteSpace(_maHang))
            {
                return;
            }

            // Stops at the first row that lacks a colour or size, or whose built key is longer
            // than 50 characters, showing one warning and saving nothing. Each row's MaHang is
            // reset to the current code before its key is built.
            foreach (var row in _rows)
            {
                row.MaHang = _maHang;
                string maBienThe = BuildMaBienThe(row);
                if (string.IsNullOrWhiteSpace(row.MauSac) || string.IsNullOrWhiteSpace(row.Size))
                {
                    Snackbar.Add(L["HangHoa_ColorSize_Validate_ColorSizeRequired"], Severity.Warning);
                    return;
                }

                if (maBienThe.Length > 50)
                {
                    Snackbar.Add(L["HangHoa_ColorSize_Validate_MaBienTheTooLong", maBienThe], Severity.Warning);
                    return;
                }
            }

            // Built keys are grouped ignoring case, so two rows whose keys are "abc" and "ABC"
            // count as duplicates. Only the first duplicate group found is reported.
            IGrouping<string, string>? duplicate = _rows
                .Select(BuildMaBienThe)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .GroupBy(s => s, System.StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
            {
                Snackbar.Add(L["HangHoa_ColorSize_Validate_DuplicateMaBienThe", duplicate.Key], Severity.Warning);
                return;
            }

            // Locks the buttons and inputs, and renders that state before the save's await.
            _savingRows = true;
            await InvokeAsync(StateHasChanged);

            try
            {
                await HangHoaColorSizeRepository.SaveRowsAsync(AppDb, _maHang, _rows, _loadedKeys);
                Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
                // After a successful save the rows are reloaded, which refreshes _loadedKeys and
                // OriginalMaBienThe to the saved state. Clearing _lastLoadedMaHang before the
                // reload and setting it afterwards matches how OnParametersSetAsync records a
                // finished load.
                _lastLoadedMaHang = null;
                await LoadRowsAsync();
                _lastLoadedMaHang = _maHang;
            }
            catch (System.Exception ex)
            {
                // On failure the edited rows stay in place, so they can be corrected and saved
                // again. The localizer formats the exception message into the localized text.
                Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
            }
            finally
            {
                // Runs after both success and failure, so the inputs always unlock.
                _savingRows = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Builds the key from _maHang rather than from row.MaHang, so the keys shown, validated
        /// and checked for duplicates all use the current code.
        /// </summary>
        private string BuildMaBienThe(HangHoaColorSizeRepository.HangHoaColorSizeRow row)
        {
            return HangHoaColorSizeRepository.BuildMaBienThe(_maHang, row);
        }
    }
}
