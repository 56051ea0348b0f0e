/*
 * Defines thin Blazor components that each render one dropdown editor with a fixed entity and a
 * default SQL source, so pages can use a named editor instead of configuring one. There are two
 * kinds. Classes on EntityDialogDropdownAttributesWrapperBase render EntityDialogDropdownEditor
 * and pass it an entity key, display field, fallback and default SQL as parameters. Classes on
 * DropdownEditorWrapperBase render DropdownEditor and instead write their SQL into
 * Column.Dropdown.Source in OnParametersSet, which Blazor runs before each render. Value,
 * callbacks and styling come from the base class and are passed straight through, except in
 * LoaiTheVipDropdownEditor, which also pushes two extra column values when the selection changes.
 */
using System.Threading.Tasks;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;
using MudBlazor;

namespace Sydara.Components.Shared;

public class NhomHangDropdownEditor : EntityDialogDropdownAttributesWrapperBase
{
    /// <summary>
    /// The string names must match parameter properties on EntityDialogDropdownEditor, because
    /// AddComponentParameter sets them by name and Blazor throws at render time when a name has no
    /// match. The sequence numbers are fixed literals so the renderer's diff can pair each
    /// parameter across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EntityDialogDropdownEditor>(0);
        builder.AddComponentParameter(1, "Column", Column);
        builder.AddComponentParameter(2, "Label", ResolvedLabel);
        builder.AddComponentParameter(3, "EntityKey", "NhomHang");
        builder.AddComponentParameter(4, "DisplayField", "TenNhom_V");
        builder.AddComponentParameter(5, "DisplayFieldFallback", "TenNhom_V");
        // The query must yield Code and Label columns for the option list. ISNULL maps a null Huy
        // to 0, so rows with Huy null or 0 are listed and every other Huy value is left out.
        builder.AddComponentParameter(6, "DefaultSourceSql", "SELECT Code=MaNhom, Label=TenNhom_V FROM dbo.S00T_NhomHang WHERE isnull(Huy, 0) = 0");
        builder.AddComponentParameter(7, "Value", Value);
        builder.AddComponentParameter(8, "IsCreateMode", IsCreateMode);
        // Wraps this component's own bound callback with this component as receiver, so a change
        // in the inner editor reaches whoever bound the wrapper. The base class's handling then
        // re-renders this wrapper.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
        builder.AddComponentParameter(10, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
        builder.AddComponentParameter(11, "BindColumnsChanged", EventCallback.Factory.Create<IReadOnlyDictionary<string, object>>(this, BindColumnsChanged));
        builder.AddComponentParameter(12, "Clearable", Clearable);
        builder.AddComponentParameter(13, "Disabled", Disabled);
        builder.AddComponentParameter(14, "Class", Class);
        builder.AddComponentParameter(15, "Variant", Variant);
        builder.CloseComponent();
    }
}

public class NhomKhDropdownEditor : EntityDialogDropdownAttributesWrapperBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EntityDialogDropdownEditor>(0);
        builder.AddComponentParameter(1, "Column", Column);
        builder.AddComponentParameter(2, "Label", ResolvedLabel);
        builder.AddComponentParameter(3, "EntityKey", "NhomKh");
        builder.AddComponentParameter(4, "DisplayField", "TenNhom_V");
        builder.AddComponentParameter(5, "DisplayFieldFallback", "TenNhom_V");
        // Same shape as NhomHang, but it reads the S00T_NhomKH table under the entity key NhomKh.
        builder.AddComponentParameter(6, "DefaultSourceSql", "SELECT Code=MaNhom, Label=TenNhom_V FROM dbo.S00T_NhomKH WHERE isnull(Huy, 0) = 0");
        builder.AddComponentParameter(7, "Value", Value);
        builder.AddComponentParameter(8, "IsCreateMode", IsCreateMode);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
        builder.AddComponentParameter(10, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
        builder.AddComponentParameter(11, "BindColumnsChanged", EventCallback.Factory.Create<IReadOnlyDictionary<string, object>>(this, BindColumnsChanged));
        builder.AddComponentParameter(12, "Clearable", Clearable);
        builder.AddComponentParameter(13, "Disabled", Disabled);
        builder.AddComponentParameter(14, "Class", Class);
        builder.AddComponentParameter(15, "Variant", Variant);
        builder.CloseComponent();
    }
}

