/*
 * Renders an editing form for one PDF template text section, made of a text box, a font-size
 * field, a bold checkbox and an alignment picker, stacked in a MudStack. Each input assigns its
 * new value straight onto the Section object the parent passed in and then raises OnChanged, so
 * the parent sees the edit on its own instance. When Section.Type is exactly "Text", the text box
 * grows to three lines and a hint caption is added below the inputs.
 */
using Sydara.Prints;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sydara.Resources;
using Microsoft.Extensions.Localization;

using MudBlazor;

namespace Sydara.Components.PdfDesigner;

public class TextSectionEditor : ComponentBase
{
    /// <summary>
    /// Edited in place: every ValueChanged handler assigns to this object, so it must be set before
    /// the first render or the handlers and value reads will fail.
    /// </summary>
    [Parameter, EditorRequired] public PdfTemplateSection Section { get; set; } = null!;
    [Parameter] public EventCallback OnChanged { get; set; }
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    /// <summary>
    /// Only wraps the inputs in a vertical stack with spacing 2; the inputs themselves come from
    /// RenderFields, passed as the stack's child content fragment.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudStack>(0);
        __builder.AddComponentParameter(1, "Spacing", 2);
        __builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderFields);
        __builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", L["PdfDesigner_TextSection_Label_Text"].Value);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        // The == comparison is case-sensitive, so a Type of "text" gets a single-line box and no
        // hint.
        builder.AddComponentParameter(3, "Lines", Section.Type == "Text" ? 3 : 1);
        builder.AddComponentParameter(4, "Value", Section.Text);
        // The section is updated here and OnChanged is then invoked, so a parent relying on it is
        // notified of edits.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, async value => { Section.Text = value; await OnChanged.InvokeAsync(); }));
        builder.CloseComponent();

        // The nullable float lets the user clear the field, leaving FontSize null; Min 6 and Max
        // 36 bound what the numeric field accepts.
        builder.OpenComponent<MudNumericField<float?>>(6);
        builder.AddComponentParameter(7, "Label", L["PdfDesigner_Label_FontSize"].Value);
        builder.AddComponentParameter(8, "Variant", Variant.Outlined);
        builder.AddComponentParameter(9, "Min", (float?)6f);
        builder.AddComponentParameter(10, "Max", (float?)36f);
        builder.AddComponentParameter(11, "Value", Section.FontSize);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<float?>(this, async value => { Section.FontSize = value; await OnChanged.InvokeAsync(); }));
        builder.CloseComponent();

        builder.OpenComponent<MudCheckBox<bool?>>(13);
        builder.AddComponentParameter(14, "Label", L["PdfDesigner_TextSection_Label_Bold"].Value);
        builder.AddComponentParameter(15, "Value", Section.Bold);
        builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<bool?>(this, async value => { Section.Bold = value; await OnChanged.InvokeAsync(); }));
        builder.CloseComponent();

        // The item values Left, Center and Right are the strings stored into Section.Align; the
        // localized text is only the label shown for each.
        builder.OpenComponent<MudSelect<string>>(17);
        builder.AddComponentParameter(18, "Label", L["PdfDesigner_TextSection_Label_Alignment"].Value);
        builder.AddComponentParameter(19, "Variant", Variant.Outlined);
        builder.AddComponentParameter(20, "Value", Section.Align);
        builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, async value => { Section.Align = value; await OnChanged.InvokeAsync(); }));
        // Items are written through their own fragment builder, so AddSelectItem can reuse
        // sequence numbers 0 to 3 without clashing with the numbers used in this method.
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(items =>
        {
            AddSelectItem(items, "Left", L["PdfDesigner_Align_Left"].Value);
            AddSelectItem(items, "Center", L["PdfDesigner_Align_Center"].Value);
            AddSelectItem(items, "Right", L["PdfDesigner_Align_Right"].Value);
        }));
        builder.CloseComponent();

        // Uses the same case-sensitive check as the line count above, so the hint and the
        // three-line box appear together.
        if (Section.Type == "Text")
        {
            builder.OpenComponent<MudText>(23);
            builder.AddComponentParameter(24, "Typo", Typo.caption);
            builder.AddComponentParameter(25, "Color", Color.Secondary);
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(content => content.AddContent(27, L["PdfDesigner_TextSection_Hint_DynamicField"].Value)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Adds one option whose stored value and displayed text may differ, as the localized alignment
    /// labels do.
    /// </summary>
    private static void AddSelectItem(RenderTreeBuilder builder, string value, string text)
    {
        builder.OpenComponent<MudSelectItem<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(3, text)));
        builder.CloseComponent();
    }
}
