/*
 * Builds a sorted, case-insensitively de-duplicated list of master field names by merging an
 * entity schema's column names with a fixed set of extra names kept per entity key.
 */
#nullable enable

using Sydara.Schema;

namespace Sydara.Components.Shared;

/// <summary>
/// Danh mục tên cột (field) cấp master dùng chung cho designer + runtime.
/// </summary>
public static class DesignerExportFieldCatalog
{
    /// <summary>
    /// Key lookup ignores case, so "hoadonban" also finds the extras.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> ExtraMasterFieldsByEntity =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["HoaDonBan"] = new[]
            {
                "NgayHT", "NoCu", "TienCKInfo", "UrlVietQR", "UrlVietQR2",
                "TenNVLap", "TenNVGH", "TenNVKD", "TongTienBangChu", "TongTienPhaiTra",
                "TienBangChu", "TienPhaiThu", "TienPhaiThuBangChu", "TongTienPhaiTra2",
                "TienPhaiTra2BangChu", "TongTienCoNoCu", "TongTienCoNoCuBangChu", "TongTienHangVaDV", "TongTienHangVaDVTransalte",   
                "DataVietQR"
            }
        };

    /// <summary>
    /// A null schema with no entityKey yields an empty list; a non-blank entityKey overrides the
    /// schema's own key when choosing extras.
    /// </summary>
    public static IReadOnlyList<string> GetMasterSelectableFields(EntitySchema? schema, string? entityKey = null)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var columns = schema?.Columns;
        if (columns is not null && columns.Count > 0)
        {
            foreach (var c in columns)
            {
                // Blank names are skipped and the rest are trimmed, so " Ma " and "ma" become one
                // entry.
                if (!string.IsNullOrWhiteSpace(c.Name))
                    set.Add(c.Name.Trim());
            }
        }

        var key = string.IsNullOrWhiteSpace(entityKey)
            ? schema?.EntityKey?.Trim()
            : entityKey.Trim();
        if (!string.IsNullOrWhiteSpace(key)
            && ExtraMasterFieldsByEntity.TryGetValue(key, out var extras))
        {
            foreach (var f in extras)
                set.Add(f);
        }

        // The set keeps the first spelling added, so a schema column's casing wins over an
        // extra's.
        return set.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
