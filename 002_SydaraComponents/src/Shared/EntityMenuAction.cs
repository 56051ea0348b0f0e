/*
 * Describes one menu entry: label, optional icon, click handler and disabled flag.
 */
using Microsoft.AspNetCore.Components;

namespace Sydara.Components.Shared;

public sealed class EntityMenuAction
{
    public required string Text { get; init; }
    public string? Icon { get; init; }
    public EventCallback OnClick { get; init; }
    public bool Disabled { get; init; }
}
