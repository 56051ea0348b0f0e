using System.Globalization;
using Sydara.Components.Shared.Forms;
using Sydara.Schema;

namespace Sydara.BanHang;

/// <summary>
/// Adds a gift line produced by the promotion engine to the draft's detail rows, filled the way
/// the editor fills its own new lines: every form column present, blank detail key, the master's
/// foreign key and warehouse, next RowOrder, then the entity's line formulas.
/// </summary>
public static class HoaDonBanPromotionDetailGiftAppender
{
    public static void AppendPromotionGiftLine(
        EntitySchema masterSchema,
        EntitySchema detailSchema,
        EntitySchema schema,
        EntityRow master,
        string? masterPkValue,
        string detailPkName,
        IReadOnlyList<DetailCalculatedRule> rules,
        List<EntityRow> detailRows,
        EntityRow giftRow)
    {
        var row = new EntityRow();
        foreach (var col in detailSchema.GetFormColumns())
            row[col.Name] = "";
        foreach (var kv in giftRow)
            row[kv.Key] = kv.Value;
        row[detailPkName] = "";

        var fk = string.IsNullOrWhiteSpace(schema.DetailForeignKeyColumn) ? "ID1" : schema.DetailForeignKeyColumn.Trim();
        if (!string.IsNullOrWhiteSpace(masterPkValue) && HasColumn(detailSchema, fk))
            row[fk] = masterPkValue.Trim();

        var maKho = master.GetValue("MaKho", "").Trim();
        if (maKho.Length > 0 && HasColumn(detailSchema, "MaKho") && HasColumn(masterSchema, "MaKho")
            && string.IsNullOrWhiteSpace(row.GetValue("MaKho", "")))
            row["MaKho"] = maKho;

        if (HasColumn(detailSchema, "RowOrder"))
        {
            var max = detailRows.Select(r => (int)Math.Truncate(r.GetDecimal("RowOrder") ?? 0m)).DefaultIfEmpty(0).Max();
            row["RowOrder"] = (max + 1).ToString(CultureInfo.InvariantCulture);
        }

        DetailRowCalculator.Apply(row, rules);
        detailRows.Add(row);
    }

    private static bool HasColumn(EntitySchema s, string name) =>
        s.Columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
}
