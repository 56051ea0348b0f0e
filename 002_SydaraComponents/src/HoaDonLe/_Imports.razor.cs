/*
 * Declares the namespace imports shared by the folder's components, along with an empty Execute
 * method and a shared-resource string localizer injected as L.
 */
using Sydara.Components;
using Sydara.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Services;

namespace Sydara.Components.HoaDonLe
{
    public class _Imports
    {
        protected void Execute()
        {
        }

        [Inject]
        private Microsoft.Extensions.Localization.IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = null!;
    }
}
