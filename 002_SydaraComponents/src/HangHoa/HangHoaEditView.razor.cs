/*
 * Renders a tabbed editor for a HangHoa record by building the render tree by hand rather than
 * from markup. There are five tabs: the shared EntityEdit form with an image upload in its header,
 * a DVT section, a price section, a color/size section, and a table of related ChungTu rows.
 * Field-change callbacks from the form, the DVT section and the image editor all go to
 * OnFormFieldChangedAsync, which recomputes LoaiHH from three boolean flags. Each parameter set
 * looks up the ItemImage column, re-syncs LoaiHH and loads the related rows by MaHang, skipping
 * the query when MaHang matches the last successful load.
 */
using System.Globalization;
using Sydara.Components.Shared.Forms;
using Sydara.Components.Views.EditView;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.HangHoa;

public class HangHoaEditView : ComponentBase
{
    /// <summary>
    /// Header cells are built from this table, but BuildChungTuRow writes its cells and alignment
    /// flags separately. Keep the order, names and AlignEnd flags matched there, or headers and
    /// values will drift out of line.
    /// </summary>
    private static readonly (string Name, bool AlignEnd)[] ChungTuColumns =
    {
        ("ID2", false),
        ("NgayLap", false),
        ("MaKH", false),
        ("TenKH", false),
        ("MaKho", false),
        ("DVT", false),
        ("SLNhap", true),
        ("SLXuat", true),
        ("Gia", true),
        ("SoLuong", true),
        ("DonGia", true),
        ("TienHang", true)
    };

    [Parameter, EditorRequired] public EntitySchema Schema { get; set; } = default!;
    [Parameter, EditorRequired] public EntityRow Model { get; set; } = default!;
    [Parameter] public bool IsCreate { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private Sydara.Initialize.AppDatabase AppDb { get; set; } = default!;
    [Inject] private Microsoft.Extensions.Localization.IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = default!;
    /// <summary>
    /// Set on every parameter set. When the schema has no ItemImage column it stays null, and the
    /// info tab gets no image content in its right header.
    /// </summary>
    private EntityColumn? _itemImageColumn;
    private bool _loadingChungTu;
    private string? _chungTuError;
    /// <summary>
    /// Holds the MaHang of the last successful load so that later parameter sets with the same code
    /// skip the database call. It is emptied on create, on a blank code and on failure, so the next
    /// pass queries again.
    /// </summary>
    private string _lastLoadedMaHang = "";
    private IReadOnlyList<HangHoaRelatedChungTuRow> _relatedChungTus = Array.Empty<HangHoaRelatedChungTuRow>();

    /// <summary>
    /// Builds a new fragment on every read, so the image editor's Disabled state is worked out
    /// again on each render.
    /// </summary>
    private RenderFragment? ItemImageContent => _itemImageColumn is not null
        ? CreateItemImageContent(_itemImageColumn)
        : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabs>(0);
        builder.AddComponentParameter(1, "Rounded", true);
        builder.AddComponentParameter(2, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(3, "Class", "mud-width-full");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildTabs);
        builder.CloseComponent();
    }

    private void BuildTabs(RenderTreeBuilder builder)
    {
        AddTabPanel(builder, 0, L["MasterDetailEdit_Tab_Info"].Value, BuildInfoTab);
        AddTabPanel(builder, 1, L["HangHoa_Tab_Dvt"].Value, BuildDvtTab);
        AddTabPanel(builder, 2, L["HangHoa_Tab_Price"].Value, b =>
        {
            b.OpenComponent<HangHoaPriceSection>(0);
            b.AddComponentParameter(1, "Model", Model);
            b.CloseComponent();
        });
        AddTabPanel(builder, 3, L["HangHoa_Tab_ColorSize"].Value, b =>
        {
            b.OpenComponent<HangHoaColorSizeSection>(0);
            b.AddComponentParameter(1, "Model", Model);
            b.CloseComponent();
        });
        AddTabPanel(builder, 4, "Chứng từ liên quan", BuildRelatedChungTuTab);
    }

