/*
 * Renders the page that the Google sign-in popup lands on once sign-in completes. It shows a
 * localized title and a short status card, then emits an inline script. The script receives two
 * values: the post-login path from LoginRedirect.GetPostLoginPath and the Error query value. Each
 * is JavaScript-escaped and spliced between three constant fragments. The script goes to /login
 * with the error when one is present, and to the return path otherwise. If an opener window is
 * open, it posts a message to that window restricted to this page's origin, navigates the opener
 * and closes itself. A 400 ms timer navigates the popup itself if it is still open. Without an
 * opener, the popup navigates itself and tries to close after 300 ms.
 */
using System.Text.Encodings.Web;
using Sydara.Auth;
using Sydara.Components.Layout;
using Sydara.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Auth;

[AllowAnonymous]
[Layout(typeof(LoginLayout))]
[Route("/login/google-popup-complete")]
public class GooglePopupComplete : ComponentBase
{
    /// <summary>
    /// The fragments only form valid script when joined in order. ScriptStart ends inside an
    /// opening single quote, so the return path lands inside a string literal. ScriptMiddle closes
    /// that literal and opens the error literal, and ScriptEnd closes it. BuildRenderTree must keep
    /// the order start, return path, middle, error, end.
    /// </summary>
    private const string ScriptStart = "\r\n    (() => {\r\n        const returnUrl = '";

    private const string ScriptMiddle = "';\r\n        const error = '";

    private const string ScriptEnd =
        "';\r\n" +
        "        const nextUrl = error ? `/login?error=${encodeURIComponent(error)}` : returnUrl;\r\n" +
        "\r\n" +
        "        if (window.opener && !window.opener.closed) {\r\n" +
        "            try {\r\n" +
        "                window.opener.postMessage({ type: \"sydara-google-login-complete\", nextUrl }, window.location.origin);\r\n" +
        "                window.opener.location.assign(nextUrl);\r\n" +
        "                window.close();\r\n" +
        "                setTimeout(() => {\r\n" +
        "                    if (!window.closed) window.location.assign(nextUrl);\r\n" +
        "                }, 400);\r\n" +
        "                return;\r\n" +
        "            } catch {\r\n" +
        "                // Fallback to local navigation.\r\n" +
        "            }\r\n" +
        "        }\r\n" +
        "\r\n" +
        "        window.location.assign(nextUrl);\r\n" +
        "        setTimeout(() => window.close(), 300);\r\n" +
        "    })();\r\n";

    [SupplyParameterFromQuery] public string? ReturnUrl { get; set; }
    [SupplyParameterFromQuery] public string? Error { get; set; }
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// JavaScriptEncoder escapes quotes, backslashes and HTML-sensitive characters. An encoded
    /// value therefore cannot end the single-quoted literal or the script element it sits in.
    /// </summary>
    private string JsReturnUrl => JavaScriptEncoder.Default.Encode(LoginRedirect.GetPostLoginPath(ReturnUrl));
    /// <summary>
    /// A missing Error becomes an empty string, which is falsy in the script, so nextUrl falls back
    /// to the return path.
    /// </summary>
    private string JsError => JavaScriptEncoder.Default.Encode(Error ?? "");

    /// <summary>
    /// Sequence numbers are fixed constants per source position, which Blazor's diffing relies on.
    /// Inserted elements need fresh numbers rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, (string)L["Login"]);
            title.AddContent(3, " - ");
            title.AddContent(4, (string)L["AppTitle"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenComponent<MudContainer>(6);
        builder.AddComponentParameter(7, nameof(MudContainer.MaxWidth), MaxWidth.Small);
        builder.AddComponentParameter(8, "Class", "mt-8");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudPaper>(10);
            container.AddComponentParameter(11, nameof(MudPaper.Elevation), 2);
            container.AddComponentParameter(12, "Class", "pa-6");
            container.AddAttribute(13, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(14);
                paper.AddComponentParameter(15, nameof(MudText.Typo), Typo.h6);
                paper.AddAttribute(16, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(17, (string)L["Login"])));
                paper.CloseComponent();
                paper.AddMarkupContent(18, "\r\n        ");

                paper.OpenComponent<MudText>(19);
                paper.AddComponentParameter(20, nameof(MudText.Typo), Typo.body2);
                paper.AddComponentParameter(21, "Class", "mt-2");
                paper.AddAttribute(22, "ChildContent", (RenderFragment)(text =>
                    text.AddMarkupContent(23, "\r\n            Completing Google sign-in...\r\n        ")));
                paper.CloseComponent();
                paper.AddMarkupContent(24, "\r\n        ");

                paper.OpenComponent<MudText>(25);
                paper.AddComponentParameter(26, nameof(MudText.Typo), Typo.caption);
                paper.AddComponentParameter(27, "Class", "mt-2");
                paper.AddAttribute(28, "ChildContent", (RenderFragment)(text =>
                    text.AddMarkupContent(29, "\r\n            This window should close automatically.\r\n        ")));
                paper.CloseComponent();
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\r\n\r\n");

        // The constant fragments are added as raw markup so their quotes and line breaks reach the
        // browser unchanged. The two dynamic values go in as content, already escaped for
        // JavaScript.
        builder.OpenElement(31, "script");
        builder.AddMarkupContent(32, ScriptStart);
        builder.AddContent(33, JsReturnUrl);
        builder.AddMarkupContent(34, ScriptMiddle);
        builder.AddContent(35, JsError);
        builder.AddMarkupContent(36, ScriptEnd);
        builder.CloseElement();
    }
}
