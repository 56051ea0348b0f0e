/*
 * Holds the Items list that the table markup renders and passes any id given to Drilldown on to
 * the parent component through the OnDrilldown callback.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Sydara.Resources;
using System.Threading.Tasks;
namespace Sydara.Components.KhachHang;

public partial class KhachHangDebtByDocumentTable
{
    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; }

    [Parameter]
    public IReadOnlyList<KhachHangDebtByDocument> Items { get; set; } = Array.Empty<KhachHangDebtByDocument>();

    [Parameter]
    public EventCallback<string> OnDrilldown { get; set; }

    private async Task Drilldown(string id)
    {
        // Blank or whitespace-only ids are dropped here, so the parent never receives an empty id.
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        if (OnDrilldown.HasDelegate)
        {
            await OnDrilldown.InvokeAsync(id);
        }
    }
}
