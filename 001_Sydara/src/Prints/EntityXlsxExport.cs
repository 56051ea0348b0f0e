/*
 * Exports entity rows to .xlsx bytes with ClosedXML in one of two ways: a plain grid whose first
 * row holds [ColumnName] headers, or a filled user template. The template path scans the used
 * range for the row that best matches schema columns, STT serial tokens and img: picture tokens.
 * It writes data starting on that row itself, inserting rows and cloning a template row's style
 * and merges for the extra records. Both paths turn text into typed cells through SetCell, by
 * column data type, and both freeze row 1.
 */
using System.Linq;
using System.IO;
using Sydara.Schema;

namespace Sydara.Prints;

/// <summary>
/// Excel model aligned with <see cref="EntitySchema"/> / DataGrid: first row <c>[ColumnName]</c> headers in schema order,
/// then one row per record. Numeric types use numeric cells; date types use DateTime; empty values are blank.
/// </summary>
public static class EntityXlsxExport
{
    /// <summary>
    /// Name written by the grid export and looked up first when opening a template.
    /// </summary>
    public const string SheetName = "Sheet1";

    /// <summary>
    /// <c>[ColumnName]</c> header row in schema order, plus one row per record when supplied
    /// (values formatted by column type).
    /// </summary>
    public static byte[] BuildFormGridXlsx(
        EntitySchema schema,
        IReadOnlyList<EntityRow>? dataRows = null)
    {
        // Form columns fix both the header order and the cell order of every data row.
        var cols = schema.GetFormColumns().ToList();
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.Worksheets.Add(SheetName);

        for (var c = 0; c < cols.Count; c++)
        {
            // Row 1 holds placeholders such as [Price], the same bracketed form the template scan
            // recognizes.
            ws.Cell(1, c + 1).Value = $"[{cols[c].Name}]";
        }

        // Null or empty dataRows produce a workbook with only the header row.
        if (dataRows is { Count: > 0 })
        {
            var r = 2;
            foreach (var row in dataRows)
            {
                for (var c = 0; c < cols.Count; c++)
                {
                    var col = cols[c];
                    // An empty value reaches SetCell as an empty string, which leaves the cell
                    // blank.
                    var raw = row.GetValue(col.Name, "");
                    SetCell(ws.Cell(r, c + 1), raw, col);
                }

                r++;
            }
        }

        ws.SheetView.FreezeRows(1);

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Fill a user-provided .xlsx template using schema columns mapped from header cells:
    /// the row with the best set of matching header cells is used as the column header row;
    /// one output row per <paramref name="dataRows"/> is filled starting at that row.
    /// If <paramref name="templateBytes"/> is empty, falls back to <see cref="BuildFormGridXlsx"/>.
    /// 
    /// Clears leftover template contents in the mapped columns from that row down so exports do not carry instructional
    /// spreadsheet text into application data imports.
    /// </summary>
    public static byte[] BuildFromTemplateXlsx(
        EntitySchema schema,
        IReadOnlyList<EntityRow> dataRows,
        byte[] templateBytes,
        IPdfImagePathResolver? imagePathResolver = null)
    {
        // Only an empty template selects the plain grid; any other bytes must open as a workbook.
        if (templateBytes.Length == 0)
            return BuildFormGridXlsx(schema, dataRows);

        var cols = schema.GetFormColumns().ToList();
        // Header lookup ignores case, so [price] matches a column named Price. Column names must
        // also differ beyond case, because ToDictionary throws on duplicate keys.
        var byName = cols.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

        using var templateStream = new MemoryStream(templateBytes);
        using var wb = new ClosedXML.Excel.XLWorkbook(templateStream);
        if (!wb.TryGetWorksheet(SheetName, out var ws))
        {
            // Accept arbitrary template names by falling back to first worksheet.
            ws = wb.Worksheets.FirstOrDefault() ?? wb.Worksheets.Add(SheetName);
        }

        // RangeUsed is null for a sheet with no content, including a sheet just added above.
        var used = ws.RangeUsed();
        if (used is null)
        {
            throw new InvalidOperationException("Template is empty. Add header placeholders like [ColumnName].");
        }

        var firstRow = used.FirstRow().RowNumber();
        var lastRow = used.LastRow().RowNumber();
        var firstCol = used.FirstColumn().ColumnNumber();
        var lastCol = used.LastColumn().ColumnNumber();

        var headerRow = -1;
        var headerItems = new List<(int ColIndex, EntityColumn Column, bool IsSttRow, bool IsImageColumn)>();
        // Scores start at -1, so the first scanned row always becomes the candidate even with
        // nothing recognized. The count check after the scan then rejects a template where no row
        // matched.
        var headerSelectionBestMatched = -1;
        var headerSelectionBestBracketed = -1;
        var headerSelectionBestWidth = -1;

        for (var r = firstRow; r <= lastRow; r++)
        {
            var rowItems = new List<(int ColIndex, EntityColumn Column, bool IsSttRow, bool IsImageColumn)>();
            var rowMatched = 0;
            var rowBracketed = 0;
            for (var c = firstCol; c <= lastCol; c++)
            {
                var rawText = ws.Cell(r, c).GetString();
                var normalized = NormalizeHeader(rawText);
                if (normalized.Length == 0)
                    continue;

                // An [img:Photo] header maps to column Photo as a picture column; any other text
                // is looked up as it stands.
                var isImageColumn = TryParseImageHeader(normalized, out var nameForLookup);
                if (!isImageColumn)
                    nameForLookup = normalized;

                // STT cells become serial-number columns. They count as recognized and as
                // bracketed, but not as matched schema columns.
                if (IsSttToken(nameForLookup))
                {
                    rowItems.Add((c, (EntityColumn?)null, IsSttRow: true, IsImageColumn: false));
                    if (IsBracketToken(rawText))
                        rowBracketed++;
                    continue;
                }

                // Unknown header text is skipped, so labels or instructions in a row do not
                // disqualify it.
                if (!byName.TryGetValue(nameForLookup, out var col))
                    continue;

                rowItems.Add((c, col, IsSttRow: false, isImageColumn));
                rowMatched++;
                if (IsBracketToken(rawText))
                    rowBracketed++;
            }

            // Prefer more recognized cells, then more bracketed headers, then more matched schema columns.
            var isBetter = rowItems.Count != headerSelectionBestMatched
                ? rowItems.Count > headerSelectionBestMatched
                : rowBracketed != headerSelectionBestBracketed
                    ? rowBracketed > headerSelectionBestBracketed
                    : rowMatched > headerSelectionBestWidth;

            // Only a strictly better score replaces the choice, so on a full tie the upper row
            // wins. Example: row 1 'Name | Code' and row 3 '[Name] | [Code]' both have 2 items,
            // and row 3 wins with 2 bracketed cells against 0.
            if (isBetter)
            {
                headerItems = rowItems;
                headerRow = r;
                headerSelectionBestMatched = rowItems.Count;
                headerSelectionBestBracketed = rowBracketed;
                headerSelectionBestWidth = rowMatched;
            }
        }

        // Throws when even the best row recognized no cell.
        if (headerItems.Count == 0 || headerRow <= 0)
        {
            throw new InvalidOperationException("Template has no matching headers. Use [ColumnName] (or plain ColumnName) in one header row.");
        }

        // Data starts on the header row itself, so the first record overwrites the placeholders.
        var templateDataRow = headerRow;
        var startRow = templateDataRow;
        var cloneSourceRow = templateDataRow;
        var usedLast = ws.LastRowUsed()?.RowNumber() ?? startRow;
        // Style is taken from the row just below the header when it lies inside the used area,
        // otherwise from the header row.
        if (startRow + 1 <= usedLast)
            cloneSourceRow = startRow + 1;

        if (dataRows.Count > 1)
        {
            // Example: header at row 3, 4 records, row 4 in use. Three rows are inserted as rows 4
            // to 6, the old row 4 moves to row 7, and rows 4 to 6 take its style.
            ws.Row(startRow).InsertRowsBelow(dataRows.Count - 1);
            // The row below the header has moved down past the inserted rows.
            if (cloneSourceRow > startRow)
                cloneSourceRow += dataRows.Count - 1;
            // Reapply style so appended lines keep borders and fill.
            for (var br = startRow + 1; br <= startRow + dataRows.Count - 1; br++)
                CloneTemplateRowStyle(ws, cloneSourceRow, br, firstCol, lastCol);
        }

        // Wipe leftover template instructions / sample text in the mapped columns.
        var lastExisting = ws.LastRowUsed()?.RowNumber() ?? startRow;
        // Clearing runs from the header row to the last used row after insertion, and only in
        // mapped columns, including STT, so text in other columns survives. With no records, this
        // leaves the mapped columns empty from the header row down.
        if (lastExisting >= startRow)
        {
            foreach (var item in headerItems)
            {
                var cIdx = item.ColIndex;
                if (item.IsImageColumn)
                {
                    // Pictures anchored in image-column cells are removed separately from the cell
                    // contents.
                    for (var pr = startRow; pr <= lastExisting; pr++)
                        ExcelTemplatePictureHelper.RemovePicturesAnchoredToCell(ws, ws.Cell(pr, cIdx));
                }
                ws.Range(startRow, cIdx, lastExisting, cIdx).Clear(ClosedXML.Excel.XLClearOptions.Contents);
            }
        }

        for (var i = 0; i < dataRows.Count; i++)
        {
            var row = dataRows[i];
            var r = startRow + i;
            // STT numbering counts exported records from 1, independent of any value in the data.
            var displaySo = i + 1;
            foreach (var item in headerItems)
            {
                var c = item.ColIndex;
                var col = item.Column;
                if (item.IsSttRow)
                {
                    ws.Cell(r, c).Value = displaySo;
                    continue;
                }

                ClosedXML.Excel.IXLCell target = ws.Cell(r, c);
                if (item.IsImageColumn && col is not null)
                {
                    // Image fields go through CellImageBytes, so blobs, data URLs, resolver paths
                    // and long Base64 strings can all become pictures. When nothing resolves or
                    // the picture is not added, the field's text is written instead.
                    var png = CellImageBytes.TryResolve(row, col.Name, imagePathResolver);
                    if (png is { Length: > 0 } &&
                        ExcelTemplatePictureHelper.TryAddPictureToCell(ws, target, png, 110, 82))
                        continue;

                    var raw = row.GetValue(col.Name, "");
                    SetCell(target, raw, col);
                    continue;
                }

                // Every non-STT item was added together with a schema column, so col is non-null
                // here.
                var text = row.GetValue(col!.Name, "");
                SetCell(target, text, col);
            }
        }

        // Row 1 is frozen on whatever row the header was found.
        ws.SheetView.FreezeRows(1);
        using var outMs = new MemoryStream();
        wb.SaveAs(outMs);
        return outMs.ToArray();
    }

    /// <summary>
    /// Copies row height, row style and cell formats within firstCol..lastCol from one row to
    /// another, then clears the copied contents so only formatting remains.
    /// </summary>
    private static void CloneTemplateRowStyle(
        ClosedXML.Excel.IXLWorksheet ws,
        int templateDataRow,
        int targetRow,
        int firstCol,
        int lastCol)
    {
        var h = ws.Row(templateDataRow);
        var newRow = ws.Row(targetRow);
        if (h.Height > 0)
            newRow.Height = h.Height;
        newRow.Style = h.Style;
        var src = ws.Range(templateDataRow, firstCol, templateDataRow, lastCol);
        var dst = ws.Range(targetRow, firstCol, targetRow, lastCol);
        src.CopyTo(dst);
        dst.Clear(ClosedXML.Excel.XLClearOptions.Contents);
        // Only merges that start and end on the source row are recreated, clipped to the column
        // span. Example: a B:E merge with span C..F becomes C:E on the target row.
        foreach (var m in ws.MergedRanges.Where(m =>
                     m.FirstRow().RowNumber() == templateDataRow && m.LastRow().RowNumber() == templateDataRow).ToList())
        {
            var first = m.FirstColumn().ColumnNumber();
            var last = m.LastColumn().ColumnNumber();
            if (last < firstCol || first > lastCol)
                continue;
            var a = Math.Max(firstCol, first);
            var b = Math.Min(lastCol, last);
            ws.Range(targetRow, a, targetRow, b).Merge();
        }
    }

    private static string NormalizeHeader(string raw)
    {
        // '[ Price ]' becomes 'Price'. '[]' becomes empty and is skipped by the caller, and
        // unbracketed text is only trimmed.
        var t = raw.Trim();
        if (t.Length >= 2 && t[0] == '[' && t[^1] == ']')
        {
            return t[1..^1].Trim();
        }
        return t;
    }

    /// <summary><c>[img:Column]</c> → inner name <c>Column</c> (after bracket strip). Returns false when the header is not an <c>img:</c> token or names no column.</summary>
    private static bool TryParseImageHeader(string normalized, out string columnName)
    {
        columnName = "";
        if (!normalized.StartsWith("img:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 'img: Photo' yields 'Photo'. A bare 'img:' returns false, and the caller then looks up
        // the literal text.
        columnName = normalized[4..].Trim();
        return columnName.Length > 0;
    }

    private static bool IsSttToken(string token)
    {
        return string.Equals(token.Trim(), "STT", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBracketToken(string raw)
    {
        // Checks the raw cell text, so '[Price]' counts as bracketed while 'Price' does not.
        var t = raw.Trim();
        return t.Length >= 2 && t[0] == '[' && t[^1] == ']';
    }

    private static void SetCell(ClosedXML.Excel.IXLCell cell, string raw, EntityColumn col)
    {
        // Blank values clear the cell, so template leftovers never stay beside exported data.
        if (string.IsNullOrWhiteSpace(raw))
        {
            cell.Clear(ClosedXML.Excel.XLClearOptions.Contents);
            return;
        }

        // Data-type names match ignoring case and surrounding spaces.
        var t = col.DataType.Trim().ToLowerInvariant();
        if (t is "bool" or "boolean" or "toggle" or "onoff" or "switch")
        {
            // bool.TryParse accepts 'true' and 'false' in any case. The extra tokens below are
            // compared case-sensitively, so 'Yes' stays text.
            if (bool.TryParse(raw, out var b))
            {
                cell.Value = b;
                return;
            }
            var s = raw.Trim();
            if (s is "1" or "yes" or "y" or "có" or "x")
            {
                cell.Value = true;
                return;
            }
            if (s is "0" or "no" or "n" or "không")
            {
                cell.Value = false;
                return;
            }
            cell.Value = raw;
            return;
        }

        if (t is "int" or "smallint" or "tinyint" or "long" or "bigint")
        {
            // Integer style with the invariant culture allows a sign and surrounding spaces but no
            // group separators, so '1,000' stays text.
            if (long.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var lv))
            {
                cell.Value = lv;
                return;
            }
            cell.Value = raw;
            return;
        }

        if (t is "float" or "money" or "decimal" or "numeric" or "real" or "double" or "smallmoney")
        {
            // Float style accepts a decimal point and an exponent, so '1.5e3' stores 1500, but
            // rejects thousands separators.
            if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dv))
            {
                cell.Value = dv;
                return;
            }
            cell.Value = raw;
            return;
        }

        if (t is "datetime" or "date" or "time")
        {
            // RoundtripKind keeps the Kind that a trailing Z or offset implies; unparsable text is
            // stored as a string.
            if (DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            {
                cell.Value = dt;
                // Only 'date' gets a date-only format; 'datetime' and 'time' both show date and
                // time.
                cell.Style.DateFormat.Format = t == "date" ? "yyyy-mm-dd" : "yyyy-mm-dd hh:mm:ss";
                return;
            }
            cell.Value = raw;
            return;
        }

        // Any other data type is written as plain text.
        cell.Value = raw;
    }
}
