using Sydara.Schema;

namespace Sydara.BanHang;

/// <summary>
/// Mutable context passed through a KM-apply pass — master + detail rows + a callback
/// for the "tặng hàng" branch that needs to ADD a new detail row.
///
/// All three properties are required. Construct via object-initializer:
/// <code>
///   new MasterPromotionApplyContext {
///       Master = masterRow,
///       DetailRows = detailRows,
///       AppendDetailRow = row => detailRows.Add(row),
///   };
/// </code>
/// </summary>
public sealed class MasterPromotionApplyContext
{
    /// <summary>The master row being mutated in-place.</summary>
    public required EntityRow Master { get; init; }

    /// <summary>The detail rows belonging to THIS master.</summary>
    public required List<EntityRow> DetailRows { get; init; }

    /// <summary>
    /// Callback that appends a brand-new detail row in the KMTangHang branch.
    /// </summary>
    public required Action<EntityRow> AppendDetailRow { get; init; }
}
