/*
 * Razor imports class whose injected L localizes SharedResource strings; Execute is empty.
 */
namespace Sydara.Components.DonHangBan;

public class _Imports
{
	#nullable disable
	protected void Execute()
	{
		
	}
	
	[Microsoft.AspNetCore.Components.Inject]
	private Microsoft.Extensions.Localization.IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; }
}
