/*
 * Builds column presets for a grid from the columns it actually has, and picks the preset to apply
 * by default. Each preset keeps only its candidate names that are present, and is left out if none
 * are; the full preset is always added. GetDefaultSetKey chooses among the keys that
 * GetPredefinedSets produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydara.Components.Shared;

/// <summary>
/// Nhóm cột mặc định cho grid nhập hàng hóa, không bao gồm định danh/ẩn hệ thống.
/// </summary>
public sealed class PredefinedColumnSet
{
    public string Key { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>Các tên cột sẽ bật khi áp dụng nhóm.</summary>
    public HashSet<string> VisibleColumns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Sinh danh sách nhóm cột từ cột thực tế có trong <paramref name="allColumns"/>.
/// </summary>
public static class PredefinedColumnSets
{
    public static List<PredefinedColumnSet> GetPredefinedSets(Microsoft.Extensions.Localization.IStringLocalizer<Sydara.Resources.SharedResource> L, IEnumerable<string> allColumns, string? appType, string? softType, bool isRestaurantMode, bool isLotDateEnabled)
    {
        var sets = new List<PredefinedColumnSet>();
        // Case-insensitive set, so the checks below match MaDVT against madvt, and duplicates in
        // allColumns collapse to one.
        var available = allColumns.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A grid with only SoLuong still gets a basic preset, holding just that column.
        var basicNames = new[] { "MaBienThe", "TenHang2", "MaDVT", "SoLuong", "DonGia", "ThanhTien", "GhiChu" }.Where(available.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (basicNames.Count > 0)
        {
            sets.Add(new PredefinedColumnSet
            {
                Key = "basic",
                DisplayName = L["PredefinedSet_Basic"] ?? "Cơ bản",
                VisibleColumns = basicNames
            });
        }

        // Like basic plus SoLot and HanDung, but it is added whenever any listed column exists,
        // even if neither of those two does.
        var lotExpNames = new[] { "MaBienThe", "TenHang2", "MaDVT", "SoLuong", "DonGia", "ThanhTien", "SoLot", "HanDung", "GhiChu" }.Where(available.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (lotExpNames.Count > 0)
        {
            sets.Add(new PredefinedColumnSet
            {
                Key = "lot_expiry",
                DisplayName = L["PredefinedSet_LotExpiry"] ?? "Hạn dùng",
                VisibleColumns = lotExpNames
            });
        }

        var discNames = new[] { "MaBienThe", "TenHang2", "MaDVT", "SoLuong", "DonGia", "ThanhTien", "CK", "TienCK", "GhiChu" }.Where(available.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (discNames.Count > 0)
        {
            sets.Add(new PredefinedColumnSet
            {
                Key = "discount",
                DisplayName = L["PredefinedSet_Discount"] ?? "Discount/Promo / Chiết khấu",
                VisibleColumns = discNames
            });
        }

        // A fresh copy of every available column, added even when allColumns is empty.
        var fullNames = available.ToHashSet(StringComparer.OrdinalIgnoreCase);
        sets.Add(new PredefinedColumnSet
        {
            Key = "full",
            DisplayName = L["PredefinedSet_Full"] ?? "Full / Đầy đủ",
            VisibleColumns = fullNames
        });

        return sets;
    }

    public static string GetDefaultSetKey(List<PredefinedColumnSet> sets, string? appType, string? softType, bool isRestaurantMode, bool isLotDateEnabled)
    {
        if (isRestaurantMode || string.Equals(appType, "Bill", StringComparison.OrdinalIgnoreCase) || string.Equals(softType, "Res", StringComparison.OrdinalIgnoreCase))
        {
            // Key comparisons here are case-sensitive, unlike the column names; restaurant is
            // returned only if the list holds a preset with exactly that key.
            if (sets.Any(s => s.Key == "restaurant")) return "restaurant";
        }
        
        if (isLotDateEnabled)
        {
            if (sets.Any(s => s.Key == "lot_expiry")) return "lot_expiry";
        }

        // Returned even when the list has no full preset; lists from GetPredefinedSets always
        // contain one.
        return "full"; // default fall-back
    }
}
