using Sydara.Schema;

namespace Sydara.Components.Views.MasterView;

/// <summary>The master row about to be exported or printed; handlers may enrich it in place.</summary>
public sealed class MasterExportContext
{
    public required EntityRow MasterRow { get; init; }
    public IReadOnlyList<EntityRow> DetailRows { get; init; } = [];
    public EntitySchema? MasterSchema { get; init; }
}
