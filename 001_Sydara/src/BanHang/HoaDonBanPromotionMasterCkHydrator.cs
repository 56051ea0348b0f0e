using System.Globalization;
using Sydara.Schema;

namespace Sydara.BanHang;

/// <summary>
/// Hydrate master <c>TienCK</c> từ KM hoá đơn.
/// <para>
/// <c>STTien</c> và <c>TienCKMaster</c> &gt; 0 ⇒ TienCK = TienCKMaster; ngược lại <c>CK</c> &gt; 0 ⇒
/// TienCK = TienHang × CK% (làm tròn 2 chữ số).
/// </para>
/// </summary>
public static class HoaDonBanPromotionMasterCkHydrator
{
    private static readonly CultureInfo Iv = CultureInfo.InvariantCulture;

    public static void TryHydrateTienCkFromKmHoaDon(EntityRow masterRow, decimal tienHangMerchandise)
    {
        var stTien = masterRow.GetBool("STTien", false);
        var tienCkMaster = masterRow.GetDecimal("TienCKMaster") ?? 0m;
        var ck = masterRow.GetDecimal("CK") ?? 0m;

        // An amount discount takes priority; with STTien set but no positive amount, nothing is
        // written even if CK is set.
        if (stTien && tienCkMaster > 0m)
        {
            masterRow["TienCK"] = tienCkMaster.ToString(Iv);
            return;
        }

        if (!stTien && ck > 0m && tienHangMerchandise > 0m)
        {
            // E.g. TienHang 1,234.50 at CK 7.5 gives 92.5875, rounded to 92.59; midpoints round
            // away from zero.
            var tienCk = decimal.Round(tienHangMerchandise * ck / 100m, 2, MidpointRounding.AwayFromZero);
            masterRow["TienCK"] = tienCk.ToString(Iv);
        }
    }
}
