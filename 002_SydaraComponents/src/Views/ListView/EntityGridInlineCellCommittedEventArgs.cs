/*
 * Identifies one grid cell by its row and column, both required and fixed once set.
 */
using Sydara.Schema;

namespace Sydara.Components.Views.ListView;

public sealed class EntityGridInlineCellCommittedEventArgs
{
   public required EntityRow         Row    { get; init; }
   public required EntityColumn      Column { get; init; }
}
