/*
 * Renders the web login page: a card with a subtitle, an optional localized error alert, a
 * username/password form child and a Google sign-in button. On initialization it takes antiforgery
 * tokens from the injected helper and maps the Error parameter to a localized message. If the
 * helper gave no tokens, the first render is followed by a browser-side fetch of a request token
 * through the injected script, and then a re-render so the form's hidden field gets it. The Google
 * button passes two URLs, both built from ReturnUrl, to the script, which then either redirects in
 * the same tab or opens a centered popup. The typed username and password live in fields here and
 * are passed to and from the child through its changed callbacks.
 */
using Sydara.Auth;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using Sydara.Resources;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Auth;

public class LoginWeb : ComponentBase
{
    /// <summary>
    /// Injected as raw markup on every render, so these helpers exist on the window before any
    /// interop call. The `||` guard keeps an existing sydaraAuth object when the script runs
    /// again.
    /// </summary>
    private const string GoogleSignInScript = """
        <script>
            window.sydaraAuth = window.sydaraAuth || {};
            window.sydaraAuth.getAntiforgeryToken = async () => {
                const res = await fetch("/account/antiforgery", { method: "GET", credentials: "same-origin" });
                if (!res.ok) return null;
                const json = await res.json();
                return json && json.requestToken ? json.requestToken : null;
            };
            window.sydaraAuth.startGoogleSignIn = (popupUrl, redirectUrl) => {
                const userAgent = navigator.userAgent || navigator.vendor || window.opera || "";
                const isMobileUserAgent = /Android|webOS|iPhone|iPad|iPod|BlackBerry|IEMobile|Opera Mini/i.test(userAgent);
                const isCoarsePointer = window.matchMedia && window.matchMedia("(pointer: coarse)").matches;
                const isSmallViewport = (window.innerWidth || 0) <= 1024;
                const shouldRedirectInSameTab = isMobileUserAgent || (isCoarsePointer && isSmallViewport);

                if (shouldRedirectInSameTab) {
                    window.location.assign(redirectUrl);
                    return;
                }

                window.sydaraAuth.openGooglePopup(popupUrl);
            };

            window.sydaraAuth.openGooglePopup = (url) => {
                const width = 540;
                const height = 760;
                const dualScreenLeft = window.screenLeft ?? window.screenX ?? 0;
                const dualScreenTop = window.screenTop ?? window.screenY ?? 0;
                const viewportWidth = window.outerWidth ?? document.documentElement.clientWidth ?? screen.width;
                const viewportHeight = window.outerHeight ?? document.documentElement.clientHeight ?? screen.height;
                const left = Math.max(0, Math.round(dualScreenLeft + (viewportWidth - width) / 2));
                const top = Math.max(0, Math.round(dualScreenTop + (viewportHeight - height) / 2));
                const popup = window.open(
                    url,
                    "sydara_google_signin",
                    `popup=yes,width=${width},height=${height},left=${left},top=${top}`
                );

                if (popup) popup.focus();
            };
        </script>

        """;

    /// <summary>
    /// SVG path markup that is passed to the Google button as its StartIcon.
    /// </summary>
    private const string GoogleIcon = "<path d=\"M12.545,10.239v3.821h5.445c-0.712,2.315-2.647,3.972-5.445,3.972c-3.332,0-6.033-2.701-6.033-6.032s2.701-6.032,6.033-6.032c1.498,0,2.866,0.549,3.921,1.453l2.814-2.814C17.503,2.988,15.139,2,12.545,2C7.021,2,2.543,6.477,2.543,12s4.478,10,10.002,10c8.396,0,10.249-7.85,9.426-11.748L12.545,10.239z\"/>";

    /// <summary>
    /// Passed to the form's hidden returnUrl field, as an empty string when null. After
    /// LoginRedirect.GetPostLoginPath, it also goes into both Google URLs.
    /// </summary>
    [Parameter]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// A short code that OnInitialized maps to a localized message. A null or unrecognized code
    /// produces no alert.
    /// </summary>
    [Parameter]
    public string? Error { get; set; }

