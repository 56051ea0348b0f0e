using Sydara.Components.ExcelDesigner;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Pages.Settings;

/// <summary>
/// EntityKey comes from the route segment, returnUrl and saveAsList from the query string; all are
/// passed straight to the designer view.
/// </summary>
[Route("/settings/excel-template/{EntityKey}")]
public class ExcelTemplateDesignerPage : ComponentBase
{
	[Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

	[Parameter] public string EntityKey { get; set; } = "";

	[Parameter]
	[SupplyParameterFromQuery(Name = "returnUrl")]
	public string? ReturnUrl { get; set; }

	[Parameter]
	[SupplyParameterFromQuery(Name = "saveAsList")]
	public bool SaveAsList { get; set; }

	/// <summary>
	/// The sequence numbers 0–3 are fixed so Blazor's diff can match frames between renders.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<ExcelTemplateDesignerView>(0);
		builder.AddComponentParameter(1, "EntityKey", EntityKey);
		builder.AddComponentParameter(2, "ReturnUrl", ReturnUrl);
		builder.AddComponentParameter(3, "SaveAsList", SaveAsList);
		builder.CloseComponent();
	}
}
