using Sydara.Components.Shared.Forms;
using Sydara.Schema;

namespace Sydara.BanHang;

/// <summary>
/// Finishes a draft after the promotion stored procedures changed it: the line formulas of the
/// entity run again on every detail row (price, CK and quantity may have moved), then the master
/// discount amount is hydrated from an invoice-level promotion.
/// </summary>
public static class HoaDonBanPromotionDraftPipeline
{
    public static void FinalizeDraftAfterPromotionStoredProc(EntityRow master, IReadOnlyList<EntityRow> detailRows, string entityKey)
    {
        var rules = DetailCalculatedRuleRegistry.GetForEntityKey(entityKey);
        foreach (var row in detailRows)
            DetailRowCalculator.Apply(row, rules);

        // Gift lines are not merchandise, so they do not count towards the invoice discount base.
        var tienHang = detailRows
            .Where(r => !r.GetBool("KhuyenMai", false))
            .Sum(r => r.GetDecimal("TienHang") ?? 0m);
        HoaDonBanPromotionMasterCkHydrator.TryHydrateTienCkFromKmHoaDon(master, tienHang);
    }
}
