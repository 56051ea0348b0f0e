/*
 * Shows a list of recent sales; clicking a row opens that sale's HoaDonBan page using its Id1.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Components.Shared;

namespace Sydara.Components.HangHoa;

public partial class HangHoaRecentSalesTable
{
	[Parameter]
	public IReadOnlyList<HangHoaRecentSale> Sales { get; set; } = Array.Empty<HangHoaRecentSale>();

	[Inject]
	private NavigationManager Nav { get; set; } = null!;

	[Inject]
	private IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = null!;

	private void OnRowClick(HangHoaRecentSale sale)
	{
		// Rows without a usable Id1 are ignored, since no route can be built from them.
		if (sale is null || string.IsNullOrWhiteSpace(sale.Id1))
		{
			return;
		}

		// Uses "view" when ViewResolver resolves "HoaDonBan", otherwise "edit".
		var mode = ViewResolver.TryResolve("HoaDonBan") is not null ? "view" : "edit";
		Nav.NavigateTo($"/bh/HoaDonBan/{mode}/{Uri.EscapeDataString(sale.Id1)}");
	}
}
