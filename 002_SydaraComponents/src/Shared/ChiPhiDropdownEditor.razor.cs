/*
 * Cost-item picker that always points the column's dropdown at a fixed query on S00T_ChiPhi,
 * replacing any schema Source on every parameter pass. It renders EntityDialogDropdownEditor with
 * the ChiPhi entity key, TenPhi_V as both display field and fallback, and the same query as
 * default SQL. Selection, value and bound-column changes are handed back through the base class
 * callbacks.
 */
using System.Collections.Generic;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sydara.Components.Shared
{
    /// <summary>
    /// Typed dropdown editor cho Chi phí. Source lấy từ <c>dbo.S00T_ChiPhi</c>
    /// (bỏ các dòng đã huỷ), kèm các cột <c>LoaiPhi</c>, <c>NhomPhi</c>, <c>TienPhi</c>.
    /// </summary>
    public class ChiPhiDropdownEditor : EntityDialogDropdownEditorBase
    {
        /// <summary>
        /// Keeps rows whose Huy is NULL or 0, so cancelled cost items are excluded. Code and Label
        /// give the option key and text, while LoaiPhi, NhomPhi and TienPhi are returned as extra
        /// columns.
        /// </summary>
        private const string ChiPhiSourceSql =
            "SELECT Code = t.MaPhi, Label = t.TenPhi_V, t.MaPhi, t.TenPhi_V, t.LoaiPhi, t.NhomPhi, t.TienPhi " +
            "FROM dbo.S00T_ChiPhi t " +
            "WHERE ISNULL(t.Huy, 0) = 0";

        /// <summary>
        /// Overwrites Source before each render, so a different query from the schema is discarded.
        /// </summary>
        protected override void OnParametersSet()
        {
            // Guards against a column without a dropdown definition before the Source assignment.
            Column.Dropdown ??= new EntityDropdownDefinition();
            Column.Dropdown.Source = ChiPhiSourceSql;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EntityDialogDropdownEditor>(0);
            builder.AddComponentParameter(1, "Column", Column);
            builder.AddComponentParameter(2, "Label", (object)ResolvedLabel);
            // Entity key that tells the dialog editor which entity it handles.
            builder.AddComponentParameter(3, "EntityKey", "ChiPhi");
            builder.AddComponentParameter(4, "IsCreateMode", IsCreateMode);
            builder.AddComponentParameter(5, "DisplayField", "TenPhi_V");
            builder.AddComponentParameter(6, "DisplayFieldFallback", "TenPhi_V");
            // Supplies the query directly too, matching what OnParametersSet writes into the
            // column.
            builder.AddComponentParameter(7, "DefaultSourceSql", ChiPhiSourceSql);
            builder.AddComponentParameter(8, "Value", Value);
            builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
            builder.AddComponentParameter(10, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
            // Passes the inner editor's column-value dictionary on to the caller's handler.
            builder.AddComponentParameter(11, "BindColumnsChanged", EventCallback.Factory.Create<IReadOnlyDictionary<string, object>>(this, BindColumnsChanged));
            builder.AddComponentParameter(12, "Clearable", Clearable);
            builder.AddComponentParameter(13, "Disabled", Disabled);
            builder.AddComponentParameter(14, "Class", Class);
            builder.AddComponentParameter(15, "Variant", Variant);
            builder.CloseComponent();
        }
    }
}
