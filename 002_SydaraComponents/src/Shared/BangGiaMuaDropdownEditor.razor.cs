/*
 * Restricts the shared price-list dropdown to purchase price lists by rendering
 * BangGiaDropdownEditor with LoaiBG 2. Unlike the sale and retail variants, it passes neither
 * IsCreateMode nor DefaultSelectField. The inner editor therefore keeps its own values for those
 * two parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sydara.Components.Shared
{
    /// <summary>
    /// Typed dropdown editor lọc bảng giá MUA (<c>LoaiBG = 2</c>). Source NewGetAll_BL
    /// được lọc SQL-side qua <see cref="DropdownRepository.BuildBangGiaActiveSql"/>.
    /// </summary>
    public class BangGiaMuaDropdownEditor : BangGiaDropdownEditorBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BangGiaDropdownEditor>(0);
            builder.AddComponentParameter(1, "Column", Column);
            builder.AddComponentParameter(2, "Label", Label);
            builder.AddComponentParameter(3, "Value", Value);
            // Sequence numbers shift down by two here because the IsCreateMode and
            // DefaultSelectField entries are left out.
            builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
            builder.AddComponentParameter(5, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
            builder.AddComponentParameter(6, "ItemTemplate", ItemTemplate);
            builder.AddComponentParameter(7, "AllOptions", AllOptions);
            builder.AddComponentParameter(8, "Clearable", Clearable);
            builder.AddComponentParameter(9, "Disabled", Disabled);
            builder.AddComponentParameter(10, "Class", Class);
            builder.AddComponentParameter(11, "Variant", Variant);
            // Non-null, so the inner editor overwrites the column's Source with the type-filtered
            // query and sets loaiBg to "2".
            builder.AddComponentParameter(12, "LoaiBG", (int?)2);
            builder.CloseComponent();
        }
    }
}
