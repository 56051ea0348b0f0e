/*
 * Stores, loads and builds .xlsx report templates kept as binary rows in dbo.sys_Report, with
 * templates embedded in the assembly as the fallback source. Lookups by entity key go through one
 * shared query that matches the trimmed key and "<key>.xlsx". GetOrSeedEntityXlsxTemplateAsync
 * falls back to a generic embedded workbook and writes it through SaveEntityXlsxTemplateAsync.
 * That save checks the workbook with ClosedXML, hashes it with SHA-256, and then updates the
 * lowest-ID matching row or inserts a new one. Template generation loads a generic embedded
 * workbook and rewrites its header rows from the caller's column list. Each database call opens
 * its own connection, and the class keeps no state besides the connection factory and the logger.
 */
using System.Linq;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Sydara.Initialize;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Prints;

/// <summary>
/// Excel templates stored in <c>dbo.sys_Report</c> (<c>LoaiBaoCao</c> = entity key, <c>FileReport</c> = <c>EntityKey.xlsx</c> lowercase).
/// When a row is missing, seeds from <c>Resources.templates.EntityKey.xlsx</c>.
/// </summary>
public sealed class SysReportExcelTemplateService
{
    private readonly AppDatabase _appDb;
    private readonly ILogger<SysReportExcelTemplateService> _log;
    /// <summary>
    /// Written into the UpdatedAgent column on every insert and update done by the save path.
    /// </summary>
    private const string UpdatedAgent = "Sydara";

    /// <summary>
    /// Matched as a suffix of manifest resource names, ignoring case. "EntityKey_List.xlsx" does
    /// not end with "EntityKey.xlsx", so the two generic files never match each other's lookup.
    /// </summary>
    private const string GenericEntityTemplateFileName = "EntityKey.xlsx";
    private const string GenericEntityListTemplateFileName = "EntityKey_List.xlsx";

    /// <summary>
    /// ColumnName becomes the "[ColumnName]" token in the bottom header row. HeaderTitle becomes
    /// the caption above it, falling back to ColumnName when blank.
    /// </summary>
    public readonly record struct TemplateHeaderColumn(string ColumnName, string HeaderTitle);

    public SysReportExcelTemplateService(AppDatabase appDb, ILogger<SysReportExcelTemplateService> log)
    {
        _appDb = appDb;
        _log = log;
    }

    /// <summary>
    /// Dapper fills these properties by matching the selected ID and FileContent column names.
    /// </summary>
    private sealed class SysReportIdContent
    {
        public long ID { get; set; }
        public byte[]? FileContent { get; set; }
    }

    /// <summary>Load template from <c>dbo.sys_Report</c> for export (DB only, no embedded fallback or seeding).</summary>
    public async Task<byte[]?> TryGetEntityXlsxTemplateFromDatabaseAsync(string entityKey, CancellationToken cancellationToken = default)
    {
        // A null or whitespace key returns null before any connection is opened.
        var loai = (entityKey ?? "").Trim();
        if (string.IsNullOrEmpty(loai))
            return null;

        // The shared lookup compares both values through LOWER, so key "Item" also matches a row
        // stored as "ITEM" / "ITEM.XLSX".
        var fileReport = loai + ".xlsx";

        await using var conn = _appDb.CreateConnection("sysReportExcelTemplateRead");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        var row = await QueryEntityXlsxRowAsync(conn, loai, fileReport, cancellationToken).ConfigureAwait(false);
        // A row whose FileContent is empty is reported the same as a missing row.
        return row?.FileContent is { Length: > 0 } ? row.FileContent : null;
    }

