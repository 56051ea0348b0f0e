/*
 * Renders an EntityDialogDropdownEditor preset for the ThueSuat entity. It forwards the inherited
 * value, callbacks and display settings unchanged and adds a fixed entity key, display fields and
 * source query. The same SQL constant is passed as the editor's default source and also written
 * into the column's dropdown definition on every parameter update, so both paths see one query.
 */
using Sydara.Components.Shared;

namespace Sydara.Components.Shared;

/// <summary>
/// Default dropdown editor/editor-for-edit for S00T_ThueSuat.MaThue.
/// Source: SELECT Code = MaThue, Label = TenThue_V, MaThue, TenThue_V, TenThue_E, GiaTri
///         FROM dbo.S00T_ThueSuat.
/// </summary>
public class ThueSuatDropdownEditor : EntityDialogDropdownEditorBase
{
    /// <summary>
    /// Fixed query with no parameters. It aliases MaThue as Code and TenThue_V as Label and also
    /// returns the raw columns, so DisplayField and SecondaryField1 below name columns present in
    /// each row.
    /// </summary>
    private const string ThueSuatSourceSql =
        "SELECT Code = t.MaThue, Label = t.TenThue_V, t.MaThue, t.TenThue_V, t.TenThue_E, t.GiaTri FROM dbo.S00T_ThueSuat t";

    /// <summary>
    /// The integers are frame sequence numbers the renderer uses to diff renders, so each must stay
    /// fixed and unique. New parameters take new numbers instead of renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Sydara.Components.Shared.EntityDialogDropdownEditor>(0);

        __builder.AddComponentParameter(1, "Column", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Sydara.Schema.EntityColumn>(Column));
        __builder.AddComponentParameter(2, "Label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Object?>(ResolvedLabel));
        __builder.AddComponentParameter(3, "EntityKey", "ThueSuat");
        __builder.AddComponentParameter(4, "IsCreateMode", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(IsCreateMode));
        __builder.AddComponentParameter(5, "DisplayField", "TenThue_V");
        // This names the same column as DisplayField, so the fallback offers no alternative label
        // column.
        __builder.AddComponentParameter(6, "DisplayFieldFallback", "TenThue_V");
        __builder.AddComponentParameter(7, "SecondaryField1", "GiaTri");
        __builder.AddComponentParameter(8, "DefaultSourceSql", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String?>(ThueSuatSourceSql));
        __builder.AddComponentParameter(9, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String?>(Value));
        // Creating the callback with this as receiver makes this component re-render after the
        // inner editor raises it. The same holds for the next two callbacks.
        __builder.AddComponentParameter(10, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String?>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String?>(this, ValueChanged)));
        __builder.AddComponentParameter(11, "SelectedOptionChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Sydara.Components.Shared.DropdownEditorOption?>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Sydara.Components.Shared.DropdownEditorOption?>(this, SelectedOptionChanged)));
        __builder.AddComponentParameter(12, "BindColumnsChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.IReadOnlyDictionary<string, object?>?>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Collections.Generic.IReadOnlyDictionary<string, object?>?>(this, BindColumnsChanged)));
        __builder.AddComponentParameter(13, "Clearable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(Clearable));
        __builder.AddComponentParameter(14, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(Disabled));
        __builder.AddComponentParameter(15, "Class", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String?>(Class));
        __builder.AddComponentParameter(16, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(Variant));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Runs after parameters arrive and before each render. A definition is created only when
    /// Column has none, but Source is always overwritten, replacing any source set elsewhere.
    /// Column is changed in place, so other holders of it see the change, and a null Column throws.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Always inject the ThueSuat dropdown definition and its source.
        Column.Dropdown ??= new global::Sydara.Schema.EntityDropdownDefinition();
        Column.Dropdown.Source = ThueSuatSourceSql;
    }
}
