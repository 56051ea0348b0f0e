/*
 * Fills an Excel workbook template with one master record, optional detail records and company
 * values, and returns the result as xlsx bytes. All three public entry points end in one core
 * routine. That routine loads the template, builds case-insensitive column maps and then runs the
 * master, detail and company passes on each worksheet, in that order. Each pass scans the used
 * range and treats a cell's whole trimmed text as a token, and the token's prefix decides which
 * pass claims it. The detail pass expands the row holding the most detail tokens into one row per
 * record, and every value is converted by its column's DataType before it is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Sydara.Schema;
using ClosedXML.Excel;

namespace Sydara.Prints;

/// <summary>
/// Điền placeholder Excel: master [tên_cột], [master.], [m.] · chi tiết [detail.], [d.], không cặp = chi tiết · STT/[detail.STT] = thứ tự dòng (1..n) chỉ cột chi tiết ·
/// [c.], [company.] = cấu hình công ty (Blazor editor gửi qua body) · [img:] hoặc [img:master.] / [img:detail.] = ảnh từ cột path.
/// </summary>
public static class MasterDetailTemplateXlsxExport
{
    /// <summary>
    /// Has no columns, so in a master-only export the detail map stays empty and only STT tokens
    /// can mark a detail row; those cells are cleared and no rows are inserted, because the record
    /// list is empty.
    /// </summary>
    private static readonly EntitySchema EmptyDetailSchema = new()
    {
        EntityKey = "__MasterOnlyExportDetail",
        TableName = "__MasterOnlyExportDetail",
        PrimaryKey = "ID",
        Columns = new List<EntityColumn>()
    };

    /// <summary>
    /// Fills only master and company tokens; detail tokens other than STT find no column and stay
    /// as written.
    /// </summary>
    public static byte[] BuildFromTemplateMasterOnly(
        byte[] templateBytes,
        EntitySchema masterSchema,
        EntityRow masterRow,
        IReadOnlyDictionary<string, string>? companyValues = null,
        IPdfImagePathResolver? imagePathResolver = null)
    {
        return BuildFromTemplateCore(templateBytes, masterSchema, masterRow, EmptyDetailSchema, Array.Empty<EntityRow>(),
            companyValues, imagePathResolver);
    }

    public static byte[] BuildFromTemplateMasterWithDetail(
        byte[] templateBytes,
        EntitySchema masterSchema,
        EntityRow masterRow,
        EntitySchema detailSchema,
        IReadOnlyList<EntityRow> detailRows,
        IReadOnlyDictionary<string, string>? companyValues = null,
        IPdfImagePathResolver? imagePathResolver = null)
    {
        return BuildFromTemplateCore(templateBytes, masterSchema, masterRow, detailSchema, detailRows,
            companyValues, imagePathResolver);
    }

    /// <inheritdoc cref="BuildFromTemplateMasterWithDetail" />
    public static byte[] BuildFromTemplate(
        byte[] templateBytes,
        EntitySchema masterSchema,
        EntityRow masterRow,
        EntitySchema detailSchema,
        IReadOnlyList<EntityRow> detailRows,
        IReadOnlyDictionary<string, string>? companyValues = null,
        IPdfImagePathResolver? imagePathResolver = null)
    {
        return BuildFromTemplateMasterWithDetail(templateBytes, masterSchema, masterRow, detailSchema, detailRows,
            companyValues, imagePathResolver);
    }

    private static byte[] BuildFromTemplateCore(
        byte[] templateBytes,
        EntitySchema masterSchema,
        EntityRow masterRow,
        EntitySchema detailSchema,
        IReadOnlyList<EntityRow> detailRows,
        IReadOnlyDictionary<string, string>? companyValues,
        IPdfImagePathResolver? imagePathResolver)
    {
        using var inStream = new MemoryStream(templateBytes);
        using var wb = new XLWorkbook(inStream);
        // Wrapping masterRow in a one-element list lets the same map builder add any extra keys
        // the master row carries.
        var masterCols = BuildColumnMap(masterSchema.Columns, [masterRow]);
        var detailCols = BuildColumnMap(detailSchema.Columns, detailRows);
        // A null dictionary becomes an empty one, which makes the company pass return at once.
        var company = companyValues ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Order matters here. An unprefixed token that names a master column is filled by the
        // master pass, so the detail pass claims unprefixed tokens only when the master map lacks
        // them. The company pass then runs on whatever text the first two passes left.
        foreach (var ws in wb.Worksheets)
        {
            FillMasterPlaceholders(ws, masterCols, masterRow, imagePathResolver);
            FillDetailRows(ws, detailCols, detailRows, imagePathResolver);
            FillCompanyPlaceholders(ws, company);
        }

        using var outStream = new MemoryStream();
        wb.SaveAs(outStream);
        return outStream.ToArray();
    }

    /// <summary>
    /// Keys the schema columns by name, ignoring case, so two schema names that differ only in case
    /// make ToDictionary throw. It then adds every non-blank row key the schema lacks as a string
    /// column with a text editor. Example: schema {Code} with row keys {code, Note} gives Code from
    /// the schema and Note as a string column.
    /// </summary>
    private static Dictionary<string, EntityColumn> BuildColumnMap(
        IReadOnlyList<EntityColumn> schemaColumns,
        IReadOnlyList<EntityRow> currentRows)
    {
        var map = schemaColumns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var row in currentRows)
            foreach (var key in row.Keys)
                if (!string.IsNullOrWhiteSpace(key) && !map.ContainsKey(key))
                    map[key] = new EntityColumn { Name = key, DataType = "string", Editor = "text" };
        return map;
    }

    private static void FillCompanyPlaceholders(IXLWorksheet ws, IReadOnlyDictionary<string, string> companyValues)
    {
        if (companyValues.Count == 0) return;
        var used = ws.RangeUsed();
        if (used == null) return;
        var fr = used.FirstRow().RowNumber();
        var lr = used.LastRow().RowNumber();
        var fc = used.FirstColumn().ColumnNumber();
        var lc = used.LastColumn().ColumnNumber();
        for (var rowNum = fr; rowNum <= lr; rowNum++)
        {
            for (var colNum = fc; colNum <= lc; colNum++)
            {
                var cell = ws.Cell(rowNum, colNum);
                var raw = cell.GetString().Trim();
                if (!TryGetPlaceholderName(raw, out var inner)) continue;
                // Tokens with a master or detail prefix, and names missing from the dictionary,
                // are left untouched.
                if (!TryResolveCompanyValue(inner, companyValues, out var val)) continue;
                // A blank value clears the cell's contents but keeps its formatting instead of
                // writing whitespace.
                if (string.IsNullOrWhiteSpace(val)) cell.Clear(XLClearOptions.Contents);
                else cell.Value = val;
            }
        }
    }

    private static void FillMasterPlaceholders(
        IXLWorksheet ws,
        IReadOnlyDictionary<string, EntityColumn> masterCols,
        EntityRow masterRow,
        IPdfImagePathResolver? imagePathResolver)
    {
        var used = ws.RangeUsed();
        if (used == null) return;
        var firstRow = used.FirstRow().RowNumber();
        var lastRow = used.LastRow().RowNumber();
        var firstCol = used.FirstColumn().ColumnNumber();
        var lastCol = used.LastColumn().ColumnNumber();

        for (var rowNum = firstRow; rowNum <= lastRow; rowNum++)
        {
            for (var colNum = firstCol; colNum <= lastCol; colNum++)
            {
                var cell = ws.Cell(rowNum, colNum);
                var raw = cell.GetString().Trim();
                // Any non-blank cell counts as a token, bracketed or not, so plain text equal to a
                // master column name is replaced too.
                if (!TryGetPlaceholderName(raw, out var inner)) continue;
                // Example: [img:m.Photo] yields the token m.Photo, which resolves to column Photo
                // of the master row.
                if (TryGetImagePlaceholder(inner, out var imgToken))
                {
                    if (TryResolveMasterColumn(imgToken, masterCols, out var innerName, out var col))
                    {
                        var bytes = CellImageBytes.TryResolve(masterRow, innerName, imagePathResolver);
                        // When no non-empty bytes come back, or the picture helper reports
                        // failure, SetCell writes the column's raw value instead.
                        if (bytes is { Length: > 0 } &&
                            ExcelTemplatePictureHelper.TryAddPictureToCell(ws, cell, bytes, 110, 82))
                            continue;
                        SetCell(cell, masterRow.GetValue(innerName, ""), col);
                    }
                    // An image token that is not a master column stays as it is, so the detail
                    // pass can still claim it.
                    continue;
                }
                if (!TryResolveMasterColumn(inner, masterCols, out var colName, out var col2)) continue;
                var value = masterRow.GetValue(colName, "");
                SetCell(cell, value, col2);
            }
        }
    }

    private static void FillDetailRows(IXLWorksheet ws,
        IReadOnlyDictionary<string, EntityColumn> detailCols,
        IReadOnlyList<EntityRow> detailRows,
        IPdfImagePathResolver? imagePathResolver)
    {
        var used = ws.RangeUsed();
        if (used == null) return;
        var firstRow = used.FirstRow().RowNumber();
        var lastRow = used.LastRow().RowNumber();
        var firstCol = used.FirstColumn().ColumnNumber();
        var lastCol = used.LastColumn().ColumnNumber();

        // Tim dong chua so [detail.xxx] lon nhat
        var detailRowNum = -1;
        // One entry per token cell: the sheet column, the data column name, the column metadata
        // (null for STT), and flags for STT and image cells.
        var templateColumns = new List<(int col, string name, EntityColumn? cMeta, bool isStt, bool isImage)>();

        for (var rowNum = firstRow; rowNum <= lastRow; rowNum++)
        {
            var cols = new List<(int col, string name, EntityColumn? cMeta, bool isStt, bool isImage)>();
            for (var colNum = firstCol; colNum <= lastCol; colNum++)
            {
                var cell = ws.Cell(rowNum, colNum);
                var raw = cell.GetString().Trim();
                if (!TryGetPlaceholderName(raw, out var inner)) continue;
                if (TryGetImagePlaceholder(inner, out var imgToken))
                {
                    // An image token naming STT is never treated as a detail column.
                    if (!IsSttToken(imgToken) &&
                        TryResolveDetailColumn(imgToken, detailCols, out var innerName, out var col))
                        cols.Add((colNum, innerName, col, false, true));
                    continue;
                }
                // STT is recognised without a map lookup, so it marks a detail row even when the
                // detail schema has no columns.
                if (IsSttToken(inner))
                {
                    cols.Add((colNum, "STT", null, true, false));
                    continue;
                }
                if (!TryResolveDetailColumn(inner, detailCols, out var cn, out var c)) continue;
                cols.Add((colNum, cn, c, false, false));
            }
            // The comparison is strictly greater, so on a tie the upper row wins: if rows 5 and 9
            // each hold three tokens, row 5 is chosen.
            if (cols.Count > templateColumns.Count)
            {
                templateColumns = cols;
                detailRowNum = rowNum;
            }
        }

        // Worksheet rows start at 1, so this returns only when no row held a detail token.
        if (detailRowNum <= 0 || templateColumns.Count == 0) return;

        // Xóa dòng mẫu (giữ style cho dòng đầu tiên)
        var placeholderRow = detailRowNum;

        // Token cells in the template row are cleared first, and pictures anchored to image cells
        // are removed, so no token survives when the record list is empty.
        foreach (var (col, _, _, isStt, isImage) in templateColumns)
        {
            var c = ws.Cell(placeholderRow, col);
            if (isImage)
                ExcelTemplatePictureHelper.RemovePicturesAnchoredToCell(ws, c);
            c.Clear(XLClearOptions.Contents);
        }

        if (detailRows.Count == 0) return;

        // Insert thêm dòng cho dữ liệu mới (tận dụng style dòng mẫu)
        if (detailRows.Count > 1)
            ws.Row(placeholderRow + 1).InsertRowsAbove(detailRows.Count - 1);

        // The insertion just above adds one row fewer than the record count, directly under the
        // template row. With 4 records and template row 7, rows 8 to 10 are new and whatever was
        // on row 8 moves to row 11.
        var curRow = placeholderRow;
        foreach (var row in detailRows)
        {
            // The first record reuses the template row; each later row copies the template row's
            // height and the cell styles across the whole used column range.
            if (curRow > placeholderRow)
                CloneTemplateRowStyle(ws, placeholderRow, curRow, firstCol, lastCol);
            // Numbering is 1-based within the block: template row 7 gives 1, row 8 gives 2.
            var sttValue = curRow - placeholderRow + 1;

            foreach (var (col, name, cm, isStt, isImage) in templateColumns)
            {
                if (isStt)
                {
                    ws.Cell(curRow, col).Value = sttValue;
                    continue;
                }
                var cell = ws.Cell(curRow, col);
                if (isImage)
                {
                    var bytes = CellImageBytes.TryResolve(row, name, imagePathResolver);
                    if (bytes is { Length: > 0 } &&
                        ExcelTemplatePictureHelper.TryAddPictureToCell(ws, cell, bytes, 110, 82))
                        continue;
                    var imgDataRaw = row.GetValue(name, "");
                    SetCell(cell, imgDataRaw, cm!);
                    continue;
                }
                var dataRaw = row.GetValue(name, "");
                SetCell(cell, dataRaw, cm!);
            }
            curRow++;
        }
    }

    // -- helpers ---------------------------------------------------------

    private static bool TryGetPlaceholderName(string raw, out string name)
    {
        // Strips one pair of surrounding brackets and trims, so brackets are optional. Examples:
        // "[ m.Code ]" gives "m.Code", "Code" gives "Code", and "[]" and "[  ]" return false.
        name = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var t = raw.Trim();
        if (t.Length >= 2 && t[0] == '[' && t[^1] == ']')
            t = t[1..^1].Trim();
        if (t.Length == 0) return false;
        name = t;
        return true;
    }

    private static bool TryGetImagePlaceholder(string name, out string innerToken)
    {
        // Needs the case-insensitive prefix "img:" followed by a non-empty rest: "IMG: d.Photo"
        // gives "d.Photo", while "img:" alone returns false.
        innerToken = "";
        var n = name.Trim();
        if (!n.StartsWith("img:", StringComparison.OrdinalIgnoreCase)) return false;
        innerToken = n[4..].Trim();
        return innerToken.Length > 0;
    }

    /// <summary>
    /// Tra cot master: <c>[ten_cot]</c>, <c>[master.ten_cot]</c>, <c>[m.ten_cot]</c> (khong danh chung voi detail).
    /// </summary>
    private static bool TryResolveMasterColumn(string token,
        IReadOnlyDictionary<string, EntityColumn> cols, out string colName, out EntityColumn col)
    {
        // Detail prefixes are refused outright; a master. or m. prefix is removed once and the
        // rest is looked up as is, so an unprefixed name matches whenever the master map has it.
        colName = "";
        col = null!;
        var t = token.Trim();
        if (t.StartsWith("detail.", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("d.", StringComparison.OrdinalIgnoreCase))
            return false;
        if (t.StartsWith("master.", StringComparison.OrdinalIgnoreCase))
            t = t["master.".Length..];
        else if (t.StartsWith("m.", StringComparison.OrdinalIgnoreCase))
            t = t["m.".Length..];
        if (!cols.TryGetValue(t, out var c)) return false;
        colName = t;
        col = c;
        return true;
    }

    /// <summary>
    /// Tra cot chi tiet: <c>[ten_cot]</c> (khong co tien to master), <c>[detail.ten_cot]</c>, <c>[d.ten_cot]</c>.
    /// </summary>
    private static bool TryResolveDetailColumn(string token,
        IReadOnlyDictionary<string, EntityColumn> cols, out string colName, out EntityColumn col)
    {
        // Mirrors the master lookup: master prefixes are refused, and a detail. or d. prefix is
        // removed before the map lookup.
        colName = "";
        col = null!;
        var t = token.Trim();
        if (t.StartsWith("master.", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("m.", StringComparison.OrdinalIgnoreCase))
            return false;
        if (t.StartsWith("detail.", StringComparison.OrdinalIgnoreCase))
            t = t["detail.".Length..];
        else if (t.StartsWith("d.", StringComparison.OrdinalIgnoreCase))
            t = t["d.".Length..];
        if (!cols.TryGetValue(t, out var c)) return false;
        colName = t;
        col = c;
        return true;
    }

    /// <summary>Ten cau hinh hoac <c>company.ten</c> / <c>c.ten</c>.</summary>
    private static bool TryResolveCompanyValue(string token, IReadOnlyDictionary<string, string> companyValues, out string value)
    {
        // Master and detail prefixes are refused, and a company. or c. prefix is removed. Case
        // sensitivity of the final lookup follows the dictionary's comparer, which ignores case
        // when the core routine had to create the dictionary.
        value = "";
        var t = token.Trim();
        if (t.StartsWith("master.", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("m.", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("detail.", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("d.", StringComparison.OrdinalIgnoreCase))
            return false;
        if (t.StartsWith("company.", StringComparison.OrdinalIgnoreCase))
            t = t["company.".Length..];
        else if (t.StartsWith("c.", StringComparison.OrdinalIgnoreCase))
            t = t["c.".Length..];
        if (!companyValues.TryGetValue(t, out var v)) return false;
        value = v;
        return true;
    }

    private static bool IsSttToken(string token)
    {
        // "STT", "detail.STT" and "d.stt" match; "m.STT" and "img:STT" do not.
        var t = token.Trim();
        if (t.StartsWith("detail.", StringComparison.OrdinalIgnoreCase))
            t = t["detail.".Length..];
        else if (t.StartsWith("d.", StringComparison.OrdinalIgnoreCase))
            t = t["d.".Length..];
        return string.Equals(t, "STT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies only row height and cell style; values and merged ranges are not touched.
    /// </summary>
    private static void CloneTemplateRowStyle(IXLWorksheet ws, int templateDataRow, int targetRow, int firstCol, int lastCol)
    {
        // Copy row height from template row
        if (ws.Row(templateDataRow).Height > 0)
            ws.Row(targetRow).Height = ws.Row(templateDataRow).Height;

        for (var ci = firstCol; ci <= lastCol; ci++)
        {
            var src = ws.Cell(templateDataRow, ci);
            var dst = ws.Cell(targetRow, ci);
            dst.Style = src.Style;
        }
    }

    /// <summary>
    /// Blank input clears the cell. Otherwise the lower-cased DataType chooses a parse under the
    /// invariant culture, and any failed parse stores the raw text.
    /// </summary>
    private static void SetCell(IXLCell cell, string raw, EntityColumn col)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            cell.Clear(XLClearOptions.Contents);
            return;
        }

        var dt = col.DataType.Trim().ToLowerInvariant();

        // bool.TryParse accepts only true or false, in any letter case, so "1" is stored as text.
        if (dt is "bool" or "boolean" or "toggle" or "onoff" or "switch")
        {
            if (bool.TryParse(raw, out var b)) cell.Value = b;
            else cell.Value = raw;
            return;
        }
        if (dt is "int" or "smallint" or "tinyint" or "long" or "bigint")
        {
            // Example: "1,234" fails because NumberStyles.Integer allows no group separator, so
            // the cell gets the text "1,234".
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) cell.Value = n;
            else cell.Value = raw;
            return;
        }
        if (dt is "decimal" or "numeric" or "float" or "double" or "real" or "money" or "smallmoney")
        {
            // Decimal and money values are written as double; "3,5" fails under the invariant
            // culture and stays text.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) cell.Value = d;
            else cell.Value = raw;
            return;
        }
        if (dt is "datetime" or "date" or "time")
        {
            // With RoundtripKind, an ISO string ending in Z parses as a UTC DateTime.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt2)) cell.Value = dt2;
            else cell.Value = raw;
            return;
        }
        cell.Value = raw;
    }
}
