/*
 * Fills the first worksheet of an .xlsx template from a list of string dictionaries, one
 * dictionary per output row. Row 3 of the template holds the header keys. These are matched
 * case-insensitively against the union of all dictionary keys, and STT columns always match. Rows
 * are inserted below row 3 so there is one sheet row per dictionary, styled after the row beneath
 * row 3. The matched columns are cleared, each cell is then written as text or as a date, and it
 * can get an http(s) link from a parallel list. The workbook is saved to a new byte array.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Sydara.Prints;

/// <summary>
/// Fills SurveyReport-style templates: <b>header keys live on row 3</b> (Google Forms export). Data is written in <b>columns as declared</b>,
/// starting at row 3, replacing the variable row. <c>STT</c> is 1..n. Columns whose header repeats a key (e.g. three <c>hoTen</c>) each get the value.
/// </summary>
public static class SurveyDictionaryTemplateXlsxExport {
    /// <summary>
    /// Row 3 is both where header keys are read and the first data row, so the first dictionary's
    /// values overwrite the header keys.
    /// </summary>
    private const int TemplateVariableRow = 3;

    /// <summary>
    /// Only a whole value such as 05-03-2024 matches; matching values are stored as text and never
    /// go through date parsing.
    /// </summary>
    private static readonly Regex ShortDayMonthYear = new(@"^\d{2}-\d{2}-\d{4}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Anchored only at the start, so both 2024-03-05 and 2024-03-05T10:00Z match.
    /// </summary>
    private static readonly Regex IsoDatePrefix = new(@"^\d{4}-\d{2}-\d{2}", RegexOptions.CultureInvariant);

    public static byte[] Build(
        byte[] templateBytes,
        IReadOnlyList<IReadOnlyDictionary<string, string>> dataRows
    ) {
        return Build(templateBytes, dataRows, null);
    }

    /// <summary>
    /// When <paramref name="cellHyperlinksPerRow"/> is not null, a cell becomes an <see cref="XLHyperlink"/> if the link row holds
    /// an absolute http(s) URL under the same column key.
    /// </summary>
    public static byte[] Build(
        byte[] templateBytes,
        IReadOnlyList<IReadOnlyDictionary<string, string>> dataRows,
        IReadOnlyList<IReadOnlyDictionary<string, string>>? cellHyperlinksPerRow
    ) {
        if (templateBytes.Length == 0) {
            throw new InvalidOperationException("Template is empty.");
        }

        if (dataRows.Count == 0) {
            throw new InvalidOperationException("No rows to export.");
        }

        // Link dictionaries pair with data dictionaries by index, so the counts must be equal.
        if (cellHyperlinksPerRow != null && cellHyperlinksPerRow.Count != dataRows.Count) {
            throw new ArgumentException("Hyperlink row count must match data row count.", nameof(cellHyperlinksPerRow));
        }

        // A column is mapped if any row has its key; rows lacking that key get an empty cell
        // there.
        var allKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in dataRows) {
            foreach (var k in row.Keys) {
                allKeys.Add(k);
            }
        }

        using var input = new MemoryStream(templateBytes);
        using var wb = new XLWorkbook(input);
        var ws = wb.Worksheets.FirstOrDefault()
            ?? throw new InvalidOperationException("Workbook has no worksheets.");

        var used = ws.RangeUsed();
        if (used == null) {
            throw new InvalidOperationException("Template worksheet is empty.");
        }

        // Only header cells inside the used range's columns are scanned, and the same span bounds
        // style cloning.
        var c0 = used.FirstColumn().ColumnNumber();
        var cMax = used.LastColumn().ColumnNumber();
        var colKeys = BuildHeaderMapForRow(ws, TemplateVariableRow, c0, cMax, allKeys);
        if (colKeys.Count == 0) {
            throw new InvalidOperationException(
                "Row 3 of the template has no column keys that match the export (e.g. CreatedAt, hoTen, hinhAnh:Open). Place variable names on row 3 as in SurveyReport.xlsx.");
        }

        const int firstDataRow = TemplateVariableRow;
        var styleSource = firstDataRow;
        var maxRow = firstDataRow;
        var usedLast = ws.LastRowUsed();
        if (usedLast != null) {
            maxRow = usedLast.RowNumber();
        }

        if (maxRow >= firstDataRow) {
            // Styles come from row 4 when the sheet reaches past row 3, otherwise from row 3
            // itself; with last used row 5, styleSource is 4.
            styleSource = maxRow >= firstDataRow + 1 ? firstDataRow + 1 : firstDataRow;
        }

        if (dataRows.Count > 1) {
            // With 4 data rows, 3 rows are inserted at 4..6, and the old row 4 moves to 7, which
            // the next lines then use as the style source.
            ws.Row(firstDataRow).InsertRowsBelow(dataRows.Count - 1);
            // The row below the variable row has moved down past the inserted rows.
            if (styleSource > firstDataRow) {
                styleSource += dataRows.Count - 1;
            }
            for (var r = firstDataRow + 1; r <= firstDataRow + dataRows.Count - 1; r++) {
                CloneTemplateRowStyle(ws, styleSource, r, c0, cMax);
            }
        }

        // The clear runs down to the last used row, so template rows pushed below the data also
        // lose content in the mapped columns; unmatched columns keep their content.
        var last = ws.LastRowUsed()?.RowNumber() ?? firstDataRow;
        if (last >= firstDataRow) {
            foreach (var (c, _, _) in colKeys) {
                ws.Range(firstDataRow, c, last, c).Clear(XLClearOptions.Contents);
            }
        }

        for (var i = 0; i < dataRows.Count; i++) {
            var src = dataRows[i];
            // Dictionary i lands on sheet row i + 3 and gets STT number i + 1.
            var sheetRow = firstDataRow + i;
            var rowNum = i + 1;
            IReadOnlyDictionary<string, string>? linkRow = null;
            if (cellHyperlinksPerRow != null) {
                linkRow = cellHyperlinksPerRow[i];
            }

            foreach (var (colIndex, headerKey, isStt) in colKeys) {
                if (isStt) {
                    ws.Cell(sheetRow, colIndex).Value = rowNum;
                    continue;
                }

                // A missing key leaves raw null, and SetTextCell then clears the cell.
                _ = TryGetValueInsensitive(src, headerKey, out var raw);
                var cell = ws.Cell(sheetRow, colIndex);
                SetTextCell(cell, raw);

                // The link is attached after the value is written; relative URLs and schemes other
                // than http and https are ignored.
                if (linkRow != null
                    && TryGetValueInsensitive(linkRow, headerKey, out var urlText)
                    && !string.IsNullOrWhiteSpace(urlText)
                    && Uri.TryCreate(urlText.Trim(), UriKind.Absolute, out var u)
                    && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                ) {
                    cell.SetHyperlink(new XLHyperlink(u.AbsoluteUri));
                }
            }
        }

        using var output = new MemoryStream();
        wb.SaveAs(output);
        return output.ToArray();
    }

    /// <summary>Header keys may be plain text or <c>[Name]</c> in the worksheet; returns matching columns and whether STT.</summary>
    private static List<(int Col, string Header, bool IsStt)> BuildHeaderMapForRow(
        IXLWorksheet ws,
        int rowNumber,
        int firstCol,
        int lastCol,
        HashSet<string> allKeys
    ) {
        // Repeated headers each get their own entry, and an STT header is numbered even if a data
        // key is also named STT.
        var list = new List<(int, string, bool)>();
        for (var c = firstCol; c <= lastCol; c++) {
            var cell = ws.Cell(rowNumber, c);
            var raw = cell.GetString();
            var ht = NormalizeHeader(raw);
            if (ht.Length == 0) {
                continue;
            }

            if (IsSttToken(ht)) {
                list.Add((c, ht, true));
                continue;
            }

            if (!allKeys.Contains(ht)) {
                continue;
            }

            list.Add((c, ht, false));
        }

        return list;
    }

    private static bool TryGetValueInsensitive(
        IReadOnlyDictionary<string, string> row,
        string headerKey,
        out string? value
    ) {
        // Linear scan because the dictionary's own comparer is unknown; if keys differ only by
        // case, the first one enumerated wins.
        foreach (var kv in row) {
            if (string.Equals(kv.Key, headerKey, StringComparison.OrdinalIgnoreCase)) {
                value = kv.Value;
                return true;
            }
        }

        value = null;
        return false;
    }

    /// <summary>Short <c>dd-MM-yyyy</c> is treated as text. Other parseable dates are written as dates.</summary>
    private static void SetTextCell(IXLCell cell, string? raw) {
        // Null, empty or whitespace-only values clear the cell instead of writing blanks.
        if (string.IsNullOrWhiteSpace(raw)) {
            cell.Clear(XLClearOptions.Contents);
            return;
        }

        var t = raw.Trim();
        if (ShortDayMonthYear.IsMatch(t)) {
            cell.Value = t;
            return;
        }

        // Invariant round-trip parsing runs first, for ISO-shaped values only, so values like
        // 2024-03-05T10:00Z keep their kind; the current culture is only a fallback.
        if (
            IsoDatePrefix.IsMatch(t)
            && DateTime.TryParse(
                t,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var d
            )
            || DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out d)
        ) {
            // Because && binds tighter than ||, the current-culture parse runs whenever the ISO
            // prefix or the invariant parse fails, and it reassigns d.
            cell.Value = d;
            // In this Excel format the mm after hh means minutes.
            cell.Style.DateFormat.Format = "dd/mm/yyyy hh:mm";
            return;
        }

        // Unparsed values are written as given, including any surrounding whitespace that the
        // trimmed copy dropped.
        cell.Value = raw;
    }

    private static string NormalizeHeader(string raw) {
        var t = raw.Trim();
        // "[hoTen]" gives "hoTen", "[ x ]" gives "x" and "[]" gives an empty key, which the caller
        // skips.
        if (t.Length >= 2 && t[0] == '[' && t[t.Length - 1] == ']') {
            return t.Substring(1, t.Length - 2)
                .Trim();
        }

        return t;
    }

    /// <summary>
    /// Matches STT in any letter case.
    /// </summary>
    private static bool IsSttToken(string token) => string.Equals(token.Trim(), "STT", StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies height, style and single-row merges of the template row onto the target row.</summary>
    private static void CloneTemplateRowStyle(
        IXLWorksheet ws,
        int templateDataRow,
        int targetRow,
        int firstCol,
        int lastCol
    ) {
        var t = ws.Row(templateDataRow);
        var target = ws.Row(targetRow);
        // Height is copied only when positive.
        if (t.Height > 0) {
            target.Height = t.Height;
        }

        target.Style = t.Style;

        var tplRange = ws.Range(templateDataRow, firstCol, templateDataRow, lastCol);
        var tgtRange = ws.Range(targetRow, firstCol, targetRow, lastCol);
        // Copying brings formats along with values, and the values are then cleared so only
        // formatting remains on the target row.
        tplRange.CopyTo(tgtRange);
        tgtRange.Clear(XLClearOptions.Contents);

        // Only merges confined to the template row are copied; ToList snapshots them because Merge
        // adds to MergedRanges during the loop.
        foreach (var m in ws.MergedRanges.Where(m =>
                     m.FirstRow().RowNumber() == templateDataRow
                     && m.LastRow().RowNumber() == templateDataRow
                 )
                 .ToList()
        ) {
            var a = m.FirstColumn().ColumnNumber();
            var b = m.LastColumn().ColumnNumber();
            if (b < firstCol || a > lastCol) {
                continue;
            }

            // Clip to the printed column span
            var ca = Math.Max(firstCol, a);
            // A merge over B..H with span A..F becomes B..F on the target row.
            var cb = Math.Min(lastCol, b);
            ws.Range(targetRow, ca, targetRow, cb).Merge();
        }
    }
}