    /// <summary>
    /// Each tab is wrapped in its own region keyed by the tab index. This lets the inner sequence
    /// numbers 0 to 2 repeat across tabs without the diff mixing them up.
    /// </summary>
    private static void AddTabPanel(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTabPanel>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void BuildInfoTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "pa-2 mud-width-full");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<EntityEdit>(0);
            b.AddComponentParameter(1, "Schema", Schema);
            b.AddComponentParameter(2, "Model", Model);
            b.AddComponentParameter(3, "IsCreate", IsCreate);
            b.AddComponentParameter(4, "OnFieldChanged", EventCallback.Factory.Create<string>(this, OnFormFieldChangedAsync));
            b.AddComponentParameter(5, "RightHeaderContent", ItemImageContent);
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildDvtTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<HangHoaDvtSection>(0);
        builder.AddComponentParameter(1, "Schema", Schema);
        builder.AddComponentParameter(2, "Model", Model);
        builder.AddComponentParameter(3, "IsCreate", IsCreate);
        builder.AddComponentParameter(4, "FormFieldChanged", EventCallback.Factory.Create<string>(this, OnFormFieldChangedAsync));
        builder.CloseComponent();
    }

    private void BuildRelatedChungTuTab(RenderTreeBuilder builder)
    {
        // A record being created has no saved MaHang, so the tab shows a hint instead of querying.
        if (IsCreate)
        {
            AddAlert(builder, 0, Severity.Info, "Lưu hàng hóa trước để xem chứng từ liên quan.");
            return;
        }

        // The checks run in order: loading, then error, then empty, then the table, and each
        // returns early. Every branch uses distinct sequence numbers so that switching between
        // states replaces the content cleanly.
        if (_loadingChungTu)
        {
            builder.OpenComponent<MudProgressLinear>(1);
            builder.AddComponentParameter(2, "Indeterminate", true);
            builder.AddComponentParameter(3, "Color", Color.Primary);
            builder.AddComponentParameter(4, "Class", "mx-2 my-3");
            builder.CloseComponent();
            return;
        }

        if (!string.IsNullOrWhiteSpace(_chungTuError))
        {
            AddAlert(builder, 5, Severity.Error, _chungTuError);
            return;
        }

        if (_relatedChungTus.Count == 0)
        {
            AddAlert(builder, 6, Severity.Info, "Không có chứng từ liên quan.");
            return;
        }

        builder.OpenComponent<MudTable<HangHoaRelatedChungTuRow>>(7);
        builder.AddComponentParameter(8, "Dense", true);
        builder.AddComponentParameter(9, "Hover", true);
        builder.AddComponentParameter(10, "Elevation", 0);
        builder.AddComponentParameter(11, "Items", _relatedChungTus);
        builder.AddComponentParameter(12, "Breakpoint", Breakpoint.Sm);
        builder.AddComponentParameter(13, "Class", "mt-2");
        builder.AddAttribute(14, "HeaderContent", (RenderFragment)BuildChungTuHeader);
        builder.AddAttribute(15, "RowTemplate", (RenderFragment<HangHoaRelatedChungTuRow>)BuildChungTuRow);
        builder.CloseComponent();
    }

    private static void AddAlert(RenderTreeBuilder builder, int sequence, Severity severity, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", severity);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "Class", "ma-2");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void BuildChungTuHeader(RenderTreeBuilder builder)
    {
        // The same sequence numbers repeat on each loop pass because every header cell has the
        // same shape. The Class parameter is added only for columns marked AlignEnd.
        foreach (var (name, alignEnd) in ChungTuColumns)
        {
            builder.OpenComponent<MudTh>(0);
            if (alignEnd)
                builder.AddComponentParameter(1, "Class", "text-end");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, name)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Returns a fragment that captures the row. Null numeric fields are shown as a formatted zero
    /// through GetValueOrDefault, and a null NgayLap leaves its cell empty.
    /// </summary>
    private RenderFragment BuildChungTuRow(HangHoaRelatedChungTuRow row) => builder =>
    {
        AddCell(builder, 0, "ID2", false, b =>
        {
            // Without an ID2 there is nothing to show or click, so the cell is left empty rather
            // than holding a bare link.
            if (string.IsNullOrWhiteSpace(row.ID2)) return;

            b.OpenElement(0, "a");
            b.AddAttribute(1, "href", "javascript:void(0)");
            b.AddAttribute(2, "class", "hanghoa-drilldown-link font-weight-bold");
            // The click goes through an EventCallback bound to this component rather than
            // following the href. The href only makes the anchor look clickable.
            b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToChungTu(row)));
            b.AddContent(4, row.ID2);
            b.CloseElement();
        });
        AddCell(builder, 1, "NgayLap", false, b => b.AddContent(0, row.NgayLap?.ToString("dd/MM/yyyy", HangHoaFormat.Vi)));
        AddCell(builder, 2, "MaKH", false, b => b.AddContent(0, row.MaKH));
        AddCell(builder, 3, "TenKH", false, b => b.AddContent(0, row.TenKH));
        AddCell(builder, 4, "MaKho", false, b => b.AddContent(0, row.MaKho));
        AddCell(builder, 5, "DVT", false, b => b.AddContent(0, row.DVT));
        AddCell(builder, 6, "SLNhap", true, b => b.AddContent(0, HangHoaFormat.Qty(row.SLNhap.GetValueOrDefault())));
        AddCell(builder, 7, "SLXuat", true, b => b.AddContent(0, HangHoaFormat.Qty(row.SLXuat.GetValueOrDefault())));
        AddCell(builder, 8, "Gia", true, b => b.AddContent(0, HangHoaFormat.Money(row.Gia.GetValueOrDefault())));
        AddCell(builder, 9, "SoLuong", true, b => b.AddContent(0, HangHoaFormat.Qty(row.SoLuong.GetValueOrDefault())));
        AddCell(builder, 10, "DonGia", true, b => b.AddContent(0, HangHoaFormat.Money(row.DonGia.GetValueOrDefault())));
        AddCell(builder, 11, "TienHang", true, b => b.AddContent(0, HangHoaFormat.Money(row.TienHang.GetValueOrDefault())));
    };

    /// <summary>
    /// Wraps each cell in a region keyed by its column position, so the fixed inner sequence
    /// numbers stay unique across the row.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string dataLabel, bool alignEnd, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", dataLabel);
        if (alignEnd)
            builder.AddComponentParameter(2, "Class", "text-end");
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private RenderFragment CreateItemImageContent(EntityColumn itemImageColumn) =>
        builder =>
        {
            builder.OpenComponent<ImageUploadEditor>(0);
            builder.AddComponentParameter(1, "Column", itemImageColumn);
            builder.AddComponentParameter(2, "Model", Model);
            builder.AddComponentParameter(3, "Schema", Schema);
            builder.AddComponentParameter(4, "EntityKey", "HangHoa");
            builder.AddComponentParameter(5, "AvatarUpload", true);
            builder.AddComponentParameter(6, "AvatarTooltip", L["HangHoa_ItemImage_ClickToUpload"].Value);
            builder.AddComponentParameter(7, "ClearImageTitle", L["HangHoa_ItemImage_Clear"].Value);
            builder.AddComponentParameter(8, "RemoveWhenEmpty", true);
            // Uses the same EditableWhen rule as the form. The image can therefore be locked by
            // another field's value, and this is checked again at each render.
            builder.AddComponentParameter(9, "Disabled", !IsFormColumnEditable(itemImageColumn));
            builder.AddComponentParameter(10, "FieldChanged", EventCallback.Factory.Create<string>(this, OnFormFieldChangedAsync));
            builder.CloseComponent();
        };

    protected override async Task OnParametersSetAsync()
    {
        // The name match ignores case, so a column named itemimage is also found.
        _itemImageColumn = Schema.Columns.FirstOrDefault(c =>
            string.Equals(c.Name, "ItemImage", StringComparison.OrdinalIgnoreCase));

        // LoaiHH is synced before the load so the form sees a value matching the flags even when
        // the record arrives with LoaiHH missing or stale.
        SyncLoaiHhFromFlags();
        // ComponentBase renders once this await yields, so the loading bar can appear while the
        // query runs.
        await LoadRelatedChungTusAsync();
    }

    private Task OnFormFieldChangedAsync(string columnName)
    {
        // Only the three flag columns change LoaiHH. Every other column name passes through with
        // no effect.
        if (string.Equals(columnName, "IsVatTu", StringComparison.OrdinalIgnoreCase)
            || string.Equals(columnName, "IsNVL", StringComparison.OrdinalIgnoreCase)
            || string.Equals(columnName, "IsMaVo", StringComparison.OrdinalIgnoreCase))
        {
            SyncLoaiHhFromFlags();
            return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }

    private void SyncLoaiHhFromFlags()
    {
        // A missing flag is read as false. For example, IsVatTu and IsMaVo true with IsNVL false
        // gives 1 + 4 = 5, stored as the string "5".
        var loaiHh = ToLoaiHhNumber(
            Model.GetBool("IsVatTu", false),
            Model.GetBool("IsNVL", false),
            Model.GetBool("IsMaVo", false));
        // The value is written with the invariant culture so the stored text is a plain integer
        // whatever culture the UI uses.
        Model["LoaiHH"] = loaiHh.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// EditableWhen holds a column name, optionally prefixed with '!' to invert it. For "!IsNVL",
    /// negate is true and condCol is "IsNVL", so the field is editable only while IsNVL parses as
    /// false.
    /// </summary>
    private bool IsFormColumnEditable(EntityColumn c)
    {
        if (!c.Editable)
            return false;

        var when = c.EditableWhen?.Trim();
        if (string.IsNullOrWhiteSpace(when))
            return true;

        var negate = when.StartsWith('!');
        var condCol = negate ? when[1..].Trim() : when;
        // A lone "!" leaves no column to test, and the field is then treated as editable.
        if (string.IsNullOrWhiteSpace(condCol))
            return true;

        var condVal = EntityFormColumns.ParseBool(Model.GetValue(condCol, ""));
        return negate ? !condVal : condVal;
    }

    /// <summary>
    /// The flags act as bit values 1, 2 and 4, so every combination maps to a distinct number from
    /// 0 to 7. None set gives 0 and all set gives 7.
    /// </summary>
    private static int ToLoaiHhNumber(bool isVatTu, bool isNVL, bool isMaVo)
    {
        var v = 0;
        if (isVatTu) v = 1;
        if (isNVL) v += 2;
        if (isMaVo) v += 4;
        return v;
    }

    private async Task LoadRelatedChungTusAsync()
    {
        if (IsCreate)
        {
            _relatedChungTus = Array.Empty<HangHoaRelatedChungTuRow>();
            _chungTuError = null;
            _lastLoadedMaHang = "";
            return;
        }

        // The code is trimmed before use, so " A01 " and "A01" count as the same item for both the
        // query and the cache check.
        var maHang = Model.GetValue("MaHang", "").Trim();
        if (string.IsNullOrWhiteSpace(maHang))
        {
            _relatedChungTus = Array.Empty<HangHoaRelatedChungTuRow>();
            _chungTuError = null;
            _lastLoadedMaHang = "";
            return;
        }

        // The comparison ignores case, so a change only in letter case does not trigger another
        // query.
        if (string.Equals(_lastLoadedMaHang, maHang, StringComparison.OrdinalIgnoreCase))
            return;

        _loadingChungTu = true;
        _chungTuError = null;
        try
        {
            // _lastLoadedMaHang is updated only after the load succeeds. A failure therefore
            // leaves nothing cached that could suppress a retry.
            _relatedChungTus = await HangHoaRelatedChungTuRepository.LoadAsync(AppDb, maHang);
            _lastLoadedMaHang = maHang;
        }
        catch (Exception ex)
        {
            _relatedChungTus = Array.Empty<HangHoaRelatedChungTuRow>();
            // The exception message is shown as-is in the related tab's error alert, and any
            // earlier rows are cleared.
            _chungTuError = ex.Message;
            _lastLoadedMaHang = "";
        }
        finally
        {
            // Cleared in finally so the progress bar never stays on after an exception.
            _loadingChungTu = false;
        }
    }

    private void NavigateToChungTu(HangHoaRelatedChungTuRow row)
    {
        // Clicking does nothing unless ID1, LoaiPhieu and a resolvable entity key are all present.
        var id = (row.ID1 ?? "").Trim();
        if (string.IsNullOrWhiteSpace(id)) return;

        var loaiPhieu = (row.LoaiPhieu ?? "").Trim();
        if (string.IsNullOrWhiteSpace(loaiPhieu)) return;

        var entityKey = Sydara.Drilldown.LoaiCtEntityResolver.TryResolveEntityKey(loaiPhieu);
        if (string.IsNullOrWhiteSpace(entityKey)) return;

        // The menu segment falls back to "bh" when no menu id is found. Mode is "view" when
        // ViewResolver knows a view for the key and "edit" otherwise. For example, menu bh, key K
        // and id 12 give "/bh/K/view/12".
        var menuId = Sydara.Drilldown.LoaiCtEntityResolver.TryResolveMenuId(entityKey) ?? "bh";
        var mode = Sydara.Components.Shared.ViewResolver.TryResolve(entityKey) != null ? "view" : "edit";
        // The entity key and id are escaped because they become path segments, while the menu id
        // and mode are inserted as they are.
        Nav.NavigateTo($"/{menuId}/{Uri.EscapeDataString(entityKey)}/{mode}/{Uri.EscapeDataString(id)}", forceLoad: false);
    }
}
