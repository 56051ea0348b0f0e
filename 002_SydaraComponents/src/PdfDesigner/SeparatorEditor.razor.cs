/*
 * Shows an outlined numeric field and a text field in a MudStack that edit the Thickness and Color
 * of the bound template section in place. Each edit writes straight to the Section object the
 * parent passed in and then raises OnChanged. The parent therefore already sees the new value
 * through its own reference, and the callback only tells it to react. Section must be set before
 * the first render, because every access uses the null-forgiving operator.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Sydara.Prints;

namespace Sydara.Components.PdfDesigner;

public class SeparatorEditor: ComponentBase
{
    [Parameter]
    [EditorRequired]
    public PdfTemplateSection? Section { get; set; }

    [Parameter]
    public EventCallback OnChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudNumericField<float?>>(3);
            content.AddComponentParameter(4, "Label", "Thickness");
            content.AddComponentParameter(5, "Variant", Variant.Outlined);
            // Min and Max are cast to float? to match the field's type parameter, because
            // component parameters are assigned by type when the field receives them.
            content.AddComponentParameter(6, "Min", (float?)0.5f);
            content.AddComponentParameter(7, "Max", (float?)10f);
            content.AddComponentParameter(8, "Value", Section!.Thickness);
            // Section.Thickness is written here and OnChanged is raised so the caller is told
            // about the edit.
            content.AddComponentParameter(9, "ValueChanged",
                EventCallback.Factory.Create<float?>(this, async value =>
                {
                    Section!.Thickness = value;
                    await OnChanged.InvokeAsync();
                }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(11);
            content.AddComponentParameter(12, "Label", "Color (hex)");
            content.AddComponentParameter(13, "Variant", Variant.Outlined);
            content.AddComponentParameter(14, "HelperText", "e.g. #999999");
            // The colour is kept as free text, and the helper text only suggests the hex format.
            content.AddComponentParameter(15, "Value", Section!.Color);
            content.AddComponentParameter(16, "ValueChanged",
                EventCallback.Factory.Create<string>(this, async value =>
                {
                    // Whatever string the field reports is stored as it is, and no format check
                    // happens in this component.
                    Section!.Color = value;
                    await OnChanged.InvokeAsync();
                }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