    /// <summary>Load template bytes by <c>sys_Report.ID</c> for a known <c>LoaiBaoCao</c> (e.g. master–detail menu or Report Designer stored template).</summary>
    public async Task<byte[]?> TryGetXlsxTemplateBytesBySysReportIdAsync(string loaiBaoCao, long id, CancellationToken cancellationToken = default)
    {
        var loai = (loaiBaoCao ?? "").Trim();
        // A blank type or an id of zero or less returns null without touching the database.
        if (string.IsNullOrEmpty(loai) || id <= 0)
            return null;

        await using var conn = _appDb.CreateConnection("sysReportExcelTemplateRead");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // The ID picks the row. The LoaiBaoCao and ".xlsx" conditions make an ID that belongs to
        // another report type, or to a non-xlsx file, come back as null.
        const string sql = """
                           SELECT TOP 1 FileContent
                           FROM dbo.sys_Report
                           WHERE ID = @Id
                             AND LoaiBaoCao = @LoaiBaoCao
                             AND LOWER(FileReport) LIKE '%.xlsx'
                           """;

        var row = await conn.QueryFirstOrDefaultAsync<SysReportIdContent>(
            new CommandDefinition(sql, new { Id = id, LoaiBaoCao = loai }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row?.FileContent is { Length: > 0 } ? row.FileContent : null;
    }

    /// <summary>Production-style pack: <c>Resources.templates.EntityKey.xlsx</c> next to this library.</summary>
    public async Task<byte[]?> TryLoadEmbeddedEntityXlsxTemplateAsync(string entityKey, CancellationToken cancellationToken = default)
    {
        var key = (entityKey ?? "").Trim();
        if (string.IsNullOrEmpty(key))
            return null;

        // Resources are searched in the assembly that defines MasterDetailTemplateXlsxExport. The
        // private loader below searches this class's assembly instead.
        var asm = typeof(MasterDetailTemplateXlsxExport).Assembly;
        var suffix = key + ".xlsx";
        // The name must start with "Resources.templates." (ordinal) and end with "<key>.xlsx"
        // ignoring case. A name that merely ends with that text also matches, and the first one in
        // manifest order wins.
        var res = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.StartsWith("Resources.templates.", StringComparison.Ordinal)
                                 && n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (res == null)
            return null;

        // A null stream is reported as a missing template rather than throwing.
        await using var stream = asm.GetManifestResourceStream(res);
        if (stream == null)
            return null;

        // The whole resource is copied into memory and returned as a fresh array.
        await using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, cancellationToken).ConfigureAwait(false);
        return ms.ToArray();
    }

    /// <summary>
    /// Generic embedded templates shipped with the library (not tied to one entity key):
    /// <c>Resources.templates.EntityKey.xlsx</c> / <c>Resources.templates.EntityKey_List.xlsx</c>.
    /// </summary>
    public Task<byte[]?> GetEmbeddedMasterTemplateXlsxAsync(CancellationToken cancellationToken = default)
        => TryLoadEmbeddedTemplateByFileNameAsync(GenericEntityTemplateFileName, cancellationToken);

    /// <summary>
    /// Build entity-specific Excel template from shipped library templates.
    /// Uses <c>EntityKey.xlsx</c> (list/detail) or <c>EntityKey_List.xlsx</c> (list-only),
    /// then rewrites the 2 header rows from component child columns.
    /// </summary>
    public async Task<byte[]?> TryGenerateEntityTemplateFromEmbeddedAsync(
        bool listTemplate,
        IReadOnlyList<TemplateHeaderColumn> columns,
        CancellationToken cancellationToken = default)
    {
        // A null or empty column list returns null, so the caller gets no template rather than an
        // unmodified one.
        if (columns == null || columns.Count <= 0)
            return null;

        // listTemplate true selects the list-only generic file. Otherwise the list/detail file is
        // used.
        var baseFile = listTemplate ? GenericEntityListTemplateFileName : GenericEntityTemplateFileName;
        var baseBytes = await TryLoadEmbeddedTemplateByFileNameAsync(baseFile, cancellationToken).ConfigureAwait(false);
        if (baseBytes == null || baseBytes.Length == 0)
            return null;

        // If no bracket-token header row is found, the base template bytes come back unchanged.
        return RewriteTemplateHeaderRows(baseBytes, columns);
    }

    /// <summary>
    /// Insert or update <c>sys_Report</c> (<c>FileReport</c> = <c>EntityKey.xlsx</c>) with the given binary content.
    /// </summary>
    public async Task<byte[]> SaveEntityXlsxTemplateAsync(string entityKey, byte[] fileContent, string? updatedBy = null, CancellationToken cancellationToken = default)
    {
        // The content checks run before the key check and before connecting, so a non-xlsx file
        // throws InvalidOperationException even when the key is also blank.
        ArgumentNullException.ThrowIfNull(fileContent);
        if (fileContent.Length == 0)
            throw new ArgumentException("File is empty.", nameof(fileContent));

        ValidateIsXlsxWorkbook(fileContent);

        var loai = (entityKey ?? "").Trim();
        if (string.IsNullOrEmpty(loai))
            throw new ArgumentException("Entity key is required.", nameof(entityKey));

        var fileReport = loai + ".xlsx";

        // Lowercase hex of the SHA-256 digest, always 64 characters.
        var hash = Convert.ToHexStringLower(SHA256.HashData(fileContent));
        // For key "Item" the stored title is "Item (Excel)".
        var title = loai + " (Excel)";

        await using var conn = _appDb.CreateConnection("sysReportExcelTemplateSave");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Only the lowest-ID match is considered. Any other rows with the same key and file name
        // are left as they are.
        var existing = await QueryEntityXlsxRowAsync(conn, loai, fileReport, cancellationToken).ConfigureAwait(false);

        // A missing row, or one whose ID is not positive, leads to an insert.
        if (existing is { ID: > 0 })
        {
            // LoaiBaoCao and FileReport are rewritten too. A row found as "ITEM.XLSX" is stored
            // back as "Item.xlsx" when the caller passes "Item".
            const string updateSql = """
                                     UPDATE dbo.sys_Report
                                     SET LoaiBaoCao = @LoaiBaoCao,
                                         FileReport = @FileReport,
                                         TenReport_V = @TenReport_V,
                                         FileContent = @FileContent,
                                         Hash = @Hash,
                                         UpdatedTime = GETDATE(),
                                         UpdatedBy = @UpdatedBy,
                                         UpdatedAgent = @UpdatedAgent
                                     WHERE ID = @ID
                                     """;

            // A null updatedBy is stored as an empty string.
            await conn.ExecuteAsync(new CommandDefinition(updateSql, new
            {
                existing.ID,
                LoaiBaoCao = loai,
                FileReport = fileReport,
                TenReport_V = title,
                FileContent = fileContent,
                Hash = hash,
                UpdatedBy = updatedBy ?? "",
                UpdatedAgent
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);

            _log.LogInformation("Updated Excel template sys_Report ID={Id} for LoaiBaoCao={Loai}, FileReport={File}", existing.ID, loai, fileReport);
        }
        else
        {
            // OUTPUT INSERTED.ID returns the new identity through ExecuteScalarAsync. It is used
            // only for the log line.
            const string insertSql = """
                                     INSERT INTO dbo.sys_Report (LoaiBaoCao, FileReport, TenReport_V, FileContent, Hash, UpdatedTime, UpdatedBy, UpdatedAgent)
                                     OUTPUT INSERTED.ID
                                     VALUES (@LoaiBaoCao, @FileReport, @TenReport_V, @FileContent, @Hash, GETDATE(), @UpdatedBy, @UpdatedAgent)
                                     """;

            var newId = await conn.ExecuteScalarAsync<long>(new CommandDefinition(insertSql, new
            {
                LoaiBaoCao = loai,
                FileReport = fileReport,
                TenReport_V = title,
                FileContent = fileContent,
                Hash = hash,
                UpdatedBy = updatedBy ?? "",
                UpdatedAgent
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);

            _log.LogInformation("Inserted Excel template sys_Report ID={Id} for LoaiBaoCao={Loai}, FileReport={File}", newId, loai, fileReport);
        }

        // Returns the same array the caller passed in, so GetOrSeed hands back the embedded bytes
        // it just stored.
        return fileContent;
    }

    /// <summary>
    /// Returns template bytes from <c>dbo.sys_Report</c>; if missing, loads embedded resource and inserts a row.
    /// </summary>
    public async Task<byte[]> GetOrSeedEntityXlsxTemplateAsync(string entityKey, string? updatedBy = null, CancellationToken cancellationToken = default)
    {
        var loai = (entityKey ?? "").Trim();
        if (string.IsNullOrEmpty(loai))
            throw new ArgumentException("Entity key is required.", nameof(entityKey));

        var fileReport = loai + ".xlsx";

        await using var conn = _appDb.CreateConnection("sysReportExcelTemplate");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        var row = await QueryEntityXlsxRowAsync(conn, loai, fileReport, cancellationToken).ConfigureAwait(false);

        // An existing non-empty template is returned as is. Nothing is validated or written.
        if (row?.FileContent is { Length: > 0 })
            return row.FileContent;

        // A key ending in "_List", such as "Item_List", seeds from EntityKey_List.xlsx. Any other
        // key uses EntityKey.xlsx.
        var genericTemplateFileName = ResolveGenericTemplateFileName(loai);
        var embedded = await TryLoadEmbeddedTemplateByFileNameAsync(genericTemplateFileName, cancellationToken).ConfigureAwait(false);

        if (embedded == null || embedded.Length == 0)
        {
            // A missing generic resource is an error here, unlike the Try* loaders, which return
            // null.
            throw new InvalidOperationException(
                $"Embedded resource '{genericTemplateFileName}' was not found or is empty.");
        }

        // The save opens a second connection while this one is still open, and repeats the lookup
        // before inserting.
        return await SaveEntityXlsxTemplateAsync(loai, embedded, updatedBy, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Rows in <c>sys_Report</c> that use .xlsx (for UI list), for a given entity code.</summary>
    public async Task<IReadOnlyList<SysReportSummary>> ListExcelRowsAsync(string loaiBaoCao, CancellationToken cancellationToken = default)
    {
        var loai = (loaiBaoCao ?? "").Trim();
        if (string.IsNullOrEmpty(loai))
            return [];

        // Any failure, including cancellation, is logged and turned into an empty list, so callers
        // cannot tell an error apart from no rows.
        try
        {
            await using var conn = _appDb.CreateConnection("sysReportExcelTemplateList");
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            // Rows come back in STT order, with ID breaking ties.
            const string sql = """
                               SELECT ID, FileReport, TenReport_V, Hash, UpdatedTime
                               FROM dbo.sys_Report
                               WHERE LoaiBaoCao = @LoaiBaoCao
                                 AND LOWER(FileReport) LIKE '%.xlsx'
                               ORDER BY STT, ID
                               """;

            var rows = await conn.QueryAsync<SysReportSummary>(
                new CommandDefinition(sql, new { LoaiBaoCao = loai }, cancellationToken: cancellationToken)).ConfigureAwait(false);

            return rows.ToList();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to list Excel sys_Report rows for {LoaiBaoCao}", loai);
            return [];
        }
    }

    /// <summary>
    /// Parses the bytes with ClosedXML and reads the sheet count. Any exception is rewrapped, with
    /// the original kept as the inner exception.
    /// </summary>
    private static void ValidateIsXlsxWorkbook(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            using var wb = new XLWorkbook(ms);
            _ = wb.Worksheets.Count;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("The file is not a valid Excel workbook (.xlsx).", ex);
        }
    }

    /// <summary>
    /// TOP 1 with ORDER BY ID makes duplicate matches resolve to the lowest ID every time.
    /// </summary>
    private const string SelectEntityXlsxSql = """
        SELECT TOP 1 ID, FileContent
        FROM dbo.sys_Report
        WHERE LOWER(LoaiBaoCao) = LOWER(@LoaiBaoCao)
          AND LOWER(FileReport) = LOWER(@FileReport)
        ORDER BY ID
        """;

    private static Task<SysReportIdContent?> QueryEntityXlsxRowAsync(IDbConnection conn, string loaiBaoCao, string fileReport, CancellationToken cancellationToken)
    {
        return conn.QueryFirstOrDefaultAsync<SysReportIdContent>(
            new CommandDefinition(SelectEntityXlsxSql, new { LoaiBaoCao = loaiBaoCao, FileReport = fileReport }, cancellationToken: cancellationToken));
    }

    private static string ResolveGenericTemplateFileName(string entityKey)
    {
        // List-screen keys should reuse the generic list-only template.
        return entityKey.EndsWith("_List", StringComparison.OrdinalIgnoreCase)
            ? GenericEntityListTemplateFileName
            : GenericEntityTemplateFileName;
    }

    /// <summary>
    /// Same prefix and suffix matching as TryLoadEmbeddedEntityXlsxTemplateAsync, applied to a file
    /// name rather than an entity key.
    /// </summary>
    private static async Task<byte[]?> TryLoadEmbeddedTemplateByFileNameAsync(string? fileName, CancellationToken cancellationToken)
    {
        var name = (fileName ?? "").Trim();
        if (string.IsNullOrEmpty(name))
            return null;

        var asm = typeof(SysReportExcelTemplateService).Assembly;
        var resourceName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.StartsWith("Resources.templates.", StringComparison.Ordinal)
                                 && n.EndsWith(name, StringComparison.OrdinalIgnoreCase));
        if (resourceName == null)
            return null;

        await using var stream = asm.GetManifestResourceStream(resourceName);
        if (stream == null)
            return null;

        await using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, cancellationToken).ConfigureAwait(false);
        return ms.ToArray();
    }

    /// <summary>
    /// Works only on the first worksheet. It picks the bottom header row of bracket tokens, writes
    /// the caller's columns into it and into the row directly above, and saves a new workbook. When
    /// there is no sheet, no used range or no usable column, the input bytes are returned
    /// unchanged.
    /// </summary>
    private static byte[] RewriteTemplateHeaderRows(byte[] templateBytes, IReadOnlyList<TemplateHeaderColumn> columns)
    {
        using var input = new MemoryStream(templateBytes);
        using var workbook = new XLWorkbook(input);
        var ws = workbook.Worksheets.FirstOrDefault();
        if (ws == null)
            return templateBytes;

        // RangeUsed is null for a blank sheet, so there is nothing to rewrite.
        var used = ws.RangeUsed();
        if (used == null)
            return templateBytes;

        var firstRow = used.FirstRow().RowNumber();
        var lastRow = used.LastRow().RowNumber();
        var firstCol = used.FirstColumn().ColumnNumber();
        var lastCol = used.LastColumn().ColumnNumber();

        // Find bottom header row = the row with the most full bracket tokens, e.g. [ItemKey] or [item.ItemKey].
        var bottomHeaderRow = -1;
        // Each cell holding a bracket token is recorded with its column number and whether it is
        // the STT token.
        var bottomHeaderColumns = new List<(int Col, bool IsStt)>();
        for (var r = firstRow; r <= lastRow; r++)
        {
            var rowCols = new List<(int Col, bool IsStt)>();
            for (var c = firstCol; c <= lastCol; c++)
            {
                var raw = ws.Cell(r, c).GetString().Trim();
                if (TryExtractBracketToken(raw, out var token))
                    rowCols.Add((c, IsSttToken(token)));
            }
            if (rowCols.Count == 0)
                continue;

            // A later row replaces the current best if it has more tokens. On a tie, it replaces
            // the best only when the row has an STT token and the best has none. Example: row 3
            // "[Code][Name]" loses to row 5 "[STT][Code]", and both lose to a row with three
            // tokens.
            if (bottomHeaderColumns.Count > 0 &&
                rowCols.Count <= bottomHeaderColumns.Count &&
                (rowCols.Count != bottomHeaderColumns.Count || !rowCols.Any(x => x.IsStt) || !bottomHeaderColumns.All(x => !x.IsStt)))
            {
                continue;
            }

            bottomHeaderColumns = rowCols;
            bottomHeaderRow = r;
        }

        // bottomHeaderRow stays -1 only when no cell in the used range holds a bracket token.
        if (bottomHeaderRow <= 0 || bottomHeaderColumns.Count == 0)
            return templateBytes;

        // Columns with blank names are dropped before the template cells are assigned.
        var normalizedColumns = columns
            .Where(c => !string.IsNullOrWhiteSpace(c.ColumnName))
            .ToList();
        if (normalizedColumns.Count == 0)
            return templateBytes;

        // The caption row is the row just above the token row, unless the token row is the first
        // used row. For used rows 2–10 with tokens on row 4, captions go on row 3. With tokens on
        // row 2, only the tokens are rewritten.
        var topHeaderRow = bottomHeaderRow > firstRow ? bottomHeaderRow - 1 : -1;
        var dataIdx = 0;

        // Cells are filled left to right. STT cells keep the STT token and use up no caller
        // column. Example: template cells [STT][A][B][C] with columns X and Y become [STT][X][Y],
        // and the fourth cell is cleared. Caller columns beyond the template cells are dropped.
        foreach (var (col, isStt) in bottomHeaderColumns.OrderBy(x => x.Col))
        {
            if (isStt)
            {
                // A prefixed STT token such as "[detail.STT]" is normalized to "[STT]".
                ws.Cell(bottomHeaderRow, col).Value = "[STT]";
                if (topHeaderRow > 0)
                    ws.Cell(topHeaderRow, col).Value = "STT";

                continue;
            }

            if (dataIdx >= normalizedColumns.Count)
            {
                // Only the contents are cleared, so cell formatting is kept.
                ws.Cell(bottomHeaderRow, col).Clear(XLClearOptions.Contents);
                if (topHeaderRow > 0)
                    ws.Cell(topHeaderRow, col).Clear(XLClearOptions.Contents);
                continue;
            }

            var column = normalizedColumns[dataIdx++];
            ws.Cell(bottomHeaderRow, col).Value = "[" + column.ColumnName.Trim() + "]";
            if (topHeaderRow > 0)
            {
                // A blank HeaderTitle falls back to the trimmed ColumnName.
                ws.Cell(topHeaderRow, col).Value = string.IsNullOrWhiteSpace(column.HeaderTitle)
                    ? column.ColumnName.Trim()
                    : column.HeaderTitle.Trim();
            }
        }

        // The edited workbook is saved as a new byte array, and the input array is left untouched.
        using var ms = new MemoryStream();
        workbook.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// The trimmed text must be wrapped in brackets with non-blank content. "[ Name ]" gives
    /// "Name", while "[]", "[ ]" and "Total [x]" are rejected.
    /// </summary>
    private static bool TryExtractBracketToken(string raw, out string token)
    {
        token = "";
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        var s = raw.Trim();
        if (s.Length < 2 || s[0] != '[' || s[^1] != ']')
            return false;
        token = s[1..^1].Trim();
        return token.Length > 0;
    }

    /// <summary>
    /// "STT", "detail.stt" and "d.STT" count as STT tokens. "item.STT" does not, because only the
    /// "detail." and "d." prefixes are removed.
    /// </summary>
    private static bool IsSttToken(string token)
    {
        var t = token.Trim();
        if (t.StartsWith("detail.", StringComparison.OrdinalIgnoreCase))
            t = t["detail.".Length..];
        else if (t.StartsWith("d.", StringComparison.OrdinalIgnoreCase))
            t = t["d.".Length..];
        return string.Equals(t, "STT", StringComparison.OrdinalIgnoreCase);
    }
}
