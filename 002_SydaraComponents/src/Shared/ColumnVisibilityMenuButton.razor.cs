/*
 * Renders a single button that asks the parent to open its column-visibility menu. ShowText
 * chooses between an outlined MudButton with a localized caption and a compact MudIconButton that
 * carries the same text as title and aria-label. Both forms use one inline SVG icon and route
 * clicks through OnOpen. The component holds no menu state of its own.
 */
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Shared
{
    /// <summary>
    /// Nút dùng chung để mở menu chọn cột cần hiển thị.
    /// </summary>
    public class ColumnVisibilityMenuButton : ComponentBase
    {
        /// <summary>
        /// Inline SVG markup for three vertical columns, given to MudBlazor as the icon content.
        /// </summary>
        private const string ColumnsIcon =
            "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M14.67,5v14H9.33V5H14.67z M15.67,19H21V5h-5.33V19z M8.33,19V5H3v14H8.33z\"/></g>";

        /// <summary>
        /// Hiển thị dưới dạng <see cref="MudButton"/> có text hay chỉ là
        /// <see cref="MudIconButton"/>. Mặc định bật.
        /// </summary>
        [Parameter]
        public bool ShowText { get; set; } = true;

        /// <summary>
        /// Raised on every click in either form; the parent is expected to show the menu.
        /// </summary>
        [Parameter]
        public EventCallback OnOpen { get; set; }

        [Inject]
        private IStringLocalizer<SharedResource> L { get; set; } = default!;

        /// <summary>
        /// When the parent binds no handler, InvokeAsync on the default EventCallback completes
        /// without doing anything.
        /// </summary>
        private Task OnOpenClickedAsync() => OnOpen.InvokeAsync();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each branch uses its own sequence range (0–6 and 7–12), so the renderer can diff
            // them when ShowText changes.
            if (ShowText)
            {
                builder.OpenComponent<MudButton>(0);
                builder.AddComponentParameter(1, "Variant", Variant.Outlined);
                builder.AddComponentParameter(2, "Color", Color.Default);
                builder.AddComponentParameter(3, "StartIcon", ColumnsIcon);
                builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenClickedAsync));
                builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(6, (string)L["Shared_Button_Columns"]);
                }));
                builder.CloseComponent();
                // Returning here keeps the icon-button branch from also rendering.
                return;
            }

            builder.OpenComponent<MudIconButton>(7);
            builder.AddComponentParameter(8, "Icon", ColumnsIcon);
            builder.AddComponentParameter(9, "Color", Color.Default);
            builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenClickedAsync));
            // With no visible text, title and aria-label carry the localized caption for hover and
            // screen readers.
            builder.AddComponentParameter(11, "title", L["Shared_Button_Columns"]);
            builder.AddComponentParameter(12, "aria-label", L["Shared_Button_Columns"]);
            builder.CloseComponent();
        }
    }
}
