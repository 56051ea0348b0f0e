/*
 * Restricts the shared price-list dropdown to sale price lists. It renders BangGiaDropdownEditor
 * with LoaiBG 0 and passes its own parameters and callbacks through unchanged. Because LoaiBG has
 * a value, the inner editor replaces the column's dropdown Source with the type-filtered query and
 * sets the loaiBg parameter to "0" on each parameter pass.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sydara.Components.Shared
{
    /// <summary>
    /// Typed dropdown editor lọc bảng giá BÁN (<c>LoaiBG = 0</c>).
    /// Source NewGetAll_BL được lọc SQL-side qua
    /// <see cref="DropdownRepository.BuildBangGiaActiveSql"/>.
    /// </summary>
    public class BangGiaBanDropdownEditor : BangGiaDropdownEditorBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BangGiaDropdownEditor>(0);
            builder.AddComponentParameter(1, "Column", Column);
            builder.AddComponentParameter(2, "Label", Label);
            builder.AddComponentParameter(3, "Value", Value);
            builder.AddComponentParameter(4, "IsCreateMode", IsCreateMode);
            // In create mode the inner editor turns on AutoSelectDefaultOnCreate, so the option
            // flagged by the MaBGMacDinh field is selected without user input.
            builder.AddComponentParameter(5, "DefaultSelectField", "MaBGMacDinh");
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
            builder.AddComponentParameter(7, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
            builder.AddComponentParameter(8, "ItemTemplate", ItemTemplate);
            builder.AddComponentParameter(9, "AllOptions", AllOptions);
            builder.AddComponentParameter(10, "Clearable", Clearable);
            builder.AddComponentParameter(11, "Disabled", Disabled);
            builder.AddComponentParameter(12, "Class", Class);
            builder.AddComponentParameter(13, "Variant", Variant);
            // The inner editor formats this 0 with the invariant culture and stores it as
            // Column.Dropdown.Parameters["loaiBg"].
            builder.AddComponentParameter(14, "LoaiBG", (int?)0);
            builder.CloseComponent();
        }
    }
}
