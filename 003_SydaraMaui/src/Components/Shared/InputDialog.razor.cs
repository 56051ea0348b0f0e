using System.Diagnostics.CodeAnalysis;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Color = MudBlazor.Color;

namespace Sydara.Maui.Components.Shared;

/// <summary>
/// Represents an input dialog component that allows users to enter or edit a value within a modal interface.
/// </summary>
/// <remarks>InputDialog supports both new input and editing scenarios by initializing its value from the
/// provided InitialValue parameter and customizing the label as needed. The dialog handles user actions such as
/// confirming or canceling the input, and provides keyboard support for submission. This component is typically used
/// in scenarios where a single-line value prompt is required, such as renaming an item or providing a simple text
/// input.</remarks>
[SuppressMessage("Style", "IDE0007:Use implicit type")]
public class InputDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
    [Inject] private IStringLocalizer<SharedResource> L { get; set; }

    [Parameter] public string Label { get; set; } = "Value";
    
    /// <summary>
    /// The value shown in the input field when the dialog opens.
    /// </summary>
    [Parameter] public string InitialValue { set; get; } = "";

    private string _value = "";

    /// <summary>
    /// Renders the dialog with its text field and the cancel and confirm buttons.
    /// </summary>
    /// <param name="__builder">The builder that receives the rendered content.</param>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudDialog>(0);
        // Sequence numbers stay literal and unique across both fragments so the renderer can match
        // frames between renders.
        __builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(2);
            content.AddComponentParameter(3, "Label", Label);
            content.AddComponentParameter(4, "Variant", Variant.Outlined);
            content.AddComponentParameter(5, "AutoFocus", true);
            content.AddComponentParameter(6, "Class", "mt-2");
            // Updates _value on every keystroke rather than on blur, so the OK button state and
            // the Enter check always see the current text.
            content.AddComponentParameter(7, "Immediate", true);
            // The key-up handler reads _value, which Immediate keeps in step with what is typed.
            content.AddComponentParameter(8, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyUp));
            content.AddComponentParameter(9, "Value", _value);
            content.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _value = value));
            content.CloseComponent();
        }));
        __builder.AddAttribute(11, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(12);
            actions.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(15, L["Shared_Button_Cancel"].Value)));
            actions.CloseComponent();
            // Whitespace markup that keeps a gap between the two buttons.
            actions.AddMarkupContent(16, "\r\n        ");
            actions.OpenComponent<MudButton>(17);
            actions.AddComponentParameter(18, "Color", Color.Primary);
            actions.AddComponentParameter(19, "Variant", Variant.Filled);
            // OK stays disabled while the text is empty or only whitespace, matching the Enter
            // check in OnKeyUp.
            actions.AddComponentParameter(20, "Disabled", string.IsNullOrWhiteSpace(_value));
            actions.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            actions.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, L["Shared_Button_OK"].Value)));
            actions.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Called when the component's parameters are initialized or updated.
    /// </summary>
    /// <remarks>Copies the initial value into the field being edited, using an empty string
    /// when no initial value is given.</remarks>
    protected override void OnParametersSet()
    {
        // Runs on every parameter update as well as the first, so _value is set back to
        // InitialValue each time; null becomes empty.
        _value = InitialValue ?? "";
    }

    /// <summary>
    /// Trims before returning; since both confirm paths reject whitespace-only text, the result is
    /// never empty, e.g. "  report " returns "report".
    /// </summary>
    private void Submit() => MudDialog.Close(DialogResult.Ok(_value?.Trim()));
    private void Cancel() => MudDialog.Cancel();

    private void OnKeyUp(KeyboardEventArgs e)
    {
        // Same rule as the disabled OK button, so pressing Enter cannot confirm blank input.
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(_value))
            Submit();
    }
}
