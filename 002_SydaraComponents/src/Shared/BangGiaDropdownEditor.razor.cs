using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Shared
{
    /// <summary>
    /// Dropdown editor dùng chung cho bảng giá. Tự chọn giá trị mặc định khi tạo mới theo
    /// <c>DefaultSelectField</c> và gắn source <c>NewGetAll_BL</c> phù hợp với loại bảng giá (<see cref="LoaiBG"/>).
    /// </summary>
    public class BangGiaDropdownEditor : BangGiaDropdownEditorBase
    {
        /// <summary>
        /// Điều kiện lọc bổ sung theo loại bảng giá:
        /// <list type="bullet">
        ///   <item><description><c>null</c> → giữ <c>Source</c> từ schema (không lọc loại).</description></item>
        ///   <item><description>Có giá trị → source lấy từ <see cref="DropdownRepository.BuildBangGiaActiveSql"/> với tham số <c>loaiBg</c>.</description></item>
        /// </list>
        /// </summary>
        [Parameter]
        public int? LoaiBG { get; set; }

        /// <summary>
        /// Label may arrive as null, a LocalizedString or any other object; each case falls back to
        /// the column name and finally to an empty string, so the inner editor never gets a null
        /// label.
        /// </summary>
        private string ResolvedLabel => Label switch
        {
            null => Column.Name ?? string.Empty,
            LocalizedString localized => localized.Value ?? Column.Name ?? string.Empty,
            _ => Label.ToString() ?? Column.Name ?? string.Empty
        };

        /// <summary>
        /// Mutates the shared Column definition in place, so every render leaves Source and the
        /// loaiBg parameter consistent with the current LoaiBG.
        /// </summary>
        protected override void OnParametersSet()
        {
            Column.Dropdown ??= new EntityDropdownDefinition();

            // A typed editor overrides whatever source the schema set, using the variant that
            // includes a create-new option.
            if (LoaiBG.HasValue)
            {
                Column.Dropdown.Source = DropdownRepository.BuildBangGiaActiveSql(filterLoaiBg: true);
                Column.Dropdown.Parameters["loaiBg"] = LoaiBG.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (string.IsNullOrWhiteSpace(Column.Dropdown.Source))
            {
                // Only reached when the schema gave no source; the unfiltered query is used and
                // any stale loaiBg from an earlier typed render is dropped.
                Column.Dropdown.Source = DropdownRepository.BuildBangGiaActiveSql(filterLoaiBg: false);
                Column.Dropdown.Parameters.Remove("loaiBg");
            }
            else if (Column.Dropdown.Parameters.ContainsKey("loaiBg"))
            {
                // Schema source is kept as is, but a loaiBg left behind by a previous typed render
                // is removed so it is not sent with that query.
                Column.Dropdown.Parameters.Remove("loaiBg");
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DropdownEditor>(0);
            builder.AddComponentParameter(1, "Column", Column);
            builder.AddComponentParameter(2, "Label", ResolvedLabel);
            builder.AddComponentParameter(3, "Value", Value);
            builder.AddComponentParameter(4, "IsCreateMode", IsCreateMode);
            // Always true here; whether a default is actually picked depends on IsCreateMode and
            // DefaultSelectField.
            builder.AddComponentParameter(5, "AutoSelectDefaultOnCreate", true);
            builder.AddComponentParameter(6, "DefaultSelectField", DefaultSelectField);
            builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
            builder.AddComponentParameter(8, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
            builder.AddComponentParameter(9, "ItemTemplate", ItemTemplate);
            builder.AddComponentParameter(10, "AllOptions", AllOptions);
            builder.AddComponentParameter(11, "Clearable", Clearable);
            builder.AddComponentParameter(12, "Disabled", Disabled);
            builder.AddComponentParameter(13, "Class", Class);
            builder.AddComponentParameter(14, "Variant", Variant);
            builder.CloseComponent();
        }
    }
}
