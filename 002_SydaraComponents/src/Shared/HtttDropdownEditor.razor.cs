/*
 * Configures an EntityDialogDropdownEditor for payment-method codes, entity key "Httt", whose
 * default source reads Ma and Ten_V from S00T_HinhThucTT as code and label. The caller's value,
 * flags and styling pass straight through. The three callbacks are forwarded unchanged, so this
 * wrapper adds no echo guard or bind logic of its own.
 */
using System.Collections.Generic;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Shared
{
    public class HtttDropdownEditor : EntityDialogDropdownAttributesWrapperBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EntityDialogDropdownEditor>(0);
            builder.AddComponentParameter(1, "Column", Column);
            builder.AddComponentParameter(2, "Label", (object)ResolvedLabel);
            // Entity key the dialog editor works with.
            builder.AddComponentParameter(3, "EntityKey", "Httt");
            builder.AddComponentParameter(4, "DisplayField", "Ten_V");
            // Primary and fallback display fields are the same column, so there is no second
            // choice.
            builder.AddComponentParameter(5, "DisplayFieldFallback", "Ten_V");
            // Aliases Code and Label, with Ten_V as the displayed name.
            builder.AddComponentParameter(6, "DefaultSourceSql", "SELECT Code=Ma, Label=Ten_V FROM dbo.S00T_HinhThucTT");
            builder.AddComponentParameter(7, "Value", Value);
            builder.AddComponentParameter(8, "IsCreateMode", IsCreateMode);
            // Wraps the caller's callback directly, so the inner editor's changes reach the parent
            // unfiltered.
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
}
