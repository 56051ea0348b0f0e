/*
 * Holds the inputs for a panel of top customers for one period label, plus the total of their
 * DoanhSo values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.HangHoa;

public partial class HangHoaTopCustomersPanel
{
	[Parameter]
	public IReadOnlyList<HangHoaTopKhachHang> TopKhachHang { get; set; } = Array.Empty<HangHoaTopKhachHang>();

	[Parameter]
	public string PeriodLabel { get; set; } = "";

	[Inject]
	private IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = null!;

	/// <summary>
	/// Recomputed on every read; an empty list gives 0.
	/// </summary>
	private decimal Total => TopKhachHang.Sum(k => k.DoanhSo);
}
