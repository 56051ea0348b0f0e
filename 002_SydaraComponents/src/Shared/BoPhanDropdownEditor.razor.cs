/*
 * Department picker that pins the column's dropdown source to a fixed query on S00T_BoPhan. On
 * every parameter pass it overwrites whatever Source the schema supplied. It then renders
 * EntityDialogDropdownEditor, passing the same query again as the default SQL along with the
 * BoPhan entity key and display field. Value, selection and bound-column changes flow back through
 * the base class callbacks.
 */
using System.Collections.Generic;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sydara.Components.Shared
{
    /// <summary>
    /// Typed dropdown editor cho Bộ phận. Source lấy từ <c>dbo.S00T_BoPhan</c>
    /// (bỏ các bộ phận đã ngừng), kèm các cột <c>LoaiBP</c>, <c>BPCha</c>, <c>Field1</c>.
    /// </summary>
    public class BoPhanDropdownEditor : EntityDialogDropdownEditorBase
    {
        /// <summary>
        /// Rows whose Stop is NULL or 0 are kept; any other value hides the department. Code and
        /// Label are aliases the dropdown reads as key and text, and LoaiBP, BPCha and Field1 come
        /// along as extra columns.
        /// </summary>
        private const string BoPhanSourceSql =
            "SELECT Code = t.MaBoPhan, Label = t.TenBoPhan_V, t.MaBoPhan, t.TenBoPhan_V, t.LoaiBP, t.BPCha, t.Field1 " +
            "FROM dbo.S00T_BoPhan t " +
            "WHERE ISNULL(t.Stop, 0) = 0";

        /// <summary>
        /// Runs before each render with new parameters, so a Source set by the caller or schema
        /// never survives.
        /// </summary>
        protected override void OnParametersSet()
        {
            // Creates a dropdown definition when the schema column has none, so the assignment
            // below cannot hit null.
            Column.Dropdown ??= new EntityDropdownDefinition();
            Column.Dropdown.Source = BoPhanSourceSql;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EntityDialogDropdownEditor>(0);
            builder.AddComponentParameter(1, "Column", Column);
            builder.AddComponentParameter(2, "Label", (object)ResolvedLabel);
            // Identifies which entity the dialog editor works on.
            builder.AddComponentParameter(3, "EntityKey", "BoPhan");
            builder.AddComponentParameter(4, "IsCreateMode", IsCreateMode);
            builder.AddComponentParameter(5, "DisplayField", "TenBoPhan_V");
            builder.AddComponentParameter(6, "DisplayFieldFallback", "TenBoPhan_V");
            // The same constant is passed here so the dialog editor has the query even when it
            // does not read Column.Dropdown.Source.
            builder.AddComponentParameter(7, "DefaultSourceSql", BoPhanSourceSql);
            builder.AddComponentParameter(8, "Value", Value);
            builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
            builder.AddComponentParameter(10, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
            // Relays the dictionary of column values raised by the inner editor to the caller's
            // handler.
            builder.AddComponentParameter(11, "BindColumnsChanged", EventCallback.Factory.Create<IReadOnlyDictionary<string, object>>(this, BindColumnsChanged));
            builder.AddComponentParameter(12, "Clearable", Clearable);
            builder.AddComponentParameter(13, "Disabled", Disabled);
            builder.AddComponentParameter(14, "Class", Class);
            builder.AddComponentParameter(15, "Variant", Variant);
            builder.CloseComponent();
        }
    }
}
