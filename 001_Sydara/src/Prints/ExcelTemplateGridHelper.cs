/*
 * Reads and edits a bounded window of a worksheet held as .xlsx bytes, using ClosedXML. TryLoad
 * opens the workbook, finds the used range of the chosen sheet and returns up to AbsoluteMaxRows
 * by AbsoluteMaxCols cells of text and format from its top-left corner as a GridModel. Apply
 * writes such a grid back at the same origin, leaving cells whose text is unchanged alone. The
 * single-cell and batch methods each open the workbook, change cells and save to a new byte array,
 * and no workbook is kept between calls. Grid state also round-trips as JSON through
 * ExcelTemplateGridState, and TryLoadFromGridStateJson rebuilds a GridModel from it against a
 * known list of sheet names.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using ClosedXML.Excel;

namespace Sydara.Prints;

/// <summary>
/// Loads a window of a worksheet for editing in the admin print template UI. For <c>.xlsx</c> templates only.
/// Cell edits use ClosedXML to preserve layout, styles, and formulas outside the touched cells.
/// </summary>
public static class ExcelTemplateGridHelper
{
    /// <summary>
    /// Defaults set the window TryLoad reads when the caller passes no size; the absolute caps are
    /// clamped to by TryLoad and enforced by rejection in Apply and TryLoadFromGridStateJson.
    /// </summary>
    public const int DefaultMaxRows = 30;
    public const int DefaultMaxCols = 16;
    public const int AbsoluteMaxRows = 80;
    public const int AbsoluteMaxCols = 40;

    /// <summary>
    /// Worksheet size limits of the xlsx format, used to validate parsed A1 references and explicit
    /// row and column arguments.
    /// </summary>
    private const int ExcelMaxRow = 1_048_576;
    private const int ExcelMaxCol = 16_384;

    /// <summary>
    /// Accepts "B7", "$B$7" or "Sheet1!B7"; any sheet prefix is dropped without being checked.
    /// Example: "'Data'!$c$12" becomes "'DATA'!$C$12", then "$C$12" after the last '!', then "C12",
    /// giving column 3 and row 12.
    /// </summary>
    public static bool TryParseA1(string? input, out int row1Based, out int col1Based)
    {
        row1Based = col1Based = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var s = input.Trim().ToUpperInvariant();
        var bang = s.LastIndexOf('!');
        // A trailing '!' leaves the string whole, so the pattern below fails and the input is
        // rejected.
        if (bang >= 0 && bang < s.Length - 1)
        {
            s = s[(bang + 1)..].Trim();
        }

        s = s.Replace("$", "", StringComparison.Ordinal);
        var m = Regex.Match(s, @"^([A-Z]+)(\d+)$", RegexOptions.CultureInvariant);
        if (!m.Success)
        {
            return false;
        }

        // ParseColumnLetters returns 0 for letters past the last column, so this range check
        // rejects them too.
        col1Based = ParseColumnLetters(m.Groups[1].Value);
        if (col1Based is < 1 or > ExcelMaxCol)
        {
            return false;
        }

        // Digit strings too long for an int fail TryParse and are rejected the same way as rows
        // beyond the sheet limit.
        if (!int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ||
            r < 1 || r > ExcelMaxRow)
        {
            return false;
        }

        row1Based = r;
        return true;
    }

    /// <summary>
    /// Returns null both for empty input and for any failure to open the workbook, so callers
    /// cannot tell the two apart.
    /// </summary>
    public static IReadOnlyList<string>? TryGetSheetNames(byte[]? xlsx)
    {
        if (xlsx is null || xlsx.Length == 0)
        {
            return null;
        }

        try
        {
            using var ms = new MemoryStream(xlsx);
            using var wb = new XLWorkbook(ms);
            return wb.Worksheets.Select(static w => w.Name).ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The sheet is looked up by exact name, then case-insensitively. Empty text clears only the
    /// contents, so the cell keeps its style.
    /// </summary>
    public static byte[] ApplyCellText(byte[] xlsx, string sheetName, int row1Based, int col1Based, string? text)
    {
        if (xlsx is null || xlsx.Length == 0)
        {
            throw new ArgumentException("Workbook is empty.", nameof(xlsx));
        }

        if (string.IsNullOrWhiteSpace(sheetName))
        {
            throw new ArgumentException("Sheet name is required.", nameof(sheetName));
        }

        if (row1Based is < 1 or > ExcelMaxRow || col1Based is < 1 or > ExcelMaxCol)
        {
            throw new ArgumentOutOfRangeException(nameof(row1Based), "Row or column is out of Excel range.");
        }

        using var input = new MemoryStream(xlsx);
        using var wb = new XLWorkbook(input);
        if (!wb.Worksheets.TryGetWorksheet(sheetName, out var sheet))
        {
            var cs = wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name, sheetName, StringComparison.OrdinalIgnoreCase));
            if (cs is null)
            {
                throw new InvalidOperationException($"Worksheet '{sheetName}' was not found.");
            }

            sheet = cs;
        }

        var cell = sheet.Cell(row1Based, col1Based);
        if (string.IsNullOrEmpty(text))
        {
            cell.Clear(XLClearOptions.Contents);
        }
        else
        {
            cell.Value = text;
        }

        // The result is a newly saved workbook; the caller's input array is only read.
        using var out1 = new MemoryStream();
        wb.SaveAs(out1);
        return out1.ToArray();
    }

    /// <summary>Write text and optional visual format for one cell (preserves other cells).</summary>
    public static byte[] ApplyCellTextAndOptionalFormat(
        byte[] xlsx, string sheetName, int row1Based, int col1Based, string? text, ExcelCellFormat? format)
    {
        if (xlsx is null || xlsx.Length == 0)
        {
            throw new ArgumentException("Workbook is empty.", nameof(xlsx));
        }

        if (string.IsNullOrWhiteSpace(sheetName))
        {
            throw new ArgumentException("Sheet name is required.", nameof(sheetName));
        }

        if (row1Based is < 1 or > ExcelMaxRow || col1Based is < 1 or > ExcelMaxCol)
        {
            throw new ArgumentOutOfRangeException(nameof(row1Based), "Row or column is out of Excel range.");
        }

        using var input = new MemoryStream(xlsx);
        using var wb = new XLWorkbook(input);
        // ResolveWorksheetStrict does the same exact-then-case-insensitive lookup that
        // ApplyCellText writes inline, throwing when neither matches.
        var sheet = ResolveWorksheetStrict(wb, sheetName);

        var cell = sheet.Cell(row1Based, col1Based);
        if (string.IsNullOrEmpty(text))
        {
            cell.Clear(XLClearOptions.Contents);
        }
        else
        {
            cell.Value = text;
        }

        // A null format leaves the existing style as it is; a non-null one always overwrites Bold
        // and Italic in ApplyFormatToCell.
        if (format is not null)
        {
            ApplyFormatToCell(cell, format);
        }

        using var out1 = new MemoryStream();
        wb.SaveAs(out1);
        return out1.ToArray();
    }

    /// <summary>Apply visual formatting only (no cell value). Saves a new workbook binary.</summary>
    public static byte[] ApplyCellFormatOnly(byte[] xlsx, string sheetName, int row1Based, int col1Based, ExcelCellFormat? format)
    {
        // Even with a null format the workbook is reopened and saved again, so a re-serialized
        // copy is returned.
        if (xlsx is null || xlsx.Length == 0)
        {
            throw new ArgumentException("Workbook is empty.", nameof(xlsx));
        }

        if (string.IsNullOrWhiteSpace(sheetName))
        {
            throw new ArgumentException("Sheet name is required.", nameof(sheetName));
        }

        if (row1Based is < 1 or > ExcelMaxRow || col1Based is < 1 or > ExcelMaxCol)
        {
            throw new ArgumentOutOfRangeException(nameof(row1Based), "Row or column is out of Excel range.");
        }

        using var input = new MemoryStream(xlsx);
        using var wb = new XLWorkbook(input);
        var sheet = ResolveWorksheetStrict(wb, sheetName);

        var cell = sheet.Cell(row1Based, col1Based);
        if (format is not null)
        {
            ApplyFormatToCell(cell, format);
        }

        using var out1 = new MemoryStream();
        wb.SaveAs(out1);
        return out1.ToArray();
    }

    /// <summary>
    /// Applies <c>A1=text</c> lines (full A1 reference). Skips empty and <c>#</c> comment lines.
    /// </summary>
    public static byte[] ApplyCellTextBatch(byte[] xlsx, string sheetName, string batchLines, out int appliedCount)
    {
        ArgumentNullException.ThrowIfNull(batchLines);
        appliedCount = 0;
        if (string.IsNullOrWhiteSpace(sheetName))
        {
            throw new ArgumentException("Sheet name is required.", nameof(sheetName));
        }

        // Converting CRLF to LF before splitting on '\n' handles both line endings.
        var normalized = batchLines.Replace("\r\n", "\n", StringComparison.Ordinal);
        var lines = normalized.Split('\n');
        using var input = new MemoryStream(xlsx);
        using var wb = new XLWorkbook(input);
        if (!wb.Worksheets.TryGetWorksheet(sheetName, out var resolved))
        {
            var cs = wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name, sheetName, StringComparison.OrdinalIgnoreCase));
            if (cs is null)
            {
                throw new InvalidOperationException($"Worksheet '{sheetName}' was not found.");
            }

            resolved = cs;
        }

        // Example: the line "B2= Total" gives reference "B2" and value " Total", whose leading
        // space is kept because only the whole line is trimmed. "=5" has '=' at index 0 and is
        // skipped. "B2=" clears B2. Lines with unparseable references are skipped and not counted.
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (t.Length == 0 || t[0] == '#')
            {
                continue;
            }

            var eq = t.IndexOf('=', StringComparison.Ordinal);
            if (eq <= 0)
            {
                continue;
            }

            var left = t[..eq].Trim();
            // When '=' is the last character the value is empty, which clears the cell below.
            var val = eq < t.Length - 1 ? t[(eq + 1)..] : "";
            if (!TryParseA1(left, out var r, out var c))
            {
                continue;
            }

            var cell = resolved.Cell(r, c);
            if (string.IsNullOrEmpty(val))
            {
                cell.Clear(XLClearOptions.Contents);
            }
            else
            {
                cell.Value = val;
            }

            // Counts only lines that reached a cell, including ones that cleared it.
            appliedCount++;
        }

        using var outMs = new MemoryStream();
        wb.SaveAs(outMs);
        return outMs.ToArray();
    }

    /// <summary>
    /// Reads letters as base 26 with digits 1 to 26 and no zero. Example: "AB" gives 1, then 1*26+2
    /// = 28; "XFD" gives 16384, and "XFE" reaches 16385 and returns 0. Checking the limit inside
    /// the loop keeps long inputs from overflowing int. Empty input or any non-letter also returns
    /// 0.
    /// </summary>
    private static int ParseColumnLetters(string letters)
    {
        if (letters.Length == 0)
        {
            return 0;
        }

        var n = 0;
        foreach (var ch in letters)
        {
            if (ch is < 'A' or > 'Z')
            {
                return 0;
            }

            n = (n * 26) + (ch - 'A' + 1);
            if (n > ExcelMaxCol)
            {
                return 0;
            }
        }

        return n;
    }

    public static GridModel? TryLoad(byte[]? xlsx, string? sheetName, int maxRows = DefaultMaxRows, int maxCols = DefaultMaxCols)
    {
        if (xlsx is null || xlsx.Length == 0)
        {
            return null;
        }

        try
        {
            using var stream = new MemoryStream(xlsx);
            using var wb = new XLWorkbook(stream);
            var names = wb.Worksheets.Select(static w => w.Name).ToList();
            if (names.Count == 0)
            {
                return null;
            }

            // A requested name that matches no sheet falls back to the first sheet.
            var sheet = ResolveWorksheet(wb, sheetName, names[0]);
            var activeName = sheet.Name;
            // RangeUsed is null for a sheet with no used cells, which leaves a 1×1 window at A1.
            var usedRange = sheet.RangeUsed();
            var originR = 1;
            var originC = 1;
            int usedRows;
            int usedCols;
            if (usedRange is not null)
            {
                // The window starts at the used range's top-left rather than at A1, so leading
                // empty rows and columns are skipped; Apply must get back this same origin to
                // write cells in place. Example: used range C3:H50 with the defaults gives origin
                // (3,3), usedRows 48 and usedCols 6, so a 30×6 window.
                originR = usedRange.FirstRow().RowNumber();
                originC = usedRange.FirstColumn().ColumnNumber();
                var lastR = usedRange.LastRow().RowNumber();
                var lastC = usedRange.LastColumn().ColumnNumber();
                usedRows = Math.Max(1, lastR - originR + 1);
                usedCols = Math.Max(1, lastC - originC + 1);
            }
            else
            {
                usedRows = 1;
                usedCols = 1;
            }

            var vr = Math.Min(maxRows, usedRows);
            var vc = Math.Min(maxCols, usedCols);
            // The clamp also caps a caller's maxRows above 80 and raises zero or negative sizes to
            // 1.
            vr = Math.Clamp(vr, 1, AbsoluteMaxRows);
            vc = Math.Clamp(vc, 1, AbsoluteMaxCols);
            var outRows = new List<List<string>>(vr);
            var outFormats = new List<List<ExcelCellFormat>>(vr);
            for (var r = 0; r < vr; r++)
            {
                var row = new List<string>(vc);
                var fmtRow = new List<ExcelCellFormat>(vc);
                for (var c = 0; c < vc; c++)
                {
                    var cell = sheet.Cell(originR + r, originC + c);
                    row.Add(ReadCellText(cell));
                    // ReadCellText returns null for empty cells, so Rows can hold nulls, and
                    // ReadCellFormat returns null when nothing differs from the defaults it
                    // assumes.
                    fmtRow.Add(ReadCellFormat(cell));
                }

                outRows.Add(row);
                outFormats.Add(fmtRow);
            }

            return new GridModel
            {
                SheetNames = names,
                ActiveSheetName = activeName,
                OriginRow = originR,
                OriginCol = originC,
                Rows = outRows,
                FormatRows = outFormats
            };
        }
        catch
        {
            // Any failure while opening or reading, including corrupt bytes, yields null instead
            // of an exception.
            return null;
        }
    }

    public static byte[] Apply(
        byte[] xlsx,
        string sheetName,
        int originRow,
        int originCol,
        List<List<string>> rows)
    {
        // Text-only overload: no format entry exists, so every cell's style is left unchanged.
        return Apply(xlsx, sheetName, originRow, originCol, rows, formatRows: null);
    }

    public static byte[] Apply(
        byte[] xlsx,
        string sheetName,
        int originRow,
        int originCol,
        List<List<string>> rows,
        List<List<ExcelCellFormat>>? formatRows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (xlsx is null || xlsx.Length == 0)
        {
            throw new ArgumentException("Workbook is empty.", nameof(xlsx));
        }

        if (string.IsNullOrWhiteSpace(sheetName))
        {
            throw new ArgumentException("Sheet name is required.", nameof(sheetName));
        }

        if (originRow < 1 || originCol < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(originRow), "Origin must be 1-based and positive.");
        }

        // Same caps as TryLoad. Rows may differ in length; each row is written only as far as its
        // own count.
        if (rows.Count > AbsoluteMaxRows || rows.Any(static row => row.Count > AbsoluteMaxCols))
        {
            throw new InvalidOperationException(
                $"Grid exceeds limits ({AbsoluteMaxRows}×{AbsoluteMaxCols}).");
        }

        using var input = new MemoryStream(xlsx);
        using var wb = new XLWorkbook(input);
        var sheet = ResolveWorksheetStrict(wb, sheetName);

        for (var r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            for (var c = 0; c < row.Count; c++)
            {
                var cell = sheet.Cell(originRow + r, originCol + c);
                var v = row[c];
                // A cell whose text is unchanged from TryLoad keeps its value, so formulas,
                // numbers and dates are not rewritten as text.
                if (string.Equals(ReadCellText(cell) ?? string.Empty, v ?? string.Empty, StringComparison.Ordinal))
                {
                }
                else if (string.IsNullOrEmpty(v))
                {
                    // Clearing only the contents keeps the cell's style.
                    cell.Clear(XLClearOptions.Contents);
                }
                else
                {
                    cell.Value = v;
                }

                // The format grid may be missing, shorter or ragged; a cell with no entry or a
                // null entry keeps its current style.
                ExcelCellFormat? f = null;
                if (formatRows is not null && r < formatRows.Count && c < formatRows[r].Count)
                {
                    f = formatRows[r][c];
                }

                if (f is not null)
                {
                    ApplyFormatToCell(cell, f);
                }
            }
        }

        using var outStream = new MemoryStream();
        wb.SaveAs(outStream);
        return outStream.ToArray();
    }

    public static string SerializeGridStateToJson(
        string sheetName,
        int originRow,
        int originCol,
        List<List<string>> rows,
        List<List<ExcelCellFormat>>? formatRows)
    {
        // Wraps the arguments in ExcelTemplateGridState without validating them; limits are
        // checked only when loading back.
        var state = new ExcelTemplateGridState
        {
            SheetName = sheetName,
            OriginRow = originRow,
            OriginCol = originCol,
            Rows = rows,
            Formats = formatRows
        };

        return ExcelTemplateGridState.Serialize(state);
    }

    /// <summary>Parses saved grid state JSON; returns null if invalid or beyond the grid limits.</summary>
    public static GridModel? TryLoadFromGridStateJson(string? json, IReadOnlyList<string> sheetNamesFallback)
    {
        // An empty name list returns null, since the active sheet must come from that list.
        if (sheetNamesFallback is null || sheetNamesFallback.Count == 0)
        {
            return null;
        }

        var parsed = ExcelTemplateGridState.TryDeserialize(json);
        // Null or invalid JSON, missing rows or zero rows all return null.
        if (parsed?.Rows is not { Count: > 0 } rows)
        {
            return null;
        }

        if (rows.Count > AbsoluteMaxRows || rows.Any(static x => x.Count > AbsoluteMaxCols))
        {
            return null;
        }

        List<List<ExcelCellFormat>> fmt;
        // Saved formats are used only if they match the rows row by row; any mismatch discards all
        // of them for a grid of nulls of the same shape. Example: 2 rows of 3 cells with format
        // rows of 3 and 2 cells gives all nulls.
        if (parsed.Formats is { Count: > 0 } pf &&
            pf.Count == rows.Count &&
            pf.Zip(rows, static (f, row) => f.Count == row.Count).All(static x => x))
        {
            fmt = parsed.Formats;
        }
        else
        {
            fmt = rows.Select(static row =>
                row.Select(static _ => (ExcelCellFormat?)null).ToList()!).ToList();
        }

        // A blank or unknown sheet name falls back to the first listed name. The First call below
        // then returns the list's own spelling and cannot fail, since the name is known to be
        // present. Example: saved "data" with list ["Sheet1","Data"] gives "Data".
        var sheet = string.IsNullOrWhiteSpace(parsed.SheetName)
            ? sheetNamesFallback[0]
            : parsed.SheetName.Trim();
        if (!sheetNamesFallback.Any(n => string.Equals(n, sheet, StringComparison.OrdinalIgnoreCase)))
        {
            sheet = sheetNamesFallback[0];
        }

        return new GridModel
        {
            SheetNames = sheetNamesFallback,
            ActiveSheetName = sheetNamesFallback.First(n => string.Equals(n, sheet, StringComparison.OrdinalIgnoreCase)),
            OriginRow = Math.Max(1, parsed.OriginRow),
            OriginCol = Math.Max(1, parsed.OriginCol),
            Rows = rows,
            FormatRows = fmt
        };
    }

    private static IXLWorksheet ResolveWorksheetStrict(XLWorkbook wb, string sheetName)
    {
        // Exact-name lookup comes first, so when two sheets differ only in case the exact one
        // wins.
        if (wb.Worksheets.TryGetWorksheet(sheetName, out var byName) && byName is not null)
        {
            return byName;
        }

        var ws = wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name, sheetName, StringComparison.OrdinalIgnoreCase));
        if (ws is null)
        {
            throw new InvalidOperationException($"Worksheet '{sheetName}' was not found.");
        }

        return ws;
    }

    /// <summary>
    /// Unlike ResolveWorksheetStrict, this never throws for a missing name: it tries a
    /// case-insensitive match, then the fallback name, then the first sheet by position. TryLoad
    /// rejects workbooks with no sheets before calling it.
    /// </summary>
    private static IXLWorksheet ResolveWorksheet(XLWorkbook wb, string? requested, string fallbackName)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            var match = wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name, requested, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }

        if (wb.Worksheets.TryGetWorksheet(fallbackName, out var f))
        {
            return f;
        }

        return wb.Worksheet(1);
    }

    /// <summary>
    /// Empty cells give null; Apply compares with null mapped to empty, so null and "" count as
    /// unchanged. If GetString throws, the raw value's ToString is used.
    /// </summary>
    private static string? ReadCellText(IXLCell cell)
    {
        try
        {
            if (cell.IsEmpty())
            {
                return null;
            }

            return cell.GetString();
        }
        catch
        {
            return cell.Value.ToString();
        }
    }

    private static ExcelCellFormat? ReadCellFormat(IXLCell cell)
    {
        // Records only what differs from the defaults assumed here: size 11, Calibri, white solid
        // fill, black font, general or left alignment and the General number format.
        var o = new ExcelCellFormat();
        if (cell.Style.Font.Bold)
        {
            o.Bold = true;
        }

        if (cell.Style.Font.Italic)
        {
            o.Italic = true;
        }

        var fs = cell.Style.Font.FontSize;
        // Sizes within 0.05 of 11 count as default. Example: 11.04 is not recorded, 12 is.
        if (fs > 0 && Math.Abs(fs - 11.0) > 0.05)
        {
            o.FontSize = (float)fs;
        }

        var fn = cell.Style.Font.FontName;
        if (!string.IsNullOrEmpty(fn) && !fn.Equals("Calibri", StringComparison.OrdinalIgnoreCase))
        {
            o.FontName = fn;
        }

        // Only solid fills with an explicit RGB color are read; theme or indexed colors are
        // skipped, and any exception leaves the property unset.
        try
        {
            var fill = cell.Style.Fill;
            if (fill.PatternType == XLFillPatternValues.Solid)
            {
                var bc = fill.BackgroundColor;
                if (bc.ColorType == XLColorType.Color)
                {
                    var c = bc.Color;
                    if (c.R != 255 || c.G != 255 || c.B != 255)
                    {
                        // Written as "#RRGGBB", for example R=255, G=0, B=0 gives "#FF0000", the
                        // form ApplyFormatToCell passes to XLColor.FromHtml.
                        o.BackgroundColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    }
                }
            }
        }
        catch
        {
        }

        try
        {
            var fc = cell.Style.Font.FontColor;
            if (fc.ColorType == XLColorType.Color)
            {
                var c = fc.Color;
                if (c.R != 0 || c.G != 0 || c.B != 0)
                {
                    o.ForegroundColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                }
            }
        }
        catch
        {
        }

        var h = cell.Style.Alignment.Horizontal;
        // Center-across-selection reads as "Center"; left, justify and other alignments are not
        // recorded.
        if (h is XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous)
        {
            o.HorizontalAlign = "Center";
        }
        else if (h == XLAlignmentHorizontalValues.Right)
        {
            o.HorizontalAlign = "Right";
        }

        var nf = cell.Style.NumberFormat.Format;
        if (!string.IsNullOrEmpty(nf) && !string.Equals(nf, "General", StringComparison.OrdinalIgnoreCase))
        {
            o.NumberFormat = nf;
        }

        return o.IsEmpty ? null : o;
    }

    /// <summary>
    /// Bold and Italic are always written, so false clears them. Other properties apply only when
    /// set: an empty background removes the fill, an empty foreground restores the theme text
    /// color, and an unparseable color is ignored by the catch blocks.
    /// </summary>
    private static void ApplyFormatToCell(IXLCell cell, ExcelCellFormat f)
    {
        cell.Style.Font.Bold = f.Bold;
        cell.Style.Font.Italic = f.Italic;
        if (f.FontSize is { } fz && fz > 0)
        {
            cell.Style.Font.FontSize = fz;
        }

        if (!string.IsNullOrWhiteSpace(f.FontName))
        {
            cell.Style.Font.FontName = f.FontName.Trim();
        }

        if (f.BackgroundColor is { } bgc)
        {
            if (bgc.Length == 0)
            {
                cell.Style.Fill.PatternType = XLFillPatternValues.None;
            }
            else
            {
                try
                {
                    cell.Style.Fill.PatternType = XLFillPatternValues.Solid;
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml(bgc);
                }
                catch
                {
                }
            }
        }

        if (f.ForegroundColor is { } fgc)
        {
            try
            {
                if (fgc.Length == 0)
                {
                    cell.Style.Font.FontColor = XLColor.FromTheme(XLThemeColor.Text1);
                }
                else
                {
                    cell.Style.Font.FontColor = XLColor.FromHtml(fgc);
                }
            }
            catch
            {
            }
        }

        if (!string.IsNullOrEmpty(f.HorizontalAlign))
        {
            var al = cell.Style.Alignment;
            // Any value other than "Center" or "Right" sets left alignment.
            al.Horizontal = f.HorizontalAlign switch
            {
                "Center" => XLAlignmentHorizontalValues.Center,
                "Right" => XLAlignmentHorizontalValues.Right,
                _ => XLAlignmentHorizontalValues.Left
            };
        }

        if (f.NumberFormat is not null)
        {
            // An empty string resets the cell to the General format.
            cell.Style.NumberFormat.Format = string.IsNullOrEmpty(f.NumberFormat) ? "General" : f.NumberFormat;
        }
    }

    /// <summary>
    /// Inverse of ParseColumnLetters, with the decrement making digits run 1 to 26. Example: 28
    /// gives dividend 27, remainder 1, "B", then 1 becomes 0, remainder 0, "AB". Values below 1
    /// give an empty string, and there is no upper bound.
    /// </summary>
    public static string ColumnLetter(int columnNumber1Based)
    {
        if (columnNumber1Based < 1)
        {
            return "";
        }

        var dividend = columnNumber1Based;
        var sb = "";
        while (dividend > 0)
        {
            dividend--;
            var rem = dividend % 26;
            sb = (char)('A' + rem) + sb;
            dividend /= 26;
        }

        return sb;
    }

    /// <summary>
    /// Window shown in the editor: Rows[r][c] is the cell at row OriginRow+r and column
    /// OriginCol+c, both 1-based.
    /// </summary>
    public sealed class GridModel
    {
        public required IReadOnlyList<string> SheetNames { get; init; }
        public required string ActiveSheetName { get; init; }
        public int OriginRow { get; init; }
        public int OriginCol { get; init; }
        public required List<List<string>> Rows { get; init; }
        /// <summary>Same dimensions as <see cref="Rows"/>; <c>null</c> = no custom format (still valid for save when empty).</summary>
        public required List<List<ExcelCellFormat>> FormatRows { get; init; }
    }
}
