/*
 * Renders a plain HTML form that posts username, password, rememberMe, returnUrl and the
 * antiforgery token to /auth/login as a full page submission. The token and return URL travel in
 * hidden inputs filled from parameters. The username input is pre-filled from Username, and all
 * typed values reach the server through the inputs' name attributes rather than through component
 * callbacks. Pressing Enter in the password field or clicking the submit button posts the form.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sydara.Resources;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Auth;

public class WebUserPassLogin : ComponentBase
{
    /// <summary>
    /// An inline style shared by both text inputs.
    /// </summary>
    private const string InputStyle = "width:100%;padding:14px 14px;border:1px solid rgba(0,0,0,.2);border-radius:12px;";

    /// <summary>
    /// Written into the hidden __RequestVerificationToken input and posted with the form.
    /// </summary>
    [Parameter] public string AntiforgeryRequestToken { get; set; } = string.Empty;
    /// <summary>
    /// Echoed back to the server in the hidden returnUrl input.
    /// </summary>
    [Parameter] public string ReturnUrl { get; set; } = string.Empty;

    [Parameter] public string Username { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> UsernameChanged { get; set; }

    [Parameter] public string Password { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> PasswordChanged { get; set; }
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "method", "post");
        builder.AddAttribute(2, "action", "/auth/login");
        // Opts the form out of Blazor enhanced form handling, so the browser performs an ordinary
        // POST and follows the server's response.
        builder.AddAttribute(3, "data-enhance", "false");

        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "hidden");
        // The default form field name that ASP.NET Core antiforgery validation reads the request
        // token from.
        builder.AddAttribute(6, "name", "__RequestVerificationToken");
        builder.AddAttribute(7, "value", AntiforgeryRequestToken);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n    ");

        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "hidden");
        builder.AddAttribute(11, "name", "returnUrl");
        builder.AddAttribute(12, "value", ReturnUrl);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n\r\n    ");

        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "mud-input-label mud-input-input-control");
        builder.AddContent(16, L["Login_Label_Username"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n    ");

        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "name", "username");
        // Sets only the initial rendered value. What the user types is sent through
        // name="username" when the form posts.
        builder.AddAttribute(20, "value", Username);
        builder.AddAttribute(21, "placeholder", L["Login_Placeholder_Username"].Value);
        builder.AddAttribute(22, "autocomplete", "username");
        builder.AddAttribute(23, "required", true);
        builder.AddAttribute(24, "class", "mud-input-slot mud-input-root mud-input-outlined mud-width-full mb-4");
        builder.AddAttribute(25, "style", InputStyle);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n\r\n    ");

        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "class", "mud-input-label mud-input-input-control");
        builder.AddContent(29, L["Login_Label_Password"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n    ");

        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "name", "password");
        builder.AddAttribute(33, "type", "password");
        builder.AddAttribute(34, "placeholder", L["Login_Placeholder_Password"].Value);
        builder.AddAttribute(35, "autocomplete", "current-password");
        // An inline browser handler, not a C# callback. requestSubmit runs constraint validation,
        // so the required fields are checked before posting, and the optional chaining skips the
        // call when the input has no form.
        builder.AddAttribute(36, "onkeydown", "if (event.key === 'Enter') { this.form?.requestSubmit(); }");
        builder.AddAttribute(37, "required", true);
        builder.AddAttribute(38, "class", "mud-input-slot mud-input-root mud-input-outlined mud-width-full mb-3");
        builder.AddAttribute(39, "style", InputStyle);
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n\r\n    ");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "login-auth-meta");
        builder.OpenElement(43, "label");
        builder.AddAttribute(44, "class", "login-auth-meta__check");
        // Written as raw markup with no value attribute, so a checked box posts rememberMe=on and
        // an unchecked one posts nothing.
        builder.AddMarkupContent(45, "<input type=\"checkbox\" name=\"rememberMe\">\r\n            ");
        builder.OpenElement(46, "span");
        builder.AddContent(47, L["Login_RememberMe"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n        ");
        builder.OpenElement(49, "a");
        builder.AddAttribute(50, "class", "login-auth-meta__link");
        builder.AddAttribute(51, "href", "#");
        builder.AddContent(52, L["Login_ForgotPassword"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n\r\n    ");

        builder.OpenComponent<MudButton>(54);
        // A submit-type button, so a click posts the enclosing form directly with no C# handler
        // involved.
        builder.AddComponentParameter(55, "ButtonType", ButtonType.Submit);
        builder.AddComponentParameter(56, "Variant", Variant.Filled);
        builder.AddComponentParameter(57, "Color", Color.Primary);
        builder.AddComponentParameter(58, "FullWidth", true);
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(button => button.AddContent(60, L["Login"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
