/*
 * Renders a controlled sign-in form with username, password, a remember-me checkbox and a submit
 * button, while keeping no state of its own. Each input shows its parameter value and reports
 * every edit through the matching Changed callback, so the parent must store the value and pass it
 * back for the field to reflect it. No HTML form is posted. Submission happens only through
 * OnSubmit, from a button click or from Enter in the password field. Busy disables every control,
 * swaps the button text and blocks the Enter shortcut.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sydara.Resources;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Auth;

public class MauiUserPassLogin : ComponentBase
{
    /// <summary>
    /// An inline style shared by both text inputs.
    /// </summary>
    private const string InputStyle = "width:100%;padding:14px 14px;border:1px solid rgba(0,0,0,.2);border-radius:12px;";

    [Parameter] public string Username { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> UsernameChanged { get; set; }

    [Parameter] public string Password { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> PasswordChanged { get; set; }
    [Parameter] public bool RememberMe { get; set; }
    [Parameter] public EventCallback<bool> RememberMeChanged { get; set; }

    /// <summary>
    /// While true, every input and the button render disabled, the button shows the signing-in
    /// text, and Enter does not submit.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Invoked with no arguments both from the button and from Enter in the password field.
    /// </summary>
    [Parameter] public EventCallback OnSubmit { get; set; }
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "mud-input-label mud-input-input-control");
        builder.AddContent(2, L["Login_Label_Username"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\r\n");

        builder.OpenElement(4, "input");
        // The displayed value always comes from the parameter. The oninput handler below reports
        // each keystroke to the parent.
        builder.AddAttribute(5, "value", Username);
        builder.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUsernameInput));
        builder.AddAttribute(7, "placeholder", L["Login_Placeholder_Username"].Value);
        builder.AddAttribute(8, "autocomplete", "username");
        builder.AddAttribute(9, "disabled", Busy);
        builder.AddAttribute(10, "class", "mud-input-slot mud-input-root mud-input-outlined mud-width-full mb-4");
        builder.AddAttribute(11, "style", InputStyle);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n\r\n");

        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "mud-input-label mud-input-input-control");
        builder.AddContent(15, L["Login_Label_Password"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n");

        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "value", Password);
        builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPasswordInput));
        // Lets Enter in the password field submit without clicking. See OnPasswordKeyDownAsync.
        builder.AddAttribute(20, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPasswordKeyDownAsync));
        builder.AddAttribute(21, "type", "password");
        builder.AddAttribute(22, "placeholder", L["Login_Placeholder_Password"].Value);
        builder.AddAttribute(23, "autocomplete", "current-password");
        builder.AddAttribute(24, "disabled", Busy);
        builder.AddAttribute(25, "class", "mud-input-slot mud-input-root mud-input-outlined mud-width-full mb-3");
        builder.AddAttribute(26, "style", InputStyle);
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n\r\n");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "login-auth-meta");
        builder.OpenElement(30, "label");
        builder.AddAttribute(31, "class", "login-auth-meta__check");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "type", "checkbox");
        // A boolean attribute: Blazor renders checked when the value is true and omits it when
        // false.
        builder.AddAttribute(34, "checked", RememberMe);
        builder.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRememberMeChangedAsync));
        builder.AddAttribute(36, "disabled", Busy);
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n        ");
        builder.OpenElement(38, "span");
        builder.AddContent(39, L["Login_RememberMe"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n    ");
        builder.OpenElement(41, "a");
        builder.AddAttribute(42, "class", "login-auth-meta__link");
        builder.AddAttribute(43, "href", "#");
        builder.AddContent(44, L["Login_ForgotPassword"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n\r\n");

        builder.OpenComponent<MudButton>(46);
        builder.AddComponentParameter(47, "Variant", Variant.Filled);
        builder.AddComponentParameter(48, "Color", Color.Primary);
        builder.AddComponentParameter(49, "FullWidth", true);
        builder.AddComponentParameter(50, "Disabled", Busy);
        // Wraps OnSubmit as a click handler, so the MouseEventArgs are dropped and the parent's
        // callback runs with no arguments.
        builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSubmit));
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(button =>
            button.AddContent(53, Busy ? L["Login_Status_SigningIn"].Value : L["Login"].Value)));
        builder.CloseComponent();
    }

    private Task OnUsernameInput(ChangeEventArgs e)
    {
        // A null event value becomes an empty string, so the parent never receives null.
        var v = e.Value?.ToString() ?? string.Empty;
        return UsernameChanged.InvokeAsync(v);
    }

    private Task OnPasswordInput(ChangeEventArgs e)
    {
        var v = e.Value?.ToString() ?? string.Empty;
        return PasswordChanged.InvokeAsync(v);
    }

    /// <summary>
    /// The Busy check stops a second submit while one is already in progress. The key name must be
    /// exactly "Enter" under an ordinal comparison.
    /// </summary>
    private Task OnPasswordKeyDownAsync(KeyboardEventArgs e)
    {
        if (!Busy && string.Equals(e.Key, "Enter", StringComparison.Ordinal))
        {
            return OnSubmit.InvokeAsync();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Blazor normally supplies a bool for checkbox changes. A string is accepted as a fallback,
    /// and bool.TryParse takes "true" or "False" in any case. Anything else, including null or
    /// "on", reports false.
    /// </summary>
    private Task OnRememberMeChangedAsync(ChangeEventArgs e)
    {
        var isChecked = false;
        if (e.Value is bool boolValue)
        {
            isChecked = boolValue;
        }
        else if (e.Value is string stringValue && bool.TryParse(stringValue, out var parsed))
        {
            isChecked = parsed;
        }

        return RememberMeChanged.InvokeAsync(isChecked);
    }
}
