/*
 * Wraps the generic ImportListDialog with the settings for importing HangHoa rows and, optionally,
 * writing their price columns into chosen BangGia entries. BuildRenderTree forwards the parent's
 * Open, Schema and sheet parameters unchanged, and adds header rules, a chunk size of 100, a row
 * filter, a row transform and the callbacks defined here. The upload step gains a checkbox and
 * three autocompletes whose selections are kept as display strings and turned back into codes
 * twice: in ValidateBeforeImportAsync and again for every batch in OnRowsImportedAsync. BangGia
 * options are read from AppDb on first need, cached in three lists and shared by the pickers and
 * both resolution steps. Each batch is saved through ImportHangHoaRepository.ImportBatchAsync, and
 * its insert and update counts are copied back onto the batch.
 */
using System.Data;
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.HangHoa;

public class ImportHangHoaDialog : ComponentBase
{
    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    [Parameter, EditorRequired]
    public EntitySchema Schema { get; set; } = default!;

    [Parameter]
    public string? InitialSheetName { get; set; }

    [Parameter]
    public EventCallback<ImportListDialog.ImportRowsBatch> OnRowsImported { get; set; }

    /// <summary>
    /// Raised after every non-empty batch has been saved, not once per import, so a large sheet
    /// raises it many times.
    /// </summary>
    [Parameter]
    public EventCallback OnImportCompleted { get; set; }

    [Inject]
    private AppDatabase AppDb { get; set; } = default!;

    /// <summary>
    /// Backs the checkbox; while false no codes are resolved and null codes are passed to the
    /// repository.
    /// </summary>
    private bool _importBangGia;
    /// <summary>
    /// Holds the autocomplete's text (normally an option's Display), trimmed, or null when blank;
    /// ResolveSelectedBangGiaCode maps it back to a code.
    /// </summary>
    private string? _selectedBangGiaGiaSi;
    private string? _selectedBangGiaGiaLe;
    private string? _selectedBangGiaGiaMua;
    /// <summary>
    /// These lists stay empty until EnsureBangGiaOptionsLoadedAsync runs, and all three being empty
    /// is what marks them as not yet loaded.
    /// </summary>
    private List<BangGiaOption> _bangGiaGiaSiOptions = new();
    private List<BangGiaOption> _bangGiaGiaLeOptions = new();
    private List<BangGiaOption> _bangGiaGiaMuaOptions = new();

    /// <summary>
    /// Passed as HeaderDetectionRequiredColumns, so ImportListDialog uses these names when locating
    /// the header row.
    /// </summary>
    private static readonly string[] RequiredHeaders =
    [
        "MaHang",
        "TenHang_V"
    ];

