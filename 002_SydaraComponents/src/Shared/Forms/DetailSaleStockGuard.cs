/*
 * Builds warnings for sale detail lines whose quantities exceed recorded stock. It first checks a
 * system settings flag on an opened connection. It then sums active positive quantities per item
 * and warehouse, looks up each group's balance in the stock view, and reports groups above that
 * balance by more than a small tolerance. The same connection serves the flag check and every
 * balance query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Initialize;
using Sydara.Schema;
using Sydara.Settings;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
namespace Sydara.Components.Shared.Forms
{
    public static class DetailSaleStockGuard
    {
        /// <summary>
        /// Rounding allowance: with 7 ordered and 6.9995 on hand, 7 is not greater than 7.0000, so
        /// no warning is raised.
        /// </summary>
        private const decimal QuantityTolerance = 0.0005m;

        public static async Task<IReadOnlyList<string>> CollectOverStockWarningsAsync(
            AppDatabase appDb,
            EntitySchema masterSchema,
            EntitySchema? detailSchema,
            EntityRow masterRow,
            IReadOnlyList<EntityRow> detailRows,
            ILogger logger,
            CancellationToken cancellationToken = default)
        {
            if (detailSchema is null || detailRows.Count == 0 || masterSchema is null)
                return System.Array.Empty<string>();
            await using SqlConnection conn = appDb.CreateConnection("detailSaleStockGuard");
            await conn.OpenAsync(cancellationToken);
            bool enabled = await HeThongSettingsReader.IsAnyFlagEnabledAsync(
                conn,
                HeThongSettingsReader.StockWarnHeThongMaTs,
                cancellationToken);
            if (!enabled)
                return System.Array.Empty<string>();
            var lines = BuildQuantityGroups(detailRows, detailSchema, masterRow, masterSchema);
            if (lines.Count == 0)
                return System.Array.Empty<string>();
            var warnings = new List<string>();
            foreach ((string MaHang, string MaKho, decimal Qty) in lines)
            {
                if (string.IsNullOrWhiteSpace(MaHang))
                    continue;
                // Lines with no warehouse on either the line or the master are grouped under an
                // empty warehouse code and skipped here with a debug log.
                if (string.IsNullOrWhiteSpace(MaKho))
                {
                    logger?.LogDebug(
                        "Skip stock check for MaHang={MaHang}: missing MaKho on line and master.",
                        MaHang);
                    continue;
                }
                decimal onHand;
                try
                {
                    onHand = await QueryStockBalanceAsync(conn, MaHang, MaKho, cancellationToken);
                }
                catch (SqlException ex) when (ex.Number is 207 or 208)
                {
                    logger?.LogWarning(ex, "Stock view/table unavailable; skipping line stock check.");
                    continue;
                }
                // The message reads item / warehouse: ordered > on hand, with invariant-culture
                // numbers so the decimal separator is a dot.
                if (Qty > onHand + QuantityTolerance)
                    warnings.Add($"{MaHang} / {MaKho}: {Qty.ToString(CultureInfo.InvariantCulture)} > {onHand.ToString(CultureInfo.InvariantCulture)}");
            }
            return warnings;
        }

        /// <summary>
        /// Without a configured soft-delete column every row counts as active; otherwise rows
        /// flagged true in that column are skipped.
        /// </summary>
        private static bool IsDetailRowActive(EntityRow row, EntitySchema detailSchema)
        {
            if (string.IsNullOrWhiteSpace(detailSchema.SoftDelete))
                return true;
            return !row.GetBool(detailSchema.SoftDelete, false);
        }

        /// <summary>
        /// The line's own MaKho wins. The master's MaKho is used only when the master schema
        /// declares that column; otherwise the result is empty.
        /// </summary>
        private static string ResolveMaKho(EntityRow detailRow, EntityRow masterRow, EntitySchema masterSchema)
        {
            string fromLine = detailRow.GetValue("MaKho", "").Trim();
            if (!string.IsNullOrWhiteSpace(fromLine))
                return fromLine;
            if (masterSchema.Columns.Any(c =>
                string.Equals(c.Name, "MaKho", StringComparison.OrdinalIgnoreCase)))
            {
                return masterRow.GetValue("MaKho", "").Trim();
            }
            return "";
        }

        private static List<(string MaHang, string MaKho, decimal Qty)> BuildQuantityGroups(
            IReadOnlyList<EntityRow> detailRows,
            EntitySchema detailSchema,
            EntityRow masterRow,
            EntitySchema masterSchema)
        {
            // Keys use default case-sensitive string equality, so codes that differ only in case
            // form separate groups. Example: two lines for the same item and warehouse with
            // quantities 3 and 4 become one group of 7.
            var totals = new Dictionary<(string MaHang, string MaKho), decimal>();
            foreach (EntityRow row in detailRows)
            {
                if (!IsDetailRowActive(row, detailSchema))
                    continue;
                string maHang = row.GetValue("MaHang", "").Trim();
                if (string.IsNullOrWhiteSpace(maHang))
                    continue;
                decimal qty = row.GetDecimal("SoLuong") ?? 0m;
                // Zero, negative or missing quantities cannot exceed stock and are left out.
                if (qty <= 0m)
                    continue;
                string maKho = ResolveMaKho(row, masterRow, masterSchema).Trim();
                var key = (maHang, maKho);
                totals.TryGetValue(key, out decimal prev);
                totals[key] = prev + qty;
            }
            return totals.Select(kv => (kv.Key.MaHang, kv.Key.MaKho, kv.Value)).ToList();
        }

        private static async Task<decimal> QueryStockBalanceAsync(
            SqlConnection conn,
            string maHang,
            string maKho,
            CancellationToken cancellationToken)
        {
            // SUM over no matching rows returns NULL, which becomes zero below, so an item absent
            // from the view is treated as having no stock. Codes are trimmed on both sides before
            // comparing.
            const string sql = """
                SELECT SUM(ISNULL(SLTon, 0))
                FROM dbo.V01_BC_TonKho WITH (NOLOCK)
                WHERE LTRIM(RTRIM(ISNULL(MaHang, ''))) = @MaHang
                  AND LTRIM(RTRIM(ISNULL(MaKho, ''))) = @MaKho
                """;
            object? scalar = await conn.ExecuteScalarAsync<object?>(
                new CommandDefinition(sql, new { MaHang = maHang.Trim(), MaKho = maKho.Trim() }, cancellationToken: cancellationToken));
            return ConvertScalarToDecimal(scalar);
        }

        private static decimal ConvertScalarToDecimal(object? scalar)
        {
            // Common numeric provider types are converted directly; anything else goes through
            // Convert.ToDecimal with invariant culture.
            if (scalar is null or DBNull)
                return 0m;
            return scalar switch
            {
                decimal d => d,
                double db => (decimal)db,
                float f => (decimal)f,
                int i => i,
                long l => l,
                _ => Convert.ToDecimal(scalar, CultureInfo.InvariantCulture),
            };
        }
    }
}
