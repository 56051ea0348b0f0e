using Microsoft.AspNetCore.Components;
using Sydara.Email;

namespace Sydara.Components.Views.MasterView;

/// <summary>
/// Base of the custom document edit views that MasterEditPage renders in place of the generic
/// editor; it receives the same parameters the page passes them.
/// </summary>
public abstract class MasterEditViewBase : ComponentBase
{
    [Parameter] public string? MenuId { get; set; }
    [Parameter] public string? PrimaryKey { get; set; }
    [Parameter] public EventCallback<MasterEntitySaveContext> OnAfterSaveAsync { get; set; }
}
