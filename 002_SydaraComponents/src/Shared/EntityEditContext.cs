/*
 * Carries one row under edit with its master schema, optional detail schema and create flag.
 */
using Sydara.Schema;

namespace Sydara.Components.Shared;

public sealed class EntityEditContext
{
    public required EntityRow Model { get; init; }
    public required EntitySchema MasterSchema { get; init; }
    public EntitySchema? DetailSchema { get; init; }
    public bool IsCreate { get; init; }
}
