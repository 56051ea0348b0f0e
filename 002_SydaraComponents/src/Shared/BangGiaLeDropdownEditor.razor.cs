/*
 * Restricts the shared price-list dropdown to retail price lists. It renders BangGiaDropdownEditor
 * with LoaiBG 1 and forwards every other parameter and callback as received. On each parameter
 * pass the inner editor sees a non-null LoaiBG, swaps the column's Source for the query that
 * filters by type, and writes "1" into the loaiBg parameter.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sydara.Components.Shared
{
    /// <summary>
    /// Typed dropdown editor lọc bảng giá LẺ (<c>LoaiBG = 1</c>).
    /// Source NewGetAll_BL được lọc SQL-side qua
    /// <see cref="DropdownRepository.BuildBangGiaActiveSql"/>.
    /// </summary>
    public class BangGiaLeDropdownEditor : BangGiaDropdownEditorBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BangGiaDropdownEditor>(0);
            builder.AddComponentParameter(1, "Column", Column);
            builder.AddComponentParameter(2, "Label", Label);
            builder.AddComponentParameter(3, "Value", Value);
            builder.AddComponentParameter(4, "IsCreateMode", IsCreateMode);
            // Combined with the AutoSelectDefaultOnCreate flag the inner editor sets, a new record
            // starts on the option marked by MaBGMacDinh.
            builder.AddComponentParameter(5, "DefaultSelectField", "MaBGMacDinh");
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
            builder.AddComponentParameter(7, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
            builder.AddComponentParameter(8, "ItemTemplate", ItemTemplate);
            builder.AddComponentParameter(9, "AllOptions", AllOptions);
            builder.AddComponentParameter(10, "Clearable", Clearable);
            builder.AddComponentParameter(11, "Disabled", Disabled);
            builder.AddComponentParameter(12, "Class", Class);
            builder.AddComponentParameter(13, "Variant", Variant);
            // This value is what the inner editor writes into the loaiBg parameter, which selects
            // retail lists only.
            builder.AddComponentParameter(14, "LoaiBG", (int?)1);
            builder.CloseComponent();
        }
    }
}
