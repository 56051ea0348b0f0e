/*
 * Renders the shared DropdownEditor for unit-of-measure codes, passing the base class's column,
 * label, value and option parameters straight through. OnParametersSet ensures the column has a
 * dropdown definition and a default SQL source before the inner editor loads its options. When an
 * option is picked, the unit name goes to the parent as a bind value before the selected option
 * itself is forwarded.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Sydara.Schema;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sydara.Components.Shared;

/// <summary>
/// DvtDropdownEditor: dropdown Đơn vị tính (bind từ DB).
/// BindColumns: khi chọn option → gán TenDVT.
/// </summary>
public class DvtDropdownEditor : DropdownEditorWrapperBase
{
    [Parameter]
    public string? MaBienThe { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DropdownEditor>(0);
        __builder.AddComponentParameter(1, "Column", Column);
        __builder.AddComponentParameter(2, "Label", ResolvedLabel);
        __builder.AddComponentParameter(3, "Value", Value);
        __builder.AddComponentParameter(4, "AllOptions", AllOptions);
        __builder.AddComponentParameter(5, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnValueChanged));
        __builder.AddComponentParameter(6, "SelectedOptionChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DropdownEditorOption>(this, OnSelectedOptionChanged));
        __builder.AddComponentParameter(7, "OnAddNewClicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnAddNewClicked));
        __builder.AddComponentParameter(8, "OnEditClicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnEditClicked));
        __builder.AddComponentParameter(9, "Clearable", Clearable);
        __builder.AddComponentParameter(10, "Disabled", Disabled);
        __builder.AddComponentParameter(11, "Class", Class);
        __builder.AddComponentParameter(12, "Variant", Variant);
        __builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // The definition is created first so the Source assignment below never dereferences null.
        // Because ??= only fills a null Source, any query the column already brings is kept, even
        // an empty string.
        Column.Dropdown ??= new EntityDropdownDefinition();

        // DvtDropdownEditor luôn luôn sử dụng SQL chuẩn quản lý đơn vị tính
        Column.Dropdown.Source ??= "SELECT Code=MaDVT, Label=TenDVT FROM dbo.S00T_DonViTinh WHERE isnull(Huy, 0) = 0";
    }

    private async Task OnValueChanged(string value)
    {
        await ValueChanged.InvokeAsync(value);
    }

    private async Task OnSelectedOptionChanged(DropdownEditorOption? option)
    {
        // The bind dictionary is built only when a parent listens. Its key lookup ignores case,
        // and a cleared selection (null option) sends an empty name rather than null.
        if (BindColumnsChanged.HasDelegate)
        {
            var mergedBinds = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["TenDVT"] = option?.Display ?? ""
            };

            await BindColumnsChanged.InvokeAsync(mergedBinds);
        }

        // Binds are raised before the selection, so the parent already holds the unit name when it
        // reacts to the new option.
        await SelectedOptionChanged.InvokeAsync(option);
    }
}
