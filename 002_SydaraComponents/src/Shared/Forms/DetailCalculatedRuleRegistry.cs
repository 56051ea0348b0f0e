/*
 * Maps an entity key to an ordered list of calculated-column rules for its detail rows. Keys match
 * case-insensitively after trimming. Sale and purchase documents get a chain for goods amount,
 * discounts, VAT and line total, priced by either GiaBan or DonGia. Stock documents only get
 * quantity times cost, and unknown or blank keys get no rules. List order matters because
 * DetailRowCalculator applies the rules in sequence and each rule reads values written by earlier
 * ones.
 */
using System.Collections.Generic;
using Sydara.Schema;
namespace Sydara.Components.Shared.Forms
{
    public static class DetailCalculatedRuleRegistry
    {
        public static IReadOnlyList<DetailCalculatedRule> GetForEntityKey(string entityKey)
        {
            if (string.IsNullOrWhiteSpace(entityKey))
                return System.Array.Empty<DetailCalculatedRule>();

            return BuildRulesForEntityKey(entityKey.Trim());
        }

        private static IReadOnlyList<DetailCalculatedRule> BuildRulesForEntityKey(string entityKey)
        {
            // hoadonban is the only key that gets the wholesale total and the GiaTruoc rule; the
            // other sale and purchase keys differ only in which price column feeds the chain.
            return entityKey.Trim().ToLowerInvariant() switch
            {
                "hoadonban" => GetHoaDonBanSi(),
                "hoadonle" or "trahangban" => BuildWithCK("GiaBan"),
                "hoadonmua" or "trahangmua" or "donhangban" or "donhangmua" => BuildWithCK("DonGia"),
                "chuyenkho" or "xuatkho" or "nhapkho" => GetKho(),
                _ => System.Array.Empty<DetailCalculatedRule>(),
            };
        }

        /// <summary>
        /// Worked example with SoLuong 2, GiaBan 100, CK 10, CK2 0 and TyLeVAT 10. TienHang is 200
        /// and TienCK is 20. CK is recomputed as 20*100/200 = 10, and TienCK2 is 0. TienVAT is
        /// 10*(200-20-0)/100 = 18. ThanhTien is 200-20-0+18 = 198, plus any GC, DV, CP, Num4 and
        /// Num5 amounts.
        /// </summary>
        private static IReadOnlyList<DetailCalculatedRule> GetHoaDonBanSi()
        {
            var ruleTienHang = RuleTienHang("GiaBan");
            var ckRules = RulesCK("GiaBan");
            return
            [
                ruleTienHang,
                .. ckRules,
                RuleThanhTienBanSi(),
                RuleGiaTruoc(),
            ];
        }

        private static IReadOnlyList<DetailCalculatedRule> BuildWithCK(string priceCol)
        {
            var ruleTienHang = RuleTienHang(priceCol);
            var ckRules = RulesCK(priceCol);
            return
            [
                ruleTienHang,
                .. ckRules,
                RuleThanhTien(priceCol),
            ];
        }

        private static IReadOnlyList<DetailCalculatedRule> GetKho()
        {
            return
            [
                new DetailCalculatedRule(
                    "ThanhTien",
                    ["SoLuong", "GiaVon"],
                    row => (row.GetDecimal("SoLuong") ?? 0m) * (row.GetDecimal("GiaVon") ?? 0m)),
            ];
        }

        /// <summary>
        /// Missing values count as zero, so a line without a price yields a TienHang of 0.
        /// </summary>
        private static DetailCalculatedRule RuleTienHang(string priceCol)
        {
            return new DetailCalculatedRule(
                "TienHang",
                ["SoLuong", priceCol],
                row => (row.GetDecimal("SoLuong") ?? 0m) * (row.GetDecimal(priceCol) ?? 0m));
        }