    [Inject] private ILogger<LoginWeb> Logger { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Gives the first set of tokens. When it yields null, OnAfterRenderAsync tries to fetch a
    /// request token in the browser instead.
    /// </summary>
    [Inject] private ILoginAntiforgeryHelper LoginAntiforgery { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// Resolved once in OnInitialized. When it is non-null, RenderCardContent adds the error alert.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Null until tokens are known. Its RequestToken is what the form posts as the antiforgery
    /// field.
    /// </summary>
    private LoginAntiforgeryTokens? _af;
    /// <summary>
    /// Hold the credentials reported by the child form. They are passed back on every render, so a
    /// re-render, such as the one after the token arrives, keeps what the user typed.
    /// </summary>
    private string _username = "";
    private string _password = "";

    /// <summary>
    /// Builds the page shell: a div, then a MudContainer, then a MudPaper. The script markup comes
    /// first so its helpers are on the window before any interop call.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, GoogleSignInScript);
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "login-auth-page");
        builder.OpenComponent<MudContainer>(3);
        builder.AddComponentParameter(4, "MaxWidth", MaxWidth.Large);
        builder.AddComponentParameter(5, "Class", "login-auth-container");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudPaper>(7);
            container.AddComponentParameter(8, "Elevation", 2);
            container.AddComponentParameter(9, "Class", "pa-6 login-auth-card");
            // The card body is built by RenderCardContent, whose sequence numbers continue from
            // 11.
            container.AddAttribute(10, "ChildContent", (RenderFragment)RenderCardContent);
            container.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderCardContent(RenderTreeBuilder card)
    {
        card.AddMarkupContent(11, "<div class=\"login-auth-brand\"><span class=\"login-auth-brand__mark\">A</span>\r\n                <span class=\"login-auth-brand__text\">Sydara</span></div>\r\n            ");
        card.OpenComponent<MudText>(12);
        card.AddComponentParameter(13, "Typo", Typo.body2);
        card.AddComponentParameter(14, "Class", "login-auth-subtitle mb-4");
        card.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, L["Login_WelcomeSubtitle"].Value)));
        card.CloseComponent();

        // Shown only when Error matched one of the known codes.
        if (_error != null)
        {
            card.OpenComponent<MudAlert>(17);
            card.AddComponentParameter(18, "Severity", Severity.Error);
            card.AddComponentParameter(19, "Class", "mb-4");
            card.AddComponentParameter(20, "Dense", true);
            card.AddAttribute(21, "ChildContent", (RenderFragment)(alert => alert.AddContent(22, _error)));
            card.CloseComponent();
        }

        card.OpenComponent<WebUserPassLogin>(23);
        // Null on the first render when the helper gave no token. It is filled on the re-render
        // that OnAfterRenderAsync requests.
        card.AddComponentParameter(24, "AntiforgeryRequestToken", _af?.RequestToken);
        card.AddComponentParameter(25, "ReturnUrl", ReturnUrl ?? string.Empty);
        card.AddComponentParameter(26, "Username", _username);
        // Two-way binding: the child raises UsernameChanged, the value is stored here and passed
        // back as Username on the next render. Password works the same way.
        card.AddComponentParameter(27, "UsernameChanged", EventCallback.Factory.Create<string>(this, value => _username = value));
        card.AddComponentParameter(28, "Password", _password);
        card.AddComponentParameter(29, "PasswordChanged", EventCallback.Factory.Create<string>(this, value => _password = value));
        card.CloseComponent();
        card.AddMarkupContent(30, "\r\n\r\n            ");

        card.OpenComponent<MudDivider>(31);
        card.AddComponentParameter(32, "Class", "my-4");
        card.CloseComponent();
        card.AddMarkupContent(33, "\r\n            ");

        card.OpenComponent<MudButton>(34);
        card.AddComponentParameter(35, "Variant", Variant.Outlined);
        card.AddComponentParameter(36, "Color", Color.Default);
        card.AddComponentParameter(37, "FullWidth", true);
        card.AddComponentParameter(38, "StartIcon", GoogleIcon);
        // A click runs SubmitWebGooglePopupAsync, which hands both URLs to the script.
        card.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitWebGooglePopupAsync));
        card.AddAttribute(40, "ChildContent", (RenderFragment)(button => button.AddContent(41, L["Login_Button_ContinueWithGoogle"].Value)));
        card.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _af = LoginAntiforgery.GetTokens();

        // Matching is exact and case-sensitive. For example, "noemail" selects
        // Login_Error_GoogleNoEmail, while "NoEmail" yields null and no alert.
        _error = Error switch
        {
            "credentials" => L["Login_Error_InvalidCredentials"].Value,
            "missing" => L["Login_Error_MissingCredentials"].Value,
            "invalid" => L["Login_Error_InvalidSecurityToken"].Value,
            "noemail" => L["Login_Error_GoogleNoEmail"].Value,
            "notprovisioned" => L["Login_Error_GoogleNotProvisioned"].Value,
            _ => null
        };
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render, and only when OnInitialized got no tokens. JS interop is
        // unavailable until the component has rendered, so the fetch cannot happen in
        // OnInitialized.
        if (!firstRender || _af != null)
        {
            return;
        }

        try
        {
            // The script returns null when the antiforgery endpoint answers with a non-OK status
            // or without requestToken. A null or blank result leaves _af null, and the form
            // renders with no token.
            var token = await JS.InvokeAsync<string?>("sydaraAuth.getAntiforgeryToken");
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            _af = new LoginAntiforgeryTokens(token);
            // Needed because OnAfterRenderAsync does not re-render by itself. Without it, the
            // hidden field would stay empty until some other render.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Interop or fetch failures are logged and swallowed, so the page stays usable without
            // a token.
            Logger.LogWarning(ex, "LoginWeb: unable to fetch antiforgery token");
        }
    }

    private async Task SubmitWebGooglePopupAsync()
    {
        // Both URLs are computed before the call, because the script alone decides between the
        // popup and a same-tab redirect.
        await JS.InvokeVoidAsync("sydaraAuth.startGoogleSignIn", WebGooglePopupUrl, WebGoogleRedirectUrl);
    }

    /// <summary>
    /// For example, if GetPostLoginPath returns "/orders?id=5", this yields
    /// "/account/google?popup=true&amp;returnUrl=%2Forders%3Fid%3D5". EscapeDataString escapes the
    /// slash, question mark and equals sign.
    /// </summary>
    private string WebGooglePopupUrl
    {
        get
        {
            var postLoginPath = LoginRedirect.GetPostLoginPath(ReturnUrl);
            return "/account/google?popup=true&returnUrl=" + Uri.EscapeDataString(postLoginPath);
        }
    }

    /// <summary>
    /// The same as WebGooglePopupUrl but without popup=true. It is used when the script navigates
    /// the current tab.
    /// </summary>
    private string WebGoogleRedirectUrl
    {
        get
        {
            var postLoginPath = LoginRedirect.GetPostLoginPath(ReturnUrl);
            return "/account/google?returnUrl=" + Uri.EscapeDataString(postLoginPath);
        }
    }
}
