/*
 * Emits fixed markup for the reconnection dialog: a module script reference, then one dialog
 * element holding an animation, one message per connection state, and Retry and Resume buttons.
 * The component has no parameters, state or localization, so every render produces the same two
 * markup blocks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sydara.Components.Layout;

public class ReconnectModal : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The script is loaded as a module from the Sydara.Shared static content path. Moving or
        // renaming the component means updating this path.
        __builder.AddMarkupContent(0, "<script type=\"module\" src=\"./_content/Sydara.Shared/Layout/ReconnectModal.js\" b-jk505scw74></script>\r\n\r\n");
        // The dialog and button ids and the components-seconds-to-next-attempt span sit inside one
        // literal, so code that finds them by id depends on these exact strings. The shared b-
        // attribute on each element matches the component's scoped CSS selectors.
        __builder.AddMarkupContent(1, "<dialog id=\"components-reconnect-modal\" data-nosnippet b-jk505scw74><div class=\"components-reconnect-container\" b-jk505scw74><div class=\"components-rejoining-animation\" aria-hidden=\"true\" b-jk505scw74><div b-jk505scw74></div>\r\n            <div b-jk505scw74></div></div>\r\n        <p class=\"components-reconnect-first-attempt-visible\" b-jk505scw74>\r\n            Loading...\r\n        </p>\r\n        <p class=\"components-reconnect-repeated-attempt-visible\" b-jk505scw74>\r\n            Loading... <span id=\"components-seconds-to-next-attempt\" b-jk505scw74></span> seconds.\r\n        </p>\r\n        <p class=\"components-reconnect-failed-visible\" b-jk505scw74>\r\n            Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-reconnect-button\" class=\"components-reconnect-failed-visible\" b-jk505scw74>\r\n            Retry\r\n        </button>\r\n        <p class=\"components-pause-visible\" b-jk505scw74>\r\n            The session has been paused by the server.\r\n        </p>\r\n        <button id=\"components-resume-button\" class=\"components-pause-visible\" b-jk505scw74>\r\n            Resume\r\n        </button>\r\n        <p class=\"components-resume-failed-visible\" b-jk505scw74>\r\n            Please reload the page.\r\n        </p></div></dialog>");
    }
}
