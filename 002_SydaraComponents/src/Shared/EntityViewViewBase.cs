/*
 * Base component that requires callers to supply a primary key string.
 */
using Microsoft.AspNetCore.Components;

namespace Sydara.Components.Shared;

public abstract class EntityViewViewBase : ComponentBase
{
    [Parameter, EditorRequired] public string PrimaryKey { get; set; } = "";
}
