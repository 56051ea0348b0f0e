using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sydara.Components.Shared;

/// <summary>
/// Picker for a document link (ID1Ref) from the column's own dropdown source. Unlike the plain
/// dropdown it picks nothing by itself on a new document, and a stored link that the source no
/// longer lists is still shown by its key.
/// </summary>
public class ChungTuLienKetDropdownEditor : DropdownEditorWrapperBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DropdownEditor>(0);
        builder.AddComponentParameter(1, "Column", Column);
        builder.AddComponentParameter(2, "Label", ResolvedLabel);
        builder.AddComponentParameter(3, "Value", Value);
        builder.AddComponentParameter(4, "AutoSelectDefaultOnCreate", false);
        builder.AddComponentParameter(5, "FallbackToRawValueWhenNotFound", true);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, ValueChanged));
        builder.AddComponentParameter(7, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
        builder.AddComponentParameter(8, "Clearable", Clearable);
        builder.AddComponentParameter(9, "Disabled", Disabled);
        builder.AddComponentParameter(10, "Class", Class);
        builder.AddComponentParameter(11, "Variant", Variant);
        builder.CloseComponent();
    }
}