        /// <summary>
        /// TienCK is computed before CK is re-derived from it, so when the rules run in order CK
        /// normally comes back as the same percentage. When TienHang is zero the stored CK is kept
        /// instead of dividing by zero. TienVAT is charged on TienHang after both discount amounts
        /// are taken off.
        /// </summary>
        private static DetailCalculatedRule[] RulesCK(string priceCol)
        {
            return
            [
                new DetailCalculatedRule(
                    "TienCK",
                    ["SoLuong", priceCol, "CK"],
                    row => (row.GetDecimal("TienHang") ?? 0m) * (row.GetDecimal("CK") ?? 0m) / 100m),
                new DetailCalculatedRule(
                    "CK",
                    ["TienCK"],
                    row =>
                    {
                        var th = row.GetDecimal("TienHang") ?? 0m;
                        return th != 0m
                            ? (row.GetDecimal("TienCK") ?? 0m) * 100m / th
                            : row.GetDecimal("CK") ?? 0m;
                    }),
                new DetailCalculatedRule(
                    "TienCK2",
                    ["SoLuong", priceCol, "CK2"],
                    row => (row.GetDecimal("TienHang") ?? 0m) * (row.GetDecimal("CK2") ?? 0m) / 100m),
                new DetailCalculatedRule(
                    "TienVAT",
                    ["SoLuong", priceCol, "CK", "CK2", "TyLeVAT", "TienCK", "TienCK2"],
                    row =>
                    {
                        var th = row.GetDecimal("TienHang") ?? 0m;
                        var tck = row.GetDecimal("TienCK") ?? 0m;
                        var tck2 = row.GetDecimal("TienCK2") ?? 0m;
                        return (row.GetDecimal("TyLeVAT") ?? 0m) * (th - tck - tck2) / 100m;
                    }),
            ];
        }

        /// <summary>
        /// The line total is the goods amount minus both discounts, plus VAT and the GC, DV and CP
        /// amounts. It reads TienHang, TienCK, TienCK2 and TienVAT from the row, so it must run
        /// after the rules that write them.
        /// </summary>
        private static DetailCalculatedRule RuleThanhTien(string priceCol)
        {
            return new DetailCalculatedRule(
                "ThanhTien",
                ["SoLuong", priceCol, "CK", "CK2", "TyLeVAT", "TienCK", "TienCK2", "ThanhTienGC", "ThanhTienDV", "ThanhTienCP"],
                row =>
                {
                    var tienHang = row.GetDecimal("TienHang") ?? 0m;
                    var tienCK = row.GetDecimal("TienCK") ?? 0m;
                    var tienCK2 = row.GetDecimal("TienCK2") ?? 0m;
                    var tienVAT = row.GetDecimal("TienVAT") ?? 0m;
                    var gc = row.GetDecimal("ThanhTienGC") ?? 0m;
                    var dv = row.GetDecimal("ThanhTienDV") ?? 0m;
                    var cp = row.GetDecimal("ThanhTienCP") ?? 0m;
                    return tienHang - tienCK - tienCK2 + tienVAT + gc + dv + cp;
                });
        }

        /// <summary>
        /// Same as the regular line total, but it also adds Num4 and Num5.
        /// </summary>
        private static DetailCalculatedRule RuleThanhTienBanSi()
        {
            return new DetailCalculatedRule(
                "ThanhTien",
                [
                    "SoLuong", "GiaBan", "CK", "CK2", "TyLeVAT",
                    "TienCK", "TienCK2",
                    "ThanhTienGC", "ThanhTienDV", "ThanhTienCP",
                    "Num4", "Num5",
                ],
                row =>
                {
                    var tienHang = row.GetDecimal("TienHang") ?? 0m;
                    var tienCK = row.GetDecimal("TienCK") ?? 0m;
                    var tienCK2 = row.GetDecimal("TienCK2") ?? 0m;
                    var tienVAT = row.GetDecimal("TienVAT") ?? 0m;
                    var gc = row.GetDecimal("ThanhTienGC") ?? 0m;
                    var dv = row.GetDecimal("ThanhTienDV") ?? 0m;
                    var cp = row.GetDecimal("ThanhTienCP") ?? 0m;
                    var f4 = row.GetDecimal("Num4") ?? 0m;
                    var f5 = row.GetDecimal("Num5") ?? 0m;
                    return tienHang - tienCK - tienCK2 + tienVAT + gc + dv + cp + f4 + f5;
                });
        }

        /// <summary>
        /// Copies the current GiaBan into GiaTruoc, or writes zero when GiaBan is empty.
        /// </summary>
        private static DetailCalculatedRule RuleGiaTruoc()
        {
            return new DetailCalculatedRule(
                "GiaTruoc",
                ["GiaBan"],
                row => row.GetDecimal("GiaBan") ?? 0m);
        }
    }
}