public class LoaiCnDropdownEditor : DropdownEditorWrapperBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DropdownEditor>(0);
        builder.AddComponentParameter(1, "Column", Column);
        builder.AddComponentParameter(2, "Label", ResolvedLabel);
        builder.AddComponentParameter(3, "Value", Value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
        builder.AddComponentParameter(5, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
        // ItemTemplate is passed only by this DropdownEditor-based wrapper; the two receipt and
        // payment wrappers below do not pass it.
        builder.AddComponentParameter(6, "ItemTemplate", ItemTemplate);
        builder.AddComponentParameter(7, "Clearable", Clearable);
        builder.AddComponentParameter(8, "Disabled", Disabled);
        builder.AddComponentParameter(9, "Class", Class);
        builder.AddComponentParameter(10, "Variant", Variant);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Creates the dropdown definition when the column has none, so the Source check below
        // never dereferences null. This writes into the Column object the caller passed in.
        Column.Dropdown ??= new EntityDropdownDefinition();
        // Fills in the default only when Source is null, empty or whitespace, so a column that
        // already has its own SQL keeps it.
        if (string.IsNullOrWhiteSpace(Column.Dropdown.Source))
        {
            Column.Dropdown.Source = "SELECT Code=Ma, Label=Ten_V FROM dbo.S00T_LoaiCN";
        }
    }
}

public class NhanVienDropdownEditor : EntityDialogDropdownAttributesWrapperBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EntityDialogDropdownEditor>(0);
        builder.AddComponentParameter(1, "Column", Column);
        builder.AddComponentParameter(2, "Label", ResolvedLabel);
        // The entity key, display field and table are the customer ones. The query keeps only rows
        // with IsNV = 1 and Huy null or 0, and it returns DienThoai and DiaChi as extra option
        // fields next to Code and Label.
        builder.AddComponentParameter(3, "EntityKey", "KhachHang");
        builder.AddComponentParameter(4, "DisplayField", "TenKH_V");
        builder.AddComponentParameter(5, "DisplayFieldFallback", "TenKH_V");
        builder.AddComponentParameter(6, "DefaultSourceSql", "SELECT Code=MaKH, Label=TenKH_V, DienThoai, DiaChi FROM dbo.S00T_KhachHang WHERE IsNV = 1 and isnull(Huy, 0) = 0");
        builder.AddComponentParameter(7, "Value", Value);
        builder.AddComponentParameter(8, "IsCreateMode", IsCreateMode);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
        builder.AddComponentParameter(10, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
        builder.AddComponentParameter(11, "BindColumnsChanged", EventCallback.Factory.Create<IReadOnlyDictionary<string, object>>(this, BindColumnsChanged));
        builder.AddComponentParameter(12, "Clearable", Clearable);
        builder.AddComponentParameter(13, "Disabled", Disabled);
        builder.AddComponentParameter(14, "Class", Class);
        builder.AddComponentParameter(15, "Variant", Variant);
        builder.CloseComponent();
    }
}

public class TheVipDropdownEditor : EntityDialogDropdownAttributesWrapperBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EntityDialogDropdownEditor>(0);
        builder.AddComponentParameter(1, "Column", Column);
        builder.AddComponentParameter(2, "Label", ResolvedLabel);
        builder.AddComponentParameter(3, "EntityKey", "TheVip");
        builder.AddComponentParameter(4, "DisplayField", "TenThe_V");
        builder.AddComponentParameter(5, "DisplayFieldFallback", "TenThe_V");
        // Only cards whose SuDung is 1 are listed, and a null SuDung counts as 0, so those cards
        // are excluded. The extra columns become fields on each option, which the inner editor can
        // use when it raises BindColumnsChanged.
        builder.AddComponentParameter(6, "DefaultSourceSql", "SELECT Code = t.MaThe, Label = t.TenThe_V, t.TenThe_V, t.MaThe2, t.LoaiThe, t.TenKH, t.DiaChi, t.DienThoai, t.MucChietKhau, t.DiemTichLuy FROM dbo.S07T_TheVip t WHERE ISNULL(t.SuDung, 0) = 1");
        builder.AddComponentParameter(7, "Value", Value);
        builder.AddComponentParameter(8, "IsCreateMode", IsCreateMode);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
        builder.AddComponentParameter(10, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
        builder.AddComponentParameter(11, "BindColumnsChanged", EventCallback.Factory.Create<IReadOnlyDictionary<string, object>>(this, BindColumnsChanged));
        builder.AddComponentParameter(12, "Clearable", Clearable);
        builder.AddComponentParameter(13, "Disabled", Disabled);
        builder.AddComponentParameter(14, "Class", Class);
        builder.AddComponentParameter(15, "Variant", Variant);
        builder.CloseComponent();
    }
}

