/*
 * Shows a MudBlazor dialog whose only content is an AuditList, handing it this component's entity
 * and primary keys and setting it to load as soon as it opens.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Shared.Dialogs
{
    public class AuditDialog : ComponentBase
    {
        [Parameter] public string PrimaryKey { get; set; }
        [Parameter] public string EntityKey { get; set; } = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            // The sequence numbers inside this fragment are fixed literals, so the renderer can
            // match frames between renders.
            builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<AuditList>(2);
                content.AddComponentParameter(3, "EntityKey", EntityKey);
                content.AddComponentParameter(4, "PrimaryKey", PrimaryKey);
                // The value is always true.
                content.AddComponentParameter(5, "AutoLoadOnOpen", true);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
