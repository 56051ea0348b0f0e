/*
 * Keeps PDF templates in two case-insensitive in-memory caches, one filled once from embedded JSON
 * resources at construction and one filled from dbo.sys_Report rows. Lookups check the database
 * cache first, so a loaded or saved row hides the embedded template with the same key. Saving
 * writes UTF-8 JSON with a SHA-256 hex hash, either updating by ID, updating a row that matches
 * LoaiBaoCao and FileReport, or inserting one, and then caches the saved object. Cloning reads a
 * source row, copies it and saves it under a new key. The delete methods remove rows and can evict
 * one cache entry.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Prints;

public sealed class PdfTemplateProvider
{
    /// <summary>
    /// Shared by every parse, save and deep copy. Case-insensitive names let stored JSON use any
    /// casing. Null properties are left out when writing, so the stored bytes and hash cover only
    /// properties that are set.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Resource names containing this text are treated as templates, and the text after it becomes
    /// the entity key.
    /// </summary>
    private const string EmbeddedMarker = "Config.schemas.pdfTemplates";
    /// <summary>
    /// Clone source used by CreateFromClonedSysReportAsync when the caller gives no source group or
    /// file name.
    /// </summary>
    private const string DefaultCloneSourceLoaiBaoCao = "HoaDonBan";
    private const string DefaultCloneSourceFileReport = "hoadonban.json";

    /// <summary>
    /// Matches both columns ignoring case. When several rows match, TOP 1 with ORDER BY ID takes
    /// the lowest ID.
    /// </summary>
    private const string SelectSysReportContentByLoaiAndFileSql =
        """
        SELECT TOP 1 FileContent
        FROM dbo.sys_Report
        WHERE LOWER(LoaiBaoCao) = LOWER(@LoaiBaoCao)
          AND LOWER(FileReport) = LOWER(@FileReport)
        ORDER BY ID
        """;

    private readonly ILogger<PdfTemplateProvider> _log;
    private readonly AppDatabase _appDb;
    /// <summary>
    /// Read and set only under _gate, so the embedded resources are parsed at most once per
    /// instance.
    /// </summary>
    private bool _embeddedLoaded;
    private readonly ConcurrentDictionary<string, PdfTemplate> _embeddedCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Written by LoadFromDatabaseAsync, LoadByIdAsync and SaveAsync, and it takes precedence over
    /// _embeddedCache for the same key.
    /// </summary>
    private readonly ConcurrentDictionary<string, PdfTemplate> _dbCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public PdfTemplateProvider(ILogger<PdfTemplateProvider> log, AppDatabase appDb)
    {
        _log = log;
        _appDb = appDb;
        // Embedded templates are therefore available before any database load has run.
        LoadEmbedded();
    }

    /// <summary>
    /// Static and cache-free, so it only parses. Missing Sections or Margins are filled so callers
    /// can iterate them, and DbId is forced to 0 so a later SaveAsync looks the row up by group and
    /// file name instead of overwriting a row by ID.
    /// </summary>
    public static bool TryDeserializeFromJson(string json, out PdfTemplate? template, out string? errorMessage)
    {
        template = null;
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            errorMessage = "JSON is empty.";
            return false;
        }

        try
        {
            template = JsonSerializer.Deserialize<PdfTemplate>(json, JsonOpts);
            if (template == null)
            {
                errorMessage = "Deserialization returned null.";
                return false;
            }

            template.Sections ??= [];
            template.Margins ??= new PdfMargins();
            template.DbId = 0;
            return true;
        }
        catch (Exception ex)
        {
            // Any parse exception is reported through errorMessage instead of being thrown.
            errorMessage = ex.Message;
            return false;
        }
    }

    public static string SerializeToJson(PdfTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        return JsonSerializer.Serialize(template, JsonOpts);
    }

    /// <summary>
    /// Returns a copy so that edits in the caller never change the cached instance. Null means
    /// neither cache has the key.
    /// </summary>
    public PdfTemplate? Get(string entityKey)
    {
        if (_dbCache.TryGetValue(entityKey, out var db))
            return DeepCopy(db);
        if (_embeddedCache.TryGetValue(entityKey, out var embedded))
            return DeepCopy(embedded);
        return null;
    }

    /// <summary>Returns cached template without deep-copy (for rendering only).</summary>
    public PdfTemplate? GetCached(string entityKey)
    {
        // Hands out the shared cached object, so any change a caller makes is seen by every later
        // Get and GetCached.
        if (_dbCache.TryGetValue(entityKey, out var db))
            return db;
        return _embeddedCache.TryGetValue(entityKey, out var embedded) ? embedded : null;
    }

    /// <summary>
    /// Union of both caches' keys. A key present in both appears once, and the order of the list is
    /// not defined.
    /// </summary>
    public IReadOnlyList<string> GetAllKeys()
    {
        var keys = new HashSet<string>(_embeddedCache.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var k in _dbCache.Keys)
            keys.Add(k);
        return keys.ToList();
    }

    /// <summary>
    /// Only uses sys_Report rows where FileReport is a PDF template (typically *.json).
    /// Rows whose name ends with .pdf are static reports for other flows and must never be returned to Blazor as the UI template.
    /// </summary>
    public async Task LoadFromDatabaseAsync(string loaiBaoCao, string entityKey)
    {
        try
        {
            using var conn = _appDb.CreateConnection("pdfTemplateLoad");
            await conn.OpenAsync();
            const string sql =
                """
                SELECT ID, LoaiBaoCao, FileReport, TenReport_V, FileContent, Hash
                FROM dbo.sys_Report
                WHERE LoaiBaoCao = @LoaiBaoCao
                ORDER BY STT, ID
                """;
            // Rows come in STT, ID order, and every accepted row overwrites _dbCache[entityKey].
            // If rows 5 and 9 both qualify and 9 sorts later, 9's template is the one left cached.
            var rows = await conn.QueryAsync<SysReportRow>(sql, new { LoaiBaoCao = loaiBaoCao });
            foreach (var row in rows)
            {
                var content = row.FileContent;
                if (content == null || content.Length == 0) continue;
                // A row is skipped unless its name ends in .json or its bytes begin with a JSON
                // object.
                if (!IsPdfTemplateSysReportRow(row.FileReport, row.FileContent))
                    continue;
                try
                {
                    var json = Encoding.UTF8.GetString(content);
                    var tpl = JsonSerializer.Deserialize<PdfTemplate>(json, JsonOpts);
                    if (tpl == null) continue;

                    // Values from the row replace whatever the JSON carried for key, ID, file name
                    // and title.
                    tpl.EntityKey = entityKey;
                    tpl.DbId = row.ID;
                    tpl.FileReport = row.FileReport;
                    tpl.Title = row.TenReport_V;
                    _dbCache[entityKey] = tpl;
                }
                catch (Exception jex)
                {
                    // A bad row is only logged and the loop moves on to the next row.
                    _log.LogWarning(jex, "Failed to deserialize sys_Report ID {Id}", row.ID);
                }
            }
        }
        catch (Exception ex)
        {
            // Connection or query failures are logged and swallowed, and the entries already in
            // the cache stay as they were.
            _log.LogError(ex, "Failed to load PDF templates from sys_Report for {LoaiBaoCao}", loaiBaoCao);
        }
    }

    /// <summary>
    /// When no embedded template exists for a module, create a new sys_Report row for the tab (FileReport = tab.json),
    /// cloned from HoaDonBan / hoadonban.json. Does not modify the source row.
    /// </summary>
    public async Task<bool> CreateFromClonedSysReportAsync(
        string targetLoaiBaoCao,
        string targetEntityKey,
        string? sourceLoaiBaoCao = null,
        string? sourceFileReport = null,
        string? userName = null,
        CancellationToken cancellationToken = default)
    {
        // Null or blank targets return false before any database work is done.
        var targetLoai = (targetLoaiBaoCao ?? "").Trim();
        var targetKey = (targetEntityKey ?? "").Trim();
        if (targetLoai.Length == 0 || targetKey.Length == 0)
            return false;
        // If any template, from the database or embedded, already exists for the key, nothing is
        // written and the method reports success.
        if (GetCached(targetKey) != null)
            return true;

        var srcLoai = string.IsNullOrWhiteSpace(sourceLoaiBaoCao) ? DefaultCloneSourceLoaiBaoCao : sourceLoaiBaoCao.Trim();
        var srcFile = string.IsNullOrWhiteSpace(sourceFileReport) ? DefaultCloneSourceFileReport : sourceFileReport.Trim();

        byte[]? fileBytes;
        await using (var conn = _appDb.CreateConnection("pdfTemplateCloneSource"))
        {
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            var cmd = new CommandDefinition(SelectSysReportContentByLoaiAndFileSql, new
            {
                LoaiBaoCao = srcLoai,
                FileReport = srcFile
            }, cancellationToken: cancellationToken);
            // Yields null when no row matches, which is handled by the empty check below.
            fileBytes = await conn.QueryFirstOrDefaultAsync<byte[]>(cmd).ConfigureAwait(false);
        }

        if (fileBytes == null || fileBytes.Length == 0)
        {
            _log.LogWarning("Cannot clone PDF template: no sys_Report row for LoaiBaoCao={Loai}, FileReport={File}",
                srcLoai, srcFile);
            return false;
        }

        PdfTemplate? source;
        try
        {
            source = JsonSerializer.Deserialize<PdfTemplate>(Encoding.UTF8.GetString(fileBytes), JsonOpts);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to deserialize clone source PDF template");
            return false;
        }

        if (source == null)
            return false;

        // A null copy also ends the method with false.
        var template = DeepCopy(source);
        if (template == null)
            return false;

        // A DbId of 0 sends SaveAsync down the lookup-or-insert path. For a target key "Abc",
        // FileReport becomes "Abc.json" and the title becomes "Abc", so later loads accept the row
        // by its extension.
        template.DbId = 0;
        template.EntityKey = targetKey;
        template.FileReport = targetKey + ".json";
        template.Title = targetKey;

        // Exceptions from SaveAsync are not caught here and reach the caller.
        await SaveAsync(template, targetLoai, userName).ConfigureAwait(false);
        return true;
    }

    /// <summary>Persists the template to sys_Report as JSON (UTF-8 without BOM).</summary>
    public async Task SaveAsync(PdfTemplate template, string loaiBaoCao, string? userName = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        if (string.IsNullOrWhiteSpace(template.EntityKey))
            throw new ArgumentException("EntityKey is required.");

        // Encoding.UTF8.GetBytes writes no BOM. The hash is the lowercase hex SHA-256 of exactly
        // these stored bytes, 64 characters long.
        var json = JsonSerializer.Serialize(template, JsonOpts);
        var bytes = Encoding.UTF8.GetBytes(json);
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
        // A missing file name or title defaults from EntityKey, for example "Abc" gives "Abc.json"
        // and "Abc".
        var fileReport = template.FileReport ?? template.EntityKey + ".json";
        var title = template.Title ?? template.EntityKey;

        using var conn = _appDb.CreateConnection("pdfTemplateSave");
        await conn.OpenAsync();

        // A positive DbId updates that row by ID only, leaving its LoaiBaoCao and FileReport
        // columns untouched.
        if (template.DbId > 0)
        {
            await conn.ExecuteAsync("""
                UPDATE dbo.sys_Report
                SET TenReport_V = @TenReport_V,
                    FileContent  = @FileContent,
                    Hash         = @Hash,
                    UpdatedTime  = GETDATE(),
                    UpdatedBy    = @UpdatedBy,
                    UpdatedAgent = @UpdatedAgent
                WHERE ID = @ID
                """,
                new
                {
                    ID = template.DbId,
                    TenReport_V = title,
                    FileContent = bytes,
                    Hash = hash,
                    UpdatedBy = userName ?? "",
                    UpdatedAgent = "Sydara.PdfTemplateDesigner"
                });
        }
        else
        {
            // Uses the same case-insensitive match as the clone query, so re-saving a template
            // with DbId 0 reuses the existing row instead of inserting a duplicate.
            var existingId = await conn.ExecuteScalarAsync<long?>("""
                SELECT TOP 1 ID
                FROM dbo.sys_Report
                WHERE LOWER(LoaiBaoCao) = LOWER(@LoaiBaoCao)
                  AND LOWER(FileReport) = LOWER(@FileReport)
                ORDER BY ID
                """,
                new { LoaiBaoCao = loaiBaoCao, FileReport = fileReport });

            if (existingId is > 0)
            {
                await conn.ExecuteAsync("""
                    UPDATE dbo.sys_Report
                    SET TenReport_V = @TenReport_V,
                        FileContent  = @FileContent,
                        Hash         = @Hash,
                        UpdatedTime  = GETDATE(),
                        UpdatedBy    = @UpdatedBy,
                        UpdatedAgent = @UpdatedAgent
                    WHERE ID = @ID
                    """,
                    new
                    {
                        ID = existingId.Value,
                        TenReport_V = title,
                        FileContent = bytes,
                        Hash = hash,
                        UpdatedBy = userName ?? "",
                        UpdatedAgent = "Sydara.PdfTemplateDesigner"
                    });
                // Adopting the found ID sends later saves of this object down the update-by-ID
                // path.
                template.DbId = existingId.Value;
            }
            else
            {
                // OUTPUT INSERTED.ID returns the new key in the same round trip as the insert.
                var id = await conn.ExecuteScalarAsync<long>("""
                    INSERT INTO dbo.sys_Report (LoaiBaoCao, FileReport, TenReport_V, FileContent, Hash, UpdatedTime, UpdatedBy, UpdatedAgent)
                    OUTPUT INSERTED.ID
                    VALUES (@LoaiBaoCao, @FileReport, @TenReport_V, @FileContent, @Hash, GETDATE(), @UpdatedBy, @UpdatedAgent)
                    """,
                    new
                    {
                        LoaiBaoCao = loaiBaoCao,
                        FileReport = fileReport,
                        TenReport_V = title,
                        FileContent = bytes,
                        Hash = hash,
                        UpdatedBy = userName ?? "",
                        UpdatedAgent = "Sydara.PdfTemplateDesigner"
                    });
                template.DbId = id;
            }
        }

        // The caller's own object is cached, not a copy, so the caller's later edits to it show
        // through GetCached.
        template.FileReport = fileReport;
        template.Title = title;
        _dbCache[template.EntityKey] = template;
        _log.LogInformation("Saved PDF template for {EntityKey} to sys_Report (ID={Id})", template.EntityKey, template.DbId);
    }

    /// <summary>Load one JSON sys_Report row by primary key and register it under the target tab key.</summary>
    public async Task<PdfTemplate?> LoadByIdAsync(long id, string entityKey)
    {
        try
        {
            using var conn = _appDb.CreateConnection("pdfTemplateLoadById");
            await conn.OpenAsync();
            const string sql =
                """
                SELECT ID, LoaiBaoCao, FileReport, TenReport_V, FileContent, Hash
                FROM dbo.sys_Report
                WHERE ID = @ID
                """;
            var row = await conn.QueryFirstOrDefaultAsync<SysReportRow>(sql, new { ID = id });
            var content = row?.FileContent;
            // A missing row and empty content both end here, because row?.FileContent is null when
            // there is no row.
            if (content == null || content.Length == 0) return null;
            // Reaching this point means content is non-null, so row cannot be null.
            if (!IsPdfTemplateSysReportRow(row!.FileReport, row.FileContent))
            {
                _log.LogWarning("sys_Report ID {Id} is not a PDF template JSON row (FileReport={FileReport}); skipping load.", id, row.FileReport);
                return null;
            }

            var json = Encoding.UTF8.GetString(content);
            var tpl = JsonSerializer.Deserialize<PdfTemplate>(json, JsonOpts);
            if (tpl == null) return null;

            tpl.EntityKey = entityKey;
            tpl.DbId = row.ID;
            tpl.FileReport = row.FileReport;
            tpl.Title = row.TenReport_V;
            // The cache keeps this instance and the caller gets a copy of it.
            _dbCache[entityKey] = tpl;
            return DeepCopy(tpl);
        }
        catch (Exception ex)
        {
            // All failures, including a bad parse, are logged and turned into a null result.
            _log.LogError(ex, "Failed to load sys_Report ID {Id}", id);
            return null;
        }
    }

    /// <summary>
    /// Trims the key and ignores a blank one. Only the database entry is removed, so Get falls back
    /// to an embedded template for that key if one exists.
    /// </summary>
    public void InvalidateDbCache(string entityKey)
    {
        var key = (entityKey ?? "").Trim();
        if (key.Length == 0)
            return;
        _dbCache.TryRemove(key, out _);
    }

    /// <summary>Removes one PDF JSON row from sys_Report (FileReport should end with .json).</summary>
    public async Task<bool> DeleteByIdAsync(long id, string? invalidateEntityKeyCache = null, CancellationToken cancellationToken = default)
    {
        // Non-positive IDs return false without opening a connection.
        if (id <= 0)
            return false;
        await using var conn = _appDb.CreateConnection("pdfTemplateDeleteById");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql =
            """
            DELETE FROM dbo.sys_Report
            WHERE ID = @ID
            """;
        var cmd = new CommandDefinition(sql, new { ID = id }, cancellationToken: cancellationToken);
        var n = await conn.ExecuteAsync(cmd).ConfigureAwait(false);
        // Evicts the given key only when a row was actually deleted. The cached template under
        // that key is not checked against the deleted ID.
        if (n > 0 && !string.IsNullOrWhiteSpace(invalidateEntityKeyCache))
            InvalidateDbCache(invalidateEntityKeyCache);
        if (n > 0)
            _log.LogInformation("Deleted sys_Report ID={Id}", id);
        return n > 0;
    }

    /// <summary>Removes all custom PDF template rows (FileReport ends with .json) for a report group, e.g. clears cloned HoaDonBan tabs.</summary>
    public async Task<int> DeleteAllPdfJsonRowsAsync(string loaiBaoCao, string? invalidateEntityKeyCache = null, CancellationToken cancellationToken = default)
    {
        var loai = (loaiBaoCao ?? "").Trim();
        if (loai.Length == 0)
            return 0;

        await using var conn = _appDb.CreateConnection("pdfTemplateDeleteAllJson");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Deletes by group together with a FileReport that ends in .json ignoring case. Rows with
        // a NULL FileReport do not match the LIKE and are left in place.
        const string sql =
            """
            DELETE FROM dbo.sys_Report
            WHERE LoaiBaoCao = @LoaiBaoCao
              AND LOWER(FileReport) LIKE '%.json'
            """;
        var cmd = new CommandDefinition(sql, new { LoaiBaoCao = loai }, cancellationToken: cancellationToken);
        var n = await conn.ExecuteAsync(cmd).ConfigureAwait(false);
        // The cache is evicted and the deletion logged only when at least one row was removed.
        if (n > 0)
        {
            if (!string.IsNullOrWhiteSpace(invalidateEntityKeyCache))
                InvalidateDbCache(invalidateEntityKeyCache);
            _log.LogInformation("Deleted {Count} PDF JSON sys_Report row(s) for LoaiBaoCao={Loai}", n, loai);
        }
        return n;
    }

    public async Task<IReadOnlyList<SysReportSummary>> ListSavedAsync(string loaiBaoCao)
    {
        try
        {
            using var conn = _appDb.CreateConnection("pdfTemplateList");
            await conn.OpenAsync();
            // Lists every row in the group, JSON or not, in the same STT, ID order that the load
            // uses.
            const string sql =
                """
                SELECT ID, FileReport, TenReport_V, Hash, UpdatedTime
                FROM dbo.sys_Report
                WHERE LoaiBaoCao = @LoaiBaoCao
                ORDER BY STT, ID
                """;
            return (await conn.QueryAsync<SysReportSummary>(sql, new { LoaiBaoCao = loaiBaoCao })).ToList();
        }
        catch (Exception ex)
        {
            // Failures give an empty list instead of throwing.
            _log.LogError(ex, "Failed to list sys_Report for {LoaiBaoCao}", loaiBaoCao);
            return [];
        }
    }

    /// <summary>
    /// Prefer FileReport extension (.json vs .pdf). If the name is missing or unknown, sniff UTF-8 for leading JSON object
    /// so dynamic tab clones still match until the designer name pass fills sys_Report.
    /// </summary>
    private static bool IsPdfTemplateSysReportRow(string? fileReport, byte[]? fileContent)
    {
        // A .json name is accepted at once. Any other name, including .pdf or none at all, is
        // accepted only if the content check passes.
        if (fileReport is { Length: > 0 } fr)
        {
            if (fr.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // A null array converts to an empty span, which gives false.
        return LooksLikeUtf8JsonObject(fileContent);
    }

    /// <summary>True if UTF-8 text starts with '{' after optional BOM/whitespace (PdfTemplate JSON document root).</summary>
    private static bool LooksLikeUtf8JsonObject(ReadOnlySpan<byte> utf8)
    {
        var i = 0;
        // Skips a UTF-8 byte order mark, EF BB BF, if it is present.
        if (utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF)
            i = 3;
        // Skips spaces and control bytes. For the bytes EF BB BF 0A 7B, i ends at 4 and the result
        // is true.
        while (i < utf8.Length && utf8[i] <= 32)
            i++;
        return i < utf8.Length && utf8[i] == (byte)'{';
    }

    private void LoadEmbedded()
    {
        lock (_gate)
        {
            // Guards against parsing twice if the method is ever called again.
            if (_embeddedLoaded) return;
            var asm = typeof(PdfTemplateProvider).Assembly;
            var names = asm.GetManifestResourceNames();
            foreach (var name in names)
            {
                if (!name.Contains(EmbeddedMarker, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    using var stream = asm.GetManifestResourceStream(name);
                    if (stream == null) continue;
                    using var reader = new StreamReader(stream);
                    var json = reader.ReadToEnd();
                    var tpl = JsonSerializer.Deserialize<PdfTemplate>(json, JsonOpts);
                    if (tpl == null) continue;

                    // A resource whose name leaves an empty key after the marker is skipped.
                    var key = ExtractKeyFromResourceName(name);
                    if (string.IsNullOrEmpty(key)) continue;
                    tpl.EntityKey = key;
                    // TryAdd keeps the first resource when two resolve to the same key ignoring
                    // case.
                    _embeddedCache.TryAdd(key, tpl);
                }
                catch (Exception ex)
                {
                    // One bad resource is logged without stopping the others from loading.
                    _log.LogError(ex, "Failed to load embedded PDF template {Name}", name);
                }
            }
            _embeddedLoaded = true;
        }
    }

    /// <summary>
    /// Extracts the entity key from an embedded resource name like
    /// "Config.schemas.pdfTemplates.BangBaoGiaBan.json" → "BangBaoGiaBan".
    /// </summary>
    private static string ExtractKeyFromResourceName(string resourceName)
    {
        // Takes "Sydara.Config.schemas.pdfTemplates.Abc.json", skips past the marker and the dot
        // to get "Abc.json", then drops the last five characters to give "Abc". A name that ends
        // right at the marker gives "".
        var idx = resourceName.IndexOf(EmbeddedMarker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return "";
        var after = idx + EmbeddedMarker.Length;
        if (after < resourceName.Length && resourceName[after] == '.') after++;
        var file = resourceName[after..];
        if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            file = file[..^5];
        return file;
    }

    /// <summary>
    /// Copies by serializing to JSON and parsing it back with JsonOpts, so only properties the
    /// serializer writes and reads survive the copy.
    /// </summary>
    private static PdfTemplate? DeepCopy(PdfTemplate src)
    {
        var json = JsonSerializer.Serialize(src, JsonOpts);
        return JsonSerializer.Deserialize<PdfTemplate>(json, JsonOpts);
    }
}

/// <summary>
/// Dapper fills these properties by matching column names from the sys_Report queries.
/// </summary>
internal sealed class SysReportRow
{
    public long ID { get; set; }
    public string? LoaiBaoCao { get; set; }
    public string? FileReport { get; set; }
    public string? TenReport_V { get; set; }
    public byte[]? FileContent { get; set; }
    public string? Hash { get; set; }
}

/// <summary>
/// Returned by ListSavedAsync for each row, without the file content.
/// </summary>
public sealed class SysReportSummary
{
    public long ID { get; set; }
    public string? FileReport { get; set; }
    public string? TenReport_V { get; set; }
    public string? Hash { get; set; }
    public DateTime? UpdatedTime { get; set; }
}