    /// <summary>
    /// Passed as ImportListDialog's alias table, keyed case-insensitively, so a TenHang column is
    /// taken as TenHang_V.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> HeaderAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["TenHang"] = "TenHang_V"
        };

    /// <summary>
    /// These price columns are carried through to the rows unchanged, so the repository can write
    /// them into the chosen price lists; TenNhomHang names the groups the import creates.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PassThroughHeaderMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["TenNhomHang"] = "TenNhomHang",
            ["GiaBan"] = "GiaBan",
            ["GiaLe"] = "GiaLe",
            ["GiaMua"] = "GiaMua"
        };

    /// <summary>
    /// Sequence numbers are fixed literals because Blazor diffs render trees by them; each call
    /// site must keep its own constant number across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ImportListDialog>(0);
        builder.AddComponentParameter(1, nameof(ImportListDialog.Open), Open);
        builder.AddComponentParameter(2, nameof(ImportListDialog.OpenChanged),
            EventCallback.Factory.Create<bool>(this, OpenChanged));
        builder.AddComponentParameter(3, nameof(ImportListDialog.Schema), Schema);
        builder.AddComponentParameter(4, nameof(ImportListDialog.InitialSheetName), InitialSheetName);
        // The casts make each boxed value carry the exact collection, nullable or delegate type
        // handed to ImportListDialog.
        builder.AddComponentParameter(5, nameof(ImportListDialog.HeaderDetectionRequiredColumns), (IReadOnlyList<string>)RequiredHeaders);
        builder.AddComponentParameter(6, nameof(ImportListDialog.HeaderAliases), HeaderAliases);
        builder.AddComponentParameter(7, nameof(ImportListDialog.ChunkSize), (int?)100);
        builder.AddComponentParameter(8, nameof(ImportListDialog.ShouldIncludeRow), (Func<EntityRow, bool>)ShouldIncludeHangHoaRow);
        builder.AddComponentParameter(9, nameof(ImportListDialog.TransformRow), (Func<EntityRow, EntityRow>)TransformHangHoaRow);
        builder.AddComponentParameter(10, nameof(ImportListDialog.UploadStepExtraContent), UploadStepExtraContent);
        // ImportListDialog receives the validation as a delegate returning a message, with null
        // meaning no problem was found.
        builder.AddComponentParameter(11, nameof(ImportListDialog.BeforeImportAsync), new Func<Task<string?>>(ValidateBeforeImportAsync));
        builder.AddComponentParameter(12, nameof(ImportListDialog.PassThroughHeaderMap), PassThroughHeaderMap);
        // Rows are saved here, in this component's handler, rather than by ImportListDialog
        // itself.
        builder.AddComponentParameter(13, nameof(ImportListDialog.OnRowsImported),
            EventCallback.Factory.Create<ImportListDialog.ImportRowsBatch>(this, OnRowsImportedAsync));
        builder.CloseComponent();
    }

    /// <summary>
    /// Built again on each render, so the checkbox and pickers always read the current field
    /// values; its sequence numbers continue from BuildRenderTree's to stay unique.
    /// </summary>
    private RenderFragment UploadStepExtraContent => builder =>
    {
        builder.OpenComponent<MudStack>(14);
        builder.AddComponentParameter(15, nameof(MudStack.Spacing), 1);
        builder.AddComponentParameter(16, nameof(MudStack.Class), "mt-2");
        builder.AddAttribute(17, nameof(MudStack.ChildContent), (RenderFragment)(childBuilder =>
        {
            childBuilder.OpenComponent<MudCheckBox<bool>>(18);
            childBuilder.AddComponentParameter(19, nameof(MudCheckBox<bool>.Value), _importBangGia);
            childBuilder.AddComponentParameter(20, nameof(MudCheckBox<bool>.ValueChanged),
                EventCallback.Factory.Create<bool>(this, OnImportBangGiaChangedAsync));
            childBuilder.AddComponentParameter(21, nameof(MudCheckBox<bool>.Label), "Import giá vào bảng giá item (GiaSi/GiaLe/GiaMua)");
            childBuilder.CloseComponent();

            // The three pickers exist only while the checkbox is ticked; unticking removes them
            // and clears their selections.
            if (_importBangGia)
            {
                childBuilder.OpenComponent<MudAutocomplete<string>>(22);
                childBuilder.AddComponentParameter(23, nameof(MudAutocomplete<string>.Label), "Bảng giá cho GiaSi (type 0)");
                childBuilder.AddComponentParameter(24, nameof(MudAutocomplete<string>.Variant), Variant.Outlined);
                childBuilder.AddComponentParameter(25, nameof(MudAutocomplete<string>.Margin), Margin.Dense);
                childBuilder.AddComponentParameter(26, nameof(MudAutocomplete<string>.Dense), true);
                childBuilder.AddComponentParameter(27, nameof(MudAutocomplete<string>.SearchFunc), new Func<string?, CancellationToken, Task<IEnumerable<string>>>(SearchBangGiaGiaSiAsync));
                childBuilder.AddComponentParameter(28, nameof(MudAutocomplete<string>.Value), _selectedBangGiaGiaSi);
                childBuilder.AddComponentParameter(29, nameof(MudAutocomplete<string>.ValueChanged),
                    EventCallback.Factory.Create<string?>(this, OnSelectedBangGiaGiaSiChangedAsync));
                // With these flags, clearing the box or emptying its text sends a null or empty
                // value, which the change handlers turn into null.
                childBuilder.AddComponentParameter(30, nameof(MudAutocomplete<string>.ResetValueOnEmptyText), true);
                childBuilder.AddComponentParameter(31, nameof(MudAutocomplete<string>.Clearable), true);
                childBuilder.AddComponentParameter(32, nameof(MudAutocomplete<string>.CoerceText), true);
                childBuilder.AddComponentParameter(33, nameof(MudAutocomplete<string>.Placeholder), "Tìm mã/tên bảng giá...");
                childBuilder.CloseComponent();

                childBuilder.AddMarkupContent(34, "\r\n            ");
                childBuilder.OpenComponent<MudAutocomplete<string>>(35);
                childBuilder.AddComponentParameter(36, nameof(MudAutocomplete<string>.Label), "Bảng giá cho GiaLe (type 1)");
                childBuilder.AddComponentParameter(37, nameof(MudAutocomplete<string>.Variant), Variant.Outlined);
                childBuilder.AddComponentParameter(38, nameof(MudAutocomplete<string>.Margin), Margin.Dense);
                childBuilder.AddComponentParameter(39, nameof(MudAutocomplete<string>.Dense), true);
                childBuilder.AddComponentParameter(40, nameof(MudAutocomplete<string>.SearchFunc), new Func<string?, CancellationToken, Task<IEnumerable<string>>>(SearchBangGiaGiaLeAsync));
                childBuilder.AddComponentParameter(41, nameof(MudAutocomplete<string>.Value), _selectedBangGiaGiaLe);
                childBuilder.AddComponentParameter(42, nameof(MudAutocomplete<string>.ValueChanged),
                    EventCallback.Factory.Create<string?>(this, OnSelectedBangGiaGiaLeChangedAsync));
                childBuilder.AddComponentParameter(43, nameof(MudAutocomplete<string>.ResetValueOnEmptyText), true);
                childBuilder.AddComponentParameter(44, nameof(MudAutocomplete<string>.Clearable), true);
                childBuilder.AddComponentParameter(45, nameof(MudAutocomplete<string>.CoerceText), true);
                childBuilder.AddComponentParameter(46, nameof(MudAutocomplete<string>.Placeholder), "Tìm mã/tên bảng giá...");
                childBuilder.CloseComponent();

                childBuilder.AddMarkupContent(47, "\r\n            ");
                childBuilder.OpenComponent<MudAutocomplete<string>>(48);
                childBuilder.AddComponentParameter(49, nameof(MudAutocomplete<string>.Label), "Bảng giá cho GiaMua (type 2)");
                childBuilder.AddComponentParameter(50, nameof(MudAutocomplete<string>.Variant), Variant.Outlined);
                childBuilder.AddComponentParameter(51, nameof(MudAutocomplete<string>.Margin), Margin.Dense);
                childBuilder.AddComponentParameter(52, nameof(MudAutocomplete<string>.Dense), true);
                childBuilder.AddComponentParameter(53, nameof(MudAutocomplete<string>.SearchFunc), new Func<string?, CancellationToken, Task<IEnumerable<string>>>(SearchBangGiaGiaMuaAsync));
                childBuilder.AddComponentParameter(54, nameof(MudAutocomplete<string>.Value), _selectedBangGiaGiaMua);
                childBuilder.AddComponentParameter(55, nameof(MudAutocomplete<string>.ValueChanged),
                    EventCallback.Factory.Create<string?>(this, OnSelectedBangGiaGiaMuaChangedAsync));
                childBuilder.AddComponentParameter(56, nameof(MudAutocomplete<string>.ResetValueOnEmptyText), true);
                childBuilder.AddComponentParameter(57, nameof(MudAutocomplete<string>.Clearable), true);
                childBuilder.AddComponentParameter(58, nameof(MudAutocomplete<string>.CoerceText), true);
                childBuilder.AddComponentParameter(59, nameof(MudAutocomplete<string>.Placeholder), "Tìm mã/tên bảng giá...");
                childBuilder.CloseComponent();

                // The caption states which LoaiBG value each picker uses, matching the filters in
                // EnsureBangGiaOptionsLoadedAsync.
                childBuilder.AddMarkupContent(60, "\r\n            ");
                childBuilder.OpenComponent<MudText>(61);
                childBuilder.AddComponentParameter(62, nameof(MudText.Typo), Typo.caption);
                childBuilder.AddComponentParameter(63, nameof(MudText.Color), Color.Secondary);
                childBuilder.AddAttribute(64, nameof(MudText.ChildContent), (RenderFragment)(content =>
                {
                    content.AddMarkupContent(65, "Loại giá: GiaSi=0 (GiaBan), GiaLe=1, GiaMua=2");
                }));
                childBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Unticking clears all three selections, so ticking again starts with empty pickers; ticking
    /// loads the options before the user opens a picker.
    /// </summary>
    private async Task OnImportBangGiaChangedAsync(bool value)
    {
        _importBangGia = value;
        if (!_importBangGia)
        {
            _selectedBangGiaGiaSi = null;
            _selectedBangGiaGiaLe = null;
            _selectedBangGiaGiaMua = null;
            return;
        }

        await EnsureBangGiaOptionsLoadedAsync();
    }

    /// <summary>
    /// Blank input becomes null and other input is trimmed, so resolution never compares padded
    /// text.
    /// </summary>
    private Task OnSelectedBangGiaGiaSiChangedAsync(string? value)
    {
        _selectedBangGiaGiaSi = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        return Task.CompletedTask;
    }

    private Task OnSelectedBangGiaGiaLeChangedAsync(string? value)
    {
        _selectedBangGiaGiaLe = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        return Task.CompletedTask;
    }

    private Task OnSelectedBangGiaGiaMuaChangedAsync(string? value)
    {
        _selectedBangGiaGiaMua = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when the checkbox is off, or when at least one selection matches a known
    /// option; text that matches nothing counts as no selection.
    /// </summary>
    private async Task<string?> ValidateBeforeImportAsync()
    {
        if (!_importBangGia)
        {
            return null;
        }

        // Loading first matters: resolving against lists that are still empty would give null for
        // every selection and wrongly report that none was chosen.
        await EnsureBangGiaOptionsLoadedAsync();

        string? gidSi = ResolveSelectedBangGiaCode(_selectedBangGiaGiaSi, _bangGiaGiaSiOptions);
        string? gidLe = ResolveSelectedBangGiaCode(_selectedBangGiaGiaLe, _bangGiaGiaLeOptions);
        string? gidMua = ResolveSelectedBangGiaCode(_selectedBangGiaGiaMua, _bangGiaGiaMuaOptions);

        if (gidSi is null && gidLe is null && gidMua is null)
        {
            return "Vui lòng chọn ít nhất 1 bảng giá (GiaSi/GiaLe/GiaMua) để import giá.";
        }

        return null;
    }

    /// <summary>
    /// The cancellation token is ignored; each search filters the cached list in memory after the
    /// first load.
    /// </summary>
    private async Task<IEnumerable<string>> SearchBangGiaGiaSiAsync(string? value, CancellationToken _)
    {
        await EnsureBangGiaOptionsLoadedAsync();
        return SearchBangGiaOptions(_bangGiaGiaSiOptions, value);
    }

    private async Task<IEnumerable<string>> SearchBangGiaGiaLeAsync(string? value, CancellationToken _)
    {
        await EnsureBangGiaOptionsLoadedAsync();
        return SearchBangGiaOptions(_bangGiaGiaLeOptions, value);
    }

    private async Task<IEnumerable<string>> SearchBangGiaGiaMuaAsync(string? value, CancellationToken _)
    {
        await EnsureBangGiaOptionsLoadedAsync();
        return SearchBangGiaOptions(_bangGiaGiaMuaOptions, value);
    }

    /// <summary>
    /// Queries AppDb once and reuses the result; if the query gives no usable rows, all lists stay
    /// empty and the next call queries again.
    /// </summary>
    private async Task EnsureBangGiaOptionsLoadedAsync()
    {
        // One non-empty list is enough to count as loaded, since all three are filled from the
        // same query.
        if (_bangGiaGiaSiOptions.Count > 0 || _bangGiaGiaLeOptions.Count > 0 || _bangGiaGiaMuaOptions.Count > 0)
        {
            return;
        }

        IReadOnlyList<ImportHangHoaRepository.BangGiaOptionRow> rows = await ImportHangHoaRepository.LoadBangGiaOptionsAsync(AppDb);

        // Rows without a code are dropped from every list; codes and names are trimmed, and a
        // missing name becomes an empty string.
        List<BangGiaOption> all = rows
            .Where(x => !string.IsNullOrWhiteSpace(x.Code))
            .Select(x => new BangGiaOption(x.Code.Trim(), x.Name?.Trim() ?? string.Empty))
            .ToList();

        // Splits by LoaiBG: 0 feeds the GiaSi picker, 1 GiaLe and 2 GiaMua.
        _bangGiaGiaSiOptions = rows
            .Where(x => x.LoaiBG == 0 && !string.IsNullOrWhiteSpace(x.Code))
            .Select(x => new BangGiaOption(x.Code.Trim(), x.Name?.Trim() ?? string.Empty))
            .ToList();

        _bangGiaGiaLeOptions = rows
            .Where(x => x.LoaiBG == 1 && !string.IsNullOrWhiteSpace(x.Code))
            .Select(x => new BangGiaOption(x.Code.Trim(), x.Name?.Trim() ?? string.Empty))
            .ToList();

        _bangGiaGiaMuaOptions = rows
            .Where(x => x.LoaiBG == 2 && !string.IsNullOrWhiteSpace(x.Code))
            .Select(x => new BangGiaOption(x.Code.Trim(), x.Name?.Trim() ?? string.Empty))
            .ToList();

        // A type with no entries of its own falls back to every entry, so the picker is not left
        // empty; for example, with no LoaiBG 2 rows the GiaMua picker offers all codes.
        if (_bangGiaGiaSiOptions.Count == 0) _bangGiaGiaSiOptions = all;
        if (_bangGiaGiaLeOptions.Count == 0) _bangGiaGiaLeOptions = all;
        if (_bangGiaGiaMuaOptions.Count == 0) _bangGiaGiaMuaOptions = all;
    }

    /// <summary>
    /// An empty query returns every option. Otherwise a case-insensitive substring match is tried
    /// on Code, Name and Display; the Display check lets a query such as "A1 - Re" match code A1
    /// with name Retail.
    /// </summary>
    private static IEnumerable<string> SearchBangGiaOptions(IReadOnlyList<BangGiaOption> options, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return options.Select(x => x.Display);
        }

        string q = value.Trim();
        return options
            .Where(x => x.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
                || x.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || x.Display.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Display);
    }

    /// <summary>
    /// Rows whose MaHang is blank after trimming are left out of the import.
    /// </summary>
    private static bool ShouldIncludeHangHoaRow(EntityRow row)
    {
        string maHang = row.GetValue("MaHang", string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(maHang);
    }

    /// <summary>
    /// Changes the row in place: when TenHang_V is blank it is set to the trimmed MaHang, so MaHang
    /// " X1 " with an empty name gives TenHang_V "X1". MaHang itself is not rewritten.
    /// </summary>
    private static EntityRow TransformHangHoaRow(EntityRow row)
    {
        string maHang = row.GetValue("MaHang", string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(maHang))
        {
            return row;
        }

        string tenHangV = row.GetValue("TenHang_V", string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(tenHangV))
        {
            row["TenHang_V"] = maHang;
        }

        return row;
    }

    private async Task OnRowsImportedAsync(ImportListDialog.ImportRowsBatch batch)
    {
        // An empty batch is skipped entirely: no repository call, no counts written and no
        // OnImportCompleted.
        if (batch.Rows.Count == 0)
        {
            return;
        }

        string? gidSi = null;
        string? gidLe = null;
        string? gidMua = null;
        // Codes are resolved again for every batch from the current selections and cached lists,
        // so a selection changed during the import affects the batches after it.
        if (_importBangGia)
        {
            gidSi = ResolveSelectedBangGiaCode(_selectedBangGiaGiaSi, _bangGiaGiaSiOptions);
            gidLe = ResolveSelectedBangGiaCode(_selectedBangGiaGiaLe, _bangGiaGiaLeOptions);
            gidMua = ResolveSelectedBangGiaCode(_selectedBangGiaGiaMua, _bangGiaGiaMuaOptions);
        }

        // The checkbox state is passed along with the codes; any of the three codes may be null
        // when its picker was left blank or its text matched nothing.
        ImportHangHoaRepository.ImportBatchResult result = await ImportHangHoaRepository.ImportBatchAsync(
            AppDb,
            batch.Rows,
            _importBangGia,
            gidSi,
            gidLe,
            gidMua);
        // The counts are written onto the batch object that ImportListDialog passed in, so
        // ImportListDialog can read the repository's result after the callback.
        batch.Inserted = result.Inserted;
        batch.Updated = result.Updated;

        if (OnImportCompleted.HasDelegate)
        {
            await OnImportCompleted.InvokeAsync();
        }
    }

    /// <summary>
    /// Tries a case-insensitive match on Display first, then on Code. With option A1 named Retail,
    /// "a1 - retail" and "A1" both give "A1", while "B2" gives null. The first match wins if
    /// entries repeat.
    /// </summary>
    private static string? ResolveSelectedBangGiaCode(string? selectedDisplay, IReadOnlyList<BangGiaOption> options)
    {
        if (string.IsNullOrWhiteSpace(selectedDisplay))
        {
            return null;
        }

        BangGiaOption? byDisplay = options.FirstOrDefault(x => string.Equals(x.Display, selectedDisplay, StringComparison.OrdinalIgnoreCase));
        if (byDisplay is not null)
        {
            return byDisplay.Code;
        }

        BangGiaOption? byCode = options.FirstOrDefault(x => string.Equals(x.Code, selectedDisplay, StringComparison.OrdinalIgnoreCase));
        return byCode?.Code;
    }

    /// <summary>
    /// Display is the string the autocompletes show and store, and Code is the value sent to the
    /// repository.
    /// </summary>
    private sealed record BangGiaOption(string Code, string Name)
    {
        /// <summary>
        /// A blank name shows the bare code, so "A1" with no name displays as "A1" instead of "A1 -
        /// ".
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Name) ? Code : $"{Code} - {Name}";
    }
}