public class LoaiTheVipDropdownEditor : EntityDialogDropdownAttributesWrapperBase
{
    /// <summary>
    /// Kept as a constant so the query includes DiemQuyDoiMD and HeSoQuyDoiTien, the two fields
    /// that OnSelectedOptionChanged reads.
    /// </summary>
    private const string DefaultSourceSql = "SELECT Code=MaLoaiThe, Label=TenLoaiThe_V, TenLoaiThe_V, MaLoaiThe, DiemQuyDoiMD, HeSoQuyDoiTien FROM dbo.S07T_LoaiTheVip";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EntityDialogDropdownEditor>(0);
        builder.AddComponentParameter(1, "Column", Column);
        builder.AddComponentParameter(2, "Label", ResolvedLabel);
        builder.AddComponentParameter(3, "EntityKey", "LoaiTheVip");
        builder.AddComponentParameter(4, "DisplayField", "TenLoaiThe_V");
        builder.AddComponentParameter(5, "DisplayFieldFallback", "TenLoaiThe_V");
        builder.AddComponentParameter(6, "DefaultSourceSql", DefaultSourceSql);
        builder.AddComponentParameter(7, "Value", Value);
        builder.AddComponentParameter(8, "IsCreateMode", IsCreateMode);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
        // Selection changes are sent to OnSelectedOptionChanged below instead of straight to the
        // wrapper's callback, so the conversion fields can be pushed first.
        builder.AddComponentParameter(10, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, OnSelectedOptionChanged));
        builder.AddComponentParameter(11, "BindColumnsChanged", EventCallback.Factory.Create<IReadOnlyDictionary<string, object>>(this, BindColumnsChanged));
        builder.AddComponentParameter(12, "Clearable", Clearable);
        builder.AddComponentParameter(13, "Disabled", Disabled);
        builder.AddComponentParameter(14, "Class", Class);
        builder.AddComponentParameter(15, "Variant", Variant);
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs when the inner editor reports a new selection, including a cleared one. It sends the
    /// conversion values of the selected card type to BindColumnsChanged and then forwards the
    /// option itself.
    /// </summary>
    private async Task OnSelectedOptionChanged(DropdownEditorOption option)
    {
        // The dictionary is built only when something is bound to BindColumnsChanged, so an
        // unbound wrapper does no extra work.
        if (BindColumnsChanged.HasDelegate)
        {
            // Keys are compared ignoring case, so a listener looking up "diemquydoimd" still finds
            // the value. When the option is null, as after Clearable empties the field, or when
            // GetField returns null, the value is the string "0". For example, clearing the
            // dropdown sends DiemQuyDoiMD = "0" and HeSoQuyDoiTien = "0".
            var bindings = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["DiemQuyDoiMD"] = option?.GetField("DiemQuyDoiMD") ?? "0",
                ["HeSoQuyDoiTien"] = option?.GetField("HeSoQuyDoiTien") ?? "0"
            };
            // The bindings are awaited before the selection is forwarded, so a
            // SelectedOptionChanged listener runs after the bound columns have been updated.
            await BindColumnsChanged.InvokeAsync(bindings);
        }

        // Forwarded whether or not bindings were sent. If nothing is bound, InvokeAsync on an
        // empty EventCallback completes without doing anything.
        await SelectedOptionChanged.InvokeAsync(option);
    }
}

public class LoaiPhieuThuDropdownEditor : DropdownEditorWrapperBase
{
    /// <summary>
    /// Lists only the LoaiPhieuThuChi rows whose Loai is N'Thu', and it returns Ma, Ten_V and Loai
    /// as option fields besides Code and Label.
    /// </summary>
    private const string SourceSql = "SELECT Code = t.Ma, Label = t.Ten_V, t.Ma, t.Ten_V, t.Loai FROM dbo.S00T_LoaiPhieuThuChi t WHERE t.Loai = N'Thu'";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DropdownEditor>(0);
        builder.AddComponentParameter(1, "Column", Column);
        builder.AddComponentParameter(2, "Label", ResolvedLabel);
        builder.AddComponentParameter(3, "Value", Value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
        builder.AddComponentParameter(5, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
        builder.AddComponentParameter(6, "Clearable", Clearable);
        builder.AddComponentParameter(7, "Disabled", Disabled);
        builder.AddComponentParameter(8, "Class", Class);
        builder.AddComponentParameter(9, "Variant", Variant);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        Column.Dropdown ??= new EntityDropdownDefinition();
        // Unlike LoaiCnDropdownEditor, this assignment always overwrites Source, so any SQL
        // already set on the column is replaced every time parameters are set.
        Column.Dropdown.Source = SourceSql;
    }
}

public class LoaiPhieuChiDropdownEditor : DropdownEditorWrapperBase
{
    /// <summary>
    /// Reads the same table as the receipt editor but filters on Loai = N'Chi'.
    /// </summary>
    private const string SourceSql = "SELECT Code = t.Ma, Label = t.Ten_V, t.Ma, t.Ten_V, t.Loai FROM dbo.S00T_LoaiPhieuThuChi t WHERE t.Loai = N'Chi'";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DropdownEditor>(0);
        builder.AddComponentParameter(1, "Column", Column);
        builder.AddComponentParameter(2, "Label", ResolvedLabel);
        builder.AddComponentParameter(3, "Value", Value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
        builder.AddComponentParameter(5, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
        builder.AddComponentParameter(6, "Clearable", Clearable);
        builder.AddComponentParameter(7, "Disabled", Disabled);
        builder.AddComponentParameter(8, "Class", Class);
        builder.AddComponentParameter(9, "Variant", Variant);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        Column.Dropdown ??= new EntityDropdownDefinition();
        // Overwrites Source on every parameter set, in the same way as the receipt editor.
        Column.Dropdown.Source = SourceSql;
    }
}
