/*
 * Serves item lookups from S00T_HangHoa for a scan-style dropdown editor: one method installs a
 * priced SQL source on a column's dropdown, two others search that source or find one option by
 * code, and a fourth looks up a scan by alternate codes. Search and find first run the source
 * schema-only to learn its real column names, then resolve the Code and Label columns. A plain
 * source is wrapped as SELECT ... FROM (source) AS _src with TOP, WHERE and ORDER BY added. A
 * source starting with WITH is run unwrapped and filtered in memory. Each row becomes a
 * DropdownEditorOption holding key, label, description, badge and all trimmed column values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Sydara.Initialize;
using Sydara.Schema;

namespace Sydara.Components.Shared;

/// <summary>
/// Dropdown + scan lookups for <c>S00T_HangHoa</c> (POS HangHoa scan editor).
/// </summary>
internal static class PosHangHoaScanRepository
{
    /// <summary>Options query: GiáBán, GiáCW (<c>GiaDVTCW</c>), GiáCB (<c>GiaDVTCB</c>).</summary>
    public const string HangHoaDropdownSourceSql = """
SELECT  Code=coalesce(g.MaHangPrimary,h.MaHang), Label = h.TenHang_V
    ,MaBienThe=coalesce(g.MaHang,h.MaHang), MaHang=h.MaHang
    ,h.DVT
    ,TenDVT=coalesce(dvt.TenDVT,h.DVT)
    ,GiaBan= CASE WHEN ISNULL(h.MoHinhGia,0) <> 0 then  coalesce(g.Gia2,gp.Gia2,0) ELSE coalesce(g.Gia1,gp.Gia1,0) END
    ,GiaDVTCW = ISNULL(g.Gia2,0)
    ,GiaDVTCB = ISNULL(g.Gia1,0)
FROM dbo.S00T_HangHoa h
    LEFT JOIN (
        SELECT MaHang,MaHangPrimary,MaDVT,Gia1,Gia2
        FROM dbo.S00T_DMGiaBan_Item
        WHERE MaBG = @maBG AND ISNULL(Huy, 0) = 0
    ) g ON (h.MaHang = g.MaHang AND h.DVT = g.MaDVT)
    LEFT JOIN (
        select MaHang,MaDVT,Gia1,Gia2
            from dbo.S00T_DMGiaBan_Item
            WHERE MaHang=MaHangPrimary AND MaBG = @maBG AND ISNULL(Huy, 0) = 0
    ) AS gp ON (h.MaHang = gp.MaHang AND g.MaHang IS NULL)
    LEFT JOIN dbo.S00T_DonViTinh dvt WITH(NOLOCK) ON h.DVT = dvt.MaDVT
""";

    /// <summary>
    /// Alternate codes: <c>MaHangPrimary</c> / <c>MaHang</c> / variant <c>MaHang</c> from price table.
    /// </summary>
    public const string HangHoaAlternateCodeLookupSql = """
SELECT TOP 2
    Code=coalesce(g.MaHangPrimary,h.MaHang),
    Label=h.TenHang_V,
    MaBienThe=coalesce(g.MaHang,h.MaHang),
    MaHang=h.MaHang,
    h.DVT,
    TenDVT=coalesce(dvt.TenDVT,h.DVT),
    GiaBan= CASE WHEN ISNULL(h.MoHinhGia,0) <> 0 then  coalesce(g.Gia2,gp.Gia2,0) ELSE coalesce(g.Gia1,gp.Gia1,0) END
FROM dbo.S00T_HangHoa h
    LEFT JOIN (
        SELECT MaHang,MaHangPrimary,MaDVT,Gia1,Gia2
        FROM dbo.S00T_DMGiaBan_Item
        WHERE MaBG = @maBG AND ISNULL(Huy, 0) = 0
    ) g ON (h.MaHang = g.MaHang AND h.DVT = g.MaDVT)
    LEFT JOIN (
        select MaHang,MaDVT,Gia1,Gia2
            from dbo.S00T_DMGiaBan_Item
            WHERE MaHang=MaHangPrimary AND MaBG = @maBG AND ISNULL(Huy, 0) = 0
        ) AS gp ON (h.MaHang = gp.MaHang AND g.MaHang IS NULL)
    LEFT JOIN dbo.S00T_DonViTinh dvt WITH(NOLOCK) ON h.DVT = dvt.MaDVT
WHERE LTRIM(RTRIM(@scan)) <> ''
  AND (
    LTRIM(RTRIM(coalesce(g.MaHangPrimary,h.MaHang))) = LTRIM(RTRIM(@scan))
    OR LTRIM(RTRIM(h.MaHang)) = LTRIM(RTRIM(@scan))
    OR LTRIM(RTRIM(coalesce(g.MaHang,h.MaHang))) = LTRIM(RTRIM(@scan))
  )
""";

    /// <summary>
    /// Sets the priced source and its maBG parameter on the column's dropdown, creating the
    /// definition if it is absent. DescriptionColumn and BadgeColumn are only filled when unset,
    /// but Source, the parameter and FormatBadge are always overwritten. The badge formatter tries
    /// invariant then current culture and returns the raw text if neither parses; otherwise it
    /// truncates toward zero and groups digits, e.g. "12500.75" becomes "12,500" when the format's
    /// group separator is a comma.
    /// </summary>
    public static void ConfigureHangHoaDropdown(EntityColumn column, string maBG, NumberFormatInfo badgeNumberFormat)
    {
        column.Dropdown ??= new EntityDropdownDefinition();
        // A null or blank price list code is passed on as an empty string; no default code is
        // substituted here.
        var mb = (maBG ?? string.Empty).Trim();
        column.Dropdown.Source = HangHoaDropdownSourceSql;
        column.Dropdown.Parameters["maBG"] = mb;
        column.Dropdown.DescriptionColumn ??= "Label";
        column.Dropdown.BadgeColumn ??= "GiaBan";
        column.Dropdown.FormatBadge = badge =>
        {
            if (badge == null) return string.Empty;
            var raw = badge.ToString() ?? string.Empty;
            if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var dec) &&
                !decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out dec))
                return raw;
            return Math.Truncate(dec).ToString("#,0", badgeNumberFormat);
        };
    }

    /// <summary>
    /// Returns at most 50 options, each with a distinct Code. A missing or empty source gives an
    /// empty list without opening a connection.
    /// </summary>
    public static async Task<IReadOnlyList<DropdownEditorOption>> SearchDropdownOptionsAsync(
        AppDatabase appDb,
        EntityColumn column,
        string? search,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        var source = column.Dropdown?.Source;
        if (string.IsNullOrEmpty(source))
            return Array.Empty<DropdownEditorOption>();

        // Whitespace and trailing semicolons are removed so the source can sit inside parentheses
        // as a derived table; a source that is only whitespace throws here.
        var normalizedSql = NormalizeSingleSelect(source);
        logger?.LogDebug("PosHangHoaScanEditor: search dropdown options.");

        await using var conn = appDb.CreateConnection("posHangHoaSearchDropdownOptions");
        await conn.OpenAsync(cancellationToken);

        // The schema-only run yields the source's real column names, so later lookups, ORDER BY
        // and the search filter use names that exist, in their own casing.
        var availableColumns = await ReadSourceColumnsAsync(conn, normalizedSql, column.Dropdown, cancellationToken);
        var valueCol = ResolveValueColumn(availableColumns);
        var labelCol = ResolveLabelColumn(availableColumns, valueCol);
        var displayCols = ResolveDisplayColumns(column.Dropdown, availableColumns, labelCol, valueCol);
        if (string.IsNullOrWhiteSpace(valueCol))
            return Array.Empty<DropdownEditorOption>();

        // A WITH source cannot be wrapped in a subquery: run it as-is and filter in memory.
        if (IsCteSql(normalizedSql))
        {
            return await SearchDropdownOptionsFromCteAsync(appDb, column, normalizedSql, valueCol, labelCol, search, cancellationToken);
        }

        // TOP takes a parameter, bound to 50 below, so the limit is applied by the server before
        // rows reach the reader.
        var sql = $"SELECT TOP (@top) * FROM ({normalizedSql}) AS _src";
        var searchCols = displayCols.Count > 0
            ? displayCols
            : new[] { labelCol, valueCol }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (!string.IsNullOrWhiteSpace(search) && searchCols.Count > 0)
        {
            // Each search column is converted to NVARCHAR(MAX) so LIKE also works on numeric
            // columns, and the conditions are ORed; e.g. search " coca " binds @search as
            // "%coca%".
            var parts = searchCols.Select(c => $"CONVERT(NVARCHAR(MAX), _src.{Bracket(c)}) LIKE @search");
            sql += " WHERE (" + string.Join(" OR ", parts) + ")";
        }

        // Ordering by MaHang and then the name column makes the TOP 50 cut pick a stable set; with
        // no MaHang column there is no ORDER BY and the server picks which rows come back.
        sql += BuildMaHangTenHangOrderByClause(availableColumns);

        await using var cmd = new SqlCommand(sql, conn);
        AddDropdownParameters(cmd, column.Dropdown);
        cmd.Parameters.AddWithValue("@top", 50);
        if (!string.IsNullOrWhiteSpace(search))
            cmd.Parameters.AddWithValue("@search", $"%{search.Trim()}%");

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var result = new List<DropdownEditorOption>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var key = reader[valueCol]?.ToString() ?? string.Empty;
            // Rows with a blank Code cannot be selected, so they are dropped before becoming
            // options.
            if (string.IsNullOrWhiteSpace(key))
                continue;
            result.Add(CreateOption(reader, column.Dropdown, availableColumns, valueCol, labelCol, key));
        }

        // Several rows can share one Code, for example variants priced under the same
        // MaHangPrimary; only the first per Code (case-insensitive) is kept, then the list is
        // re-sorted in memory because grouping does not keep the SQL order.
        return OrderByMaHangTenHang(result
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()))
            .ToList();
    }

    /// <summary>
    /// Returns the option whose Code equals the trimmed value, or null when the value is blank, the
    /// source is empty or nothing matches.
    /// </summary>
    public static async Task<DropdownEditorOption?> FindDropdownOptionAsync(
        AppDatabase appDb,
        EntityColumn column,
        string value,
        CancellationToken cancellationToken)
    {
        value = value.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var source = column.Dropdown?.Source;
        if (string.IsNullOrEmpty(source))
            return null;

        var normalizedSql = NormalizeSingleSelect(source);

        await using var conn = appDb.CreateConnection("posHangHoaFindDropdownOption");
        await conn.OpenAsync(cancellationToken);

        var availableColumns = await ReadSourceColumnsAsync(conn, normalizedSql, column.Dropdown, cancellationToken);

        var valueCol = ResolveValueColumn(availableColumns);
        if (string.IsNullOrWhiteSpace(valueCol))
            return null;
        var labelCol = ResolveLabelColumn(availableColumns, valueCol);

        if (IsCteSql(normalizedSql))
        {
            return await FindDropdownOptionFromCteAsync(appDb, column, normalizedSql, valueCol, labelCol, value, cancellationToken);
        }

        // Both sides are trimmed and the cell is converted to text, so " A01 " matches a stored
        // "A01"; case matching follows the database collation, and TOP 1 without ORDER BY takes
        // whichever matching row the server returns first.
        var sql = $"SELECT TOP 1 * FROM ({normalizedSql}) AS _src WHERE LTRIM(RTRIM(CONVERT(NVARCHAR(MAX), _src.{Bracket(valueCol)}))) = LTRIM(RTRIM(@value))";

        await using var cmd = new SqlCommand(sql, conn);
        AddDropdownParameters(cmd, column.Dropdown);
        cmd.Parameters.AddWithValue("@value", value);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        // When the matched Code cell is null the searched value becomes the key.
        var key = reader[valueCol]?.ToString() ?? value;
        return CreateOption(reader, column.Dropdown, availableColumns, valueCol, labelCol, key);
    }

    /// <summary>
    /// Resolves a barcode / primary-code scan when the grid <see cref="EntityDropdownDefinition.Source"/>
    /// does not match: <c>MaHangPrimary</c>, <c>MaHang</c>, or a variant <c>MaHang</c> from
    /// <c>S00T_DMGiaBan_Item</c>. Respects <c>MaBG</c> like the POS price subqueries.
    /// </summary>
    public static async Task<DropdownEditorOption?> FindHangHoaByAlternateCodesAsync(
        AppDatabase appDb,
        string resolvedMaBG,
        string code,
        NumberFormatInfo badgeNumberFormat,
        CancellationToken cancellationToken = default)
    {
        // Looks up a scanned code against the primary code, the item code and the variant code
        // under one price list, returning null when nothing matches or when the match is
        // ambiguous.
        await using var conn = appDb.CreateConnection("posHangHoaScanAltCode");
        await conn.OpenAsync(cancellationToken);

        await using var cmd = new SqlCommand(HangHoaAlternateCodeLookupSql, conn);
        // An empty price list code is replaced by "chung" before it reaches @maBG.
        cmd.Parameters.AddWithValue("@maBG", string.IsNullOrEmpty(resolvedMaBG) ? "chung" : resolvedMaBG);
        // The scan is sent untrimmed; the SQL trims both sides and returns no rows for a blank
        // scan.
        cmd.Parameters.AddWithValue("@scan", code);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        // A first row whose Code is blank is treated as no match.
        var firstKey = reader["Code"]?.ToString()?.Trim() ?? "";
        if (firstKey.Length == 0)
            return null;
        var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var name = reader.GetName(i);
            // Values are converted with the invariant culture, so GiaBan reaches the badge parse
            // below with a dot as decimal separator.
            row[name] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)?.Trim();
        }

        // The lookup selects TOP 2 so a second row can be detected. An ambiguous scan, where two
        // rows match the code, returns null rather than guessing. The first row is read before
        // that check moves the reader on.
        if (await reader.ReadAsync(cancellationToken))
            return null;

        // The label falls back to the code when TenHang_V is null, and the same text is used as
        // both display and description.
        var label = row.GetValueOrDefault("Label") ?? firstKey;
        var gia = row.GetValueOrDefault("GiaBan");
        string? badge = null;
        // Only the invariant culture is tried here, e.g. "15000.0000" becomes "15,000" when the
        // format groups with commas; text that does not parse is shown unchanged.
        if (!string.IsNullOrWhiteSpace(gia) && decimal.TryParse(gia, NumberStyles.Any, CultureInfo.InvariantCulture, out var dec))
            badge = Math.Truncate(dec).ToString("#,0", badgeNumberFormat);
        else if (!string.IsNullOrWhiteSpace(gia))
            badge = gia;

        return new DropdownEditorOption(firstKey, label, label, badge, row);
    }

    /// <summary>
    /// Runs the CTE source once, keeps distinct Codes and filters in memory.
    /// </summary>
    private static async Task<IReadOnlyList<DropdownEditorOption>> SearchDropdownOptionsFromCteAsync(
        AppDatabase appDb,
        EntityColumn column,
        string normalizedSql,
        string valueCol,
        string labelCol,
        string? search,
        CancellationToken cancellationToken)
    {
        // This path opens its own connection and reads the schema again instead of reusing the
        // caller's.
        await using var conn = appDb.CreateConnection("posHangHoaSearchDropdownOptionsFromCte");
        await conn.OpenAsync(cancellationToken);

        var availableColumns = await ReadSourceColumnsAsync(conn, normalizedSql, column.Dropdown, cancellationToken);
        await using var cmd = new SqlCommand(normalizedSql, conn);
        AddDropdownParameters(cmd, column.Dropdown);

        // Stream and stop after MaxRaw rows.
        const int MaxRaw = 500;
        // The whole unwrapped source is streamed, since a WITH query cannot be given TOP or WHERE
        // from outside.
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var result = new List<DropdownEditorOption>();
        var readCount = 0;
        while (await reader.ReadAsync(cancellationToken))
        {
            readCount++;
            // Reading stops after 500 rows, so matching rows later in the source are never seen;
            // the search filter runs only on what was read.
            if (readCount > MaxRaw)
                break;

            var key = reader[valueCol]?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key))
                continue;

            result.Add(CreateOption(reader, column.Dropdown, availableColumns, valueCol, labelCol, key));
        }

        // After de-duplicating by Code, the search text is matched as a case-insensitive substring
        // of Key, Display or Description, then the result is sorted and cut to 50; e.g. "coca"
        // keeps an option whose label contains "Coca".
        return OrderByMaHangTenHang(result
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Where(o => string.IsNullOrWhiteSpace(search) ||
                            o.Key.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) ||
                            o.Display.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) ||
                            (!string.IsNullOrWhiteSpace(o.Description) &&
                             o.Description.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))))
            .Take(50)
            .ToList();
    }

    /// <summary>
    /// Scans the unwrapped WITH source for the first row whose trimmed Code equals the value,
    /// ignoring case; it gives null after 20000 rows or at the end.
    /// </summary>
    private static async Task<DropdownEditorOption?> FindDropdownOptionFromCteAsync(
        AppDatabase appDb,
        EntityColumn column,
        string normalizedSql,
        string valueCol,
        string labelCol,
        string value,
        CancellationToken cancellationToken)
    {
        await using var conn = appDb.CreateConnection("posHangHoaFindDropdownOptionFromCte");
        await conn.OpenAsync(cancellationToken);

        var availableColumns = await ReadSourceColumnsAsync(conn, normalizedSql, column.Dropdown, cancellationToken);
        await using var cmd = new SqlCommand(normalizedSql, conn);
        AddDropdownParameters(cmd, column.Dropdown);

        // Stream and compare each Code to the value; bounded scan.
        const int MaxScanRows = 20000;
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var scanned = 0;
        while (await reader.ReadAsync(cancellationToken))
        {
            scanned++;
            if (scanned > MaxScanRows)
                break;

            var key = reader[valueCol]?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key))
                continue;
            // The value was already trimmed by FindDropdownOptionAsync, so only the key needs
            // trimming here.
            if (!string.Equals(key.Trim(), value, StringComparison.OrdinalIgnoreCase))
                continue;

            return CreateOption(reader, column.Dropdown, availableColumns, valueCol, labelCol, key);
        }

        return null;
    }

    /// <summary>
    /// Builds one option from the reader's current row, so it must be called before the reader
    /// advances.
    /// </summary>
    private static DropdownEditorOption CreateOption(
        SqlDataReader reader,
        EntityDropdownDefinition dd,
        IReadOnlyList<string> availableColumns,
        string valueCol,
        string? labelCol,
        string key)
    {
        var valueCell = reader[valueCol]?.ToString()?.Trim();
        var description = valueCell;
        // The label comes from the label column, or the Code cell when there is none; a blank
        // result falls back to the key.
        var label = !string.IsNullOrWhiteSpace(labelCol) ? reader[labelCol]?.ToString()?.Trim() : valueCell;
        label = string.IsNullOrWhiteSpace(label) ? key : label;

        // Description defaults to the Code cell and is replaced by the configured description
        // column's value only when that column exists in the source.
        if (!string.IsNullOrWhiteSpace(dd.DescriptionColumn))
        {
            var descColumn = FindExistingColumn(availableColumns, dd.DescriptionColumn);
            if (descColumn != null)
                description = reader[descColumn]?.ToString()?.Trim() ?? description;
        }

        string? badge = null;
        if (!string.IsNullOrWhiteSpace(dd.BadgeColumn))
        {
            var badgeColumn = FindExistingColumn(availableColumns, dd.BadgeColumn);
            if (badgeColumn != null)
                badge = dd.FormatBadge != null
                    ? dd.FormatBadge(Convert.ToString(reader[badgeColumn], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty)
                    : reader[badgeColumn]?.ToString()?.Trim();
        }

        if (string.IsNullOrWhiteSpace(badge))
            badge = null;

        // Every source column is copied, trimmed; a database null becomes an empty string here,
        // whereas the alternate-code lookup stores null.
        var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in availableColumns)
            row[c] = reader[c]?.ToString()?.Trim();

        return new DropdownEditorOption(key, label, description, badge, row);
    }

    /// <summary>
    /// Returns the source's own casing of "Code", or the literal "Code" when the source has no such
    /// column.
    /// </summary>
    private static string ResolveValueColumn(IReadOnlyList<string> availableColumns) =>
        availableColumns.FirstOrDefault(c => string.Equals(c, "Code", StringComparison.OrdinalIgnoreCase)) ?? "Code";

    /// <summary>
    /// Falls back to the value column when the source has no Label column.
    /// </summary>
    private static string ResolveLabelColumn(IReadOnlyList<string> availableColumns, string? valueCol) =>
        availableColumns.FirstOrDefault(c => string.Equals(c, "Label", StringComparison.OrdinalIgnoreCase)) ?? valueCol!;

    /// <summary>
    /// Configured display columns are mapped to the source's names and unknown ones dropped; if
    /// none remain, Label and then Code are used, without a duplicate when both resolve to the same
    /// name.
    /// </summary>
    private static List<string> ResolveDisplayColumns(
        EntityDropdownDefinition dropdown,
        IReadOnlyList<string> availableColumns,
        string labelCol,
        string valueCol)
    {
        var fromColumns = dropdown.DisplayColumns
            .Select(c => FindExistingColumn(availableColumns, c))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Cast<string>()
            .ToList();
        if (fromColumns.Count > 0)
            return fromColumns;

        var fallback = new List<string>();
        if (!string.IsNullOrWhiteSpace(labelCol))
            fallback.Add(labelCol);
        if (!string.IsNullOrWhiteSpace(valueCol) && !fallback.Contains(valueCol, StringComparer.OrdinalIgnoreCase))
            fallback.Add(valueCol);
        return fallback;
    }

    /// <summary>
    /// A blank desired name gives null; otherwise the match is case-insensitive and returns the
    /// name as the source spells it.
    /// </summary>
    private static string? FindExistingColumn(IEnumerable<string> availableColumns, string? desired) =>
        string.IsNullOrWhiteSpace(desired)
            ? null
            : availableColumns.FirstOrDefault(c => string.Equals(c, desired, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// TenHang_V is preferred as the name column, with Label as the fallback.
    /// </summary>
    private static string? ResolveTenHangColumn(IReadOnlyList<string> availableColumns)
    {
        return FindExistingColumn(availableColumns, "TenHang_V")
               ?? FindExistingColumn(availableColumns, "Label");
    }

    private static string BuildMaHangTenHangOrderByClause(IReadOnlyList<string> availableColumns)
    {
        const string maHang = "MaHang";
        var maCol = FindExistingColumn(availableColumns, maHang);
        var tenCol = ResolveTenHangColumn(availableColumns);
        if (maCol == null)
            return string.Empty;
        return tenCol != null
            ? $" ORDER BY _src.{Bracket(maCol)}, _src.{Bracket(tenCol)}"
            : $" ORDER BY _src.{Bracket(maCol)}";
    }

    /// <summary>
    /// Mirrors the SQL ORDER BY in memory, falling back to Key and then Display when a field yields
    /// null.
    /// </summary>
    private static IEnumerable<DropdownEditorOption> OrderByMaHangTenHang(IEnumerable<DropdownEditorOption> options) =>
        options
            .OrderBy(o => o.GetField("MaHang") ?? o.Key, StringComparer.OrdinalIgnoreCase)
            .ThenBy(o => o.GetField("TenHang_V") ?? o.GetField("Label") ?? o.Display, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// E.g. "SELECT ...;" becomes "SELECT ...", so the text can be nested inside parentheses.
    /// </summary>
    private static string NormalizeSingleSelect(string sql)
    {
        var normalized = sql.Trim().TrimEnd(';');
        if (normalized.Length == 0)
            throw new InvalidOperationException("dropdown.source cannot be empty.");
        return normalized;
    }

    /// <summary>
    /// Only a source starting with "WITH" followed by a space, in any letter case, takes the
    /// in-memory path.
    /// </summary>
    private static bool IsCteSql(string sql) =>
        sql.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Closing brackets are doubled so any column name stays one quoted identifier, e.g. a]b
    /// becomes [a]]b].
    /// </summary>
    private static string Bracket(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    private static void AddDropdownParameters(SqlCommand cmd, EntityDropdownDefinition dropdown)
    {
        if (dropdown.Parameters is null || dropdown.Parameters.Count == 0)
            return;

        foreach (var kv in dropdown.Parameters)
        {
            // Keys are accepted with or without the @ prefix, e.g. "maBG" binds as "@maBG"; null
            // values are sent as DBNull.
            var key = kv.Key.StartsWith("@", StringComparison.Ordinal) ? kv.Key : "@" + kv.Key;
            cmd.Parameters.AddWithValue(key, (object?)kv.Value ?? DBNull.Value);
        }
    }

    private static async Task<IReadOnlyList<string>> ReadSourceColumnsAsync(
        SqlConnection conn,
        string normalizedSql,
        EntityDropdownDefinition dropdown,
        CancellationToken cancellationToken)
    {
        await using var schemaCmd = new SqlCommand(normalizedSql, conn);
        AddDropdownParameters(schemaCmd, dropdown);
        // SchemaOnly returns column metadata without running the query for rows, yet the
        // parameters are still bound so the statement can be prepared.
        await using var schemaReader = await schemaCmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly, cancellationToken);
        var availableColumns = Enumerable.Range(0, schemaReader.FieldCount)
            .Select(schemaReader.GetName)
            .ToList();
        await schemaReader.CloseAsync();
        return availableColumns;
    }
}
