/*
 * Turns a PdfTemplate, one master row, its detail rows and a company value map into PDF bytes
 * using QuestPDF. Render sets QuestPDF's global settings and measures the printable width. It then
 * walks the template's sections in order and hands each enabled one, by its Type, to a Render
 * helper that appends to a single content column. The last enabled CurrentTime section goes to the
 * page footer instead. The helpers share FormatField for value formatting, TryRenderQrField for
 * optional QR output and ResolveAlign for alignment, while ComputeDetailTableColumnWidths sizes
 * table columns from the same page dimensions used for the page itself.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Sydara.Schema;

namespace Sydara.Prints;

public static class TemplatePdfRenderer
{
    /// <summary>
    /// Returns the bytes from GeneratePdf. The section loop runs inside QuestPDF's compose
    /// callbacks, so a cancellation seen there surfaces as an OperationCanceledException out of
    /// this call. A section whose Type matches no case adds nothing.
    /// </summary>
    public static byte[] Render(
        PdfTemplate template,
        EntityRow masterRow,
        IReadOnlyList<EntityRow> detailRows,
        IReadOnlyDictionary<string, string> companyValues,
        byte[]? companyLogo = null,
        CancellationToken cancellationToken = default,
        IPdfImagePathResolver? pdfImagePathResolver = null)
    {
        // These are process-wide static QuestPDF settings, rewritten on every call, so they also
        // apply to any other document generated afterwards. Debugging turns on when a debugger is
        // attached or QUESTPDF_DEBUG is "1".
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.EnableDebugging = Debugger.IsAttached
            || string.Equals(Environment.GetEnvironmentVariable("QUESTPDF_DEBUG"), "1", StringComparison.OrdinalIgnoreCase);

        // Computed once, outside the page lambda, from the same ResolvePageDimensionsPt result
        // that sizes the page, so detail-table widths match the real printable area.
        var contentWidthPt = GetContentWidthPt(template);
        // With several enabled CurrentTime sections, only the last becomes the footer; the earlier
        // ones are not skipped in the loop and render inline where they sit. The match here
        // ignores case, unlike the switch below.
        var footerSection = template.Sections.LastOrDefault(section =>
            section.Enabled &&
            string.Equals(section.Type, "CurrentTime", StringComparison.OrdinalIgnoreCase));

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Same dimensions GetContentWidthPt used, including any landscape/portrait swap.
                var pageSize = ResolvePageSize(template);
                page.Size(pageSize);
                page.MarginTop(template.Margins.Top);
                page.MarginRight(template.Margins.Right);
                page.MarginBottom(template.Margins.Bottom);
                page.MarginLeft(template.Margins.Left);
                page.DefaultTextStyle(x => x.FontSize(template.DefaultFontSize));

                // QuestPDF cho phép duy nhất một Footer trên mỗi trang — render Thời gian in cố định cuối trang.
                if (footerSection is not null)
                    page.Footer().Element(footer => RenderCurrentTime(footer, footerSection));

                page.Content().Column(col =>
                {
                    foreach (var section in template.Sections)
                    {
                        // Checked once per section; the barcode label loop also checks per row
                        // because it can be long.
                        cancellationToken.ThrowIfCancellationRequested();

                        // The reference check stops the footer section from also being drawn
                        // inline in the body.
                        if (!section.Enabled || section == footerSection)
                            continue;

                        // Type strings are compared exactly and case-sensitively here.
                        switch (section.Type)
                        {
                            case "CompanyHeader":
                                RenderCompanyHeader(col, section, companyValues, masterRow, companyLogo);
                                break;
                            case "Title":
                                RenderTitle(col, section);
                                break;
                            case "MasterFields":
                                RenderMasterFields(col, section, masterRow);
                                break;
                            case "DetailTable":
                                RenderDetailTable(col, section, detailRows, contentWidthPt, pdfImagePathResolver);
                                break;
                            case "BarcodeLabels":
                                RenderBarcodeLabels(col, section, detailRows, cancellationToken);
                                break;
                            case "Totals":
                                RenderTotals(col, section, masterRow);
                                break;
                            case "Signatures":
                                RenderSignatures(col, section, masterRow);
                                break;
                            case "Text":
                                RenderText(col, section, masterRow);
                                break;
                            case "Separator":
                                RenderSeparator(col, section);
                                break;
                            case "CurrentTime":
                                RenderCurrentTime(col.Item(), section);
                                break;
                        }
                    }
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Lays out one row with an optional left logo, a flexible column of company fields, and an
    /// optional right column capped at 220 pt holding a right-side logo and the HeaderRightFields
    /// bindings. The logo goes right when LogoPosition is null or "Right" in any case; any other
    /// value puts it left.
    /// </summary>
    private static void RenderCompanyHeader(
        ColumnDescriptor col,
        PdfTemplateSection section,
        IReadOnlyDictionary<string, string> companyValues,
        EntityRow masterRow,
        byte[]? companyLogo)
    {
        // hasLogo needs both ShowLogo == true and non-empty bytes, so a decode failure in
        // ResolveLogoBytes simply drops the logo.
        var logoBytes = ResolveLogoBytes(section, companyLogo);
        var hasRightFields = section.HeaderRightFields is { Count: > 0 };
        var hasLogo = section.ShowLogo == true && logoBytes is { Length: > 0 };
        var logoOnRight = string.Equals(section.LogoPosition, "Right", StringComparison.OrdinalIgnoreCase)
            || section.LogoPosition is null;

        col.Item().Row(row =>
        {
            if (hasLogo && !logoOnRight)
                RenderLogoColumn(row, section, logoBytes!);

            row.RelativeItem().MinWidth(0).Column(inner =>
            {
                var alignCenter = string.Equals(section.Align, "Center", StringComparison.OrdinalIgnoreCase);

                // Keys are shown in the section's order. A key missing from companyValues, or a
                // blank value, is skipped so no empty line appears.
                foreach (var fieldKey in section.CompanyFields ?? [])
                {
                    if (!companyValues.TryGetValue(fieldKey, out var value) || string.IsNullOrWhiteSpace(value))
                        continue;

                    var item = inner.Item();
                    if (alignCenter)
                        item = item.AlignCenter();

                    // Any key containing "Name" or "Company" in any case is bolded; every other
                    // key is dark grey.
                    if (fieldKey.Contains("Name", StringComparison.OrdinalIgnoreCase)
                        || fieldKey.Contains("Company", StringComparison.OrdinalIgnoreCase))
                        item.Text(value).Bold();
                    else
                        item.Text(value).FontColor(Colors.Grey.Darken2);
                }
            });

            if (hasRightFields || (hasLogo && logoOnRight))
            {
                row.AutoItem().MaxWidth(220).AlignRight().Column(right =>
                {
                    if (hasLogo && logoOnRight)
                    {
                        // The right-side logo defaults to 60 × 60 pt, the same defaults as
                        // RenderLogoColumn.
                        var w = section.LogoWidth ?? 60f;
                        var h = section.LogoHeight ?? 60f;
                        right.Item().AlignRight().Width(w).Height(h).Image(logoBytes!).FitArea();
                    }

                    foreach (var binding in section.HeaderRightFields ?? [])
                    {
                        // QR rendering is tried first; when it draws, the text line for that
                        // binding is skipped.
                        var val = ResolveHeaderFieldValue(binding, masterRow);
                        if (TryRenderQrField(right.Item().AlignRight(), binding, val))
                            continue;

                        // Bold or italic bindings print "Label: value" as one styled block.
                        // Otherwise the label is a grey span and the value a semibold span, so
                        // setting Bold also drops the grey label styling.
                        if (binding.Bold == true || binding.Italic == true)
                        {
                            var textBlock = right.Item().AlignRight().Text($"{binding.Label}: {val}");
                            if (binding.Bold == true)
                                textBlock.Bold();
                            if (binding.Italic == true)
                                textBlock.Italic();
                        }
                        else
                        {
                            right.Item().AlignRight().Text(t =>
                            {
                                t.Span($"{binding.Label}: ").FontColor(Colors.Grey.Darken2);
                                t.Span(val).SemiBold();
                            });
                        }
                    }
                });
            }
        });
    }

    /// <summary>
    /// Order of preference: the supplied company logo when UseCompanyLogo is true and it has bytes,
    /// then the section's LogoBase64. A malformed Base64 string is swallowed and yields null. If
    /// UseCompanyLogo is true but companyLogo is empty, LogoBase64 is still tried.
    /// </summary>
    private static byte[]? ResolveLogoBytes(PdfTemplateSection section, byte[]? companyLogo)
    {
        if (section.UseCompanyLogo == true && companyLogo is { Length: > 0 })
            return companyLogo;

        if (!string.IsNullOrEmpty(section.LogoBase64))
        {
            try { return Convert.FromBase64String(section.LogoBase64); }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// The slot is capped at the logo width plus 8 pt, with the image pinned left. For the default
    /// 60 pt logo the slot is at most 68 pt, and the spare 8 pt separates the logo from the fields.
    /// </summary>
    private static void RenderLogoColumn(RowDescriptor row, PdfTemplateSection section, byte[] logoBytes)
    {
        var w = section.LogoWidth ?? 60f;
        var h = section.LogoHeight ?? 60f;
        row.AutoItem().MaxWidth(w + 8).AlignLeft().Width(w).Height(h).Image(logoBytes).FitArea();
    }

    /// <summary>
    /// "{{CurrentTime}}" or "CurrentTime", in any case, prints local time now in the binding's
    /// format, default dd/MM/yyyy with the invariant culture. Any other field is read from the
    /// master row through FormatField.
    /// </summary>
    private static string ResolveHeaderFieldValue(PdfFieldBinding binding, EntityRow masterRow)
    {
        if (string.Equals(binding.Field, "{{CurrentTime}}", StringComparison.OrdinalIgnoreCase)
            || string.Equals(binding.Field, "CurrentTime", StringComparison.OrdinalIgnoreCase))
        {
            var now = DateTime.Now;
            var fmt = binding.Format ?? "dd/MM/yyyy";
            return now.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
        }

        return FormatField(masterRow, binding.Field, binding.Format);
    }

    /// <summary>
    /// With no settings, the title is centered at 15 pt with 4 pt above it. A null Text prints as
    /// an empty line.
    /// </summary>
    private static void RenderTitle(ColumnDescriptor col, PdfTemplateSection section)
    {
        var text = section.Text ?? "";
        var fontSize = section.FontSize ?? 15;

        var target = ResolveAlign(col.Item().PaddingTop(4), section.Align ?? "Center");
        var t = target.Text(text).FontSize(fontSize);
        if (section.Bold == true) t = t.Bold();
        if (section.Italic == true) t.Italic();
    }

    /// <summary>
    /// Unless Layout is "TwoColumn" in any case, left and then right bindings stack in one column,
    /// aligned Center or Right when Align matches those values in any case. TwoColumn puts left
    /// bindings in a flexible column and right bindings in a right-aligned column capped at 200 pt.
    /// </summary>
    private static void RenderMasterFields(ColumnDescriptor col, PdfTemplateSection section, EntityRow masterRow)
    {
        var twoColumn = string.Equals(section.Layout, "TwoColumn", StringComparison.OrdinalIgnoreCase);
        var left = section.LeftFields ?? [];
        var right = section.RightFields ?? [];

        if (!twoColumn)
        {
            var single = col.Item();
            if (string.Equals(section.Align, "Center", StringComparison.OrdinalIgnoreCase))
                single = single.AlignCenter();
            else if (string.Equals(section.Align, "Right", StringComparison.OrdinalIgnoreCase))
                single = single.AlignRight();

            single.Column(c =>
            {
                foreach (var binding in left.Concat(right))
                {
                    // A missing or blank field still prints its label as "Label: ", because
                    // FormatField returns an empty string.
                    var val = FormatField(masterRow, binding);
                    if (TryRenderQrField(c.Item(), binding, val))
                        continue;

                    var textBlock = c.Item().Text($"{binding.Label}: {val}");
                    if (binding.Bold == true) textBlock.Bold();
                    if (binding.Italic == true) textBlock.Italic();
                }}
            );
            return;
        }

        col.Item().Row(r =>
        {
            r.RelativeItem().MinWidth(0).Column(c =>
            {
                foreach (var binding in left)
                {
                    var val = FormatField(masterRow, binding);
                    if (TryRenderQrField(c.Item(), binding, val))
                        continue;

                    var textBlock = c.Item().Text($"{binding.Label}: {val}");
                    if (binding.Bold == true) textBlock.Bold();
                    if (binding.Italic == true) textBlock.Italic();
                }
            });

            r.AutoItem().MaxWidth(200).AlignRight().Column(c =>
            {
                foreach (var binding in right)
                {
                    var val = FormatField(masterRow, binding);
                    if (TryRenderQrField(c.Item(), binding, val))
                        continue;

                    var textBlock = c.Item().Text($"{binding.Label}: {val}");
                    if (binding.Bold == true) textBlock.Bold();
                    if (binding.Italic == true) textBlock.Italic();
                }
            });
        });
    }

    /// <summary>
    /// Builds a bordered table: an optional row-number column, then one column per PdfTableColumn,
    /// one header row, and one body row per detail row. With no columns defined nothing is drawn,
    /// not even the header. With no detail rows only the header appears.
    /// </summary>
    private static void RenderDetailTable(
        ColumnDescriptor col,
        PdfTemplateSection section,
        IReadOnlyList<EntityRow> detailRows,
        float contentWidthPt,
        IPdfImagePathResolver? pdfImagePathResolver)
    {
        var columns = section.Columns ?? [];
        if (columns.Count == 0) return;

        var showRowNum = section.ShowRowNumber == true;
        // Constant columns get point widths and relative columns keep weights. The row-number
        // width and constant widths may already have been shrunk to fit contentWidthPt.
        var (rowNumW, colWidths, colIsConstant) = ComputeDetailTableColumnWidths(section, columns, showRowNum, contentWidthPt);

        col.Item().PaddingTop(4).Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                // The column definitions must list the same columns in the same order as the cells
                // added below, since QuestPDF fills cells left to right, row by row.
                if (showRowNum) c.ConstantColumn(rowNumW);
                for (int i = 0; i < columns.Count; i++)
                {
                    if (colIsConstant[i])
                        c.ConstantColumn(colWidths[i]);
                    else
                        c.RelativeColumn(Math.Max(0.1f, colWidths[i]));
                }
            });

            t.Header(h =>
            {
                // A null RowNumberHeader falls back to the literal "STT".
                if (showRowNum) HeaderCell(h.Cell(), section.RowNumberHeader ?? "STT");
                foreach (var c in columns) HeaderCell(h.Cell(), c.Header, c.Align);
            });

            // Every detail row emits exactly one cell per defined column, including image cells
            // with no image, so cells never drift into the wrong column. Row numbers start at 1.
            for (int i = 0; i < detailRows.Count; i++)
            {
                var row = detailRows[i];
                if (showRowNum) BodyCell(t, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), "Center");
                foreach (var c in columns)
                {
                    // Image columns ignore this formatted text and read the raw row value through
                    // TryResolveDetailCellImageBytes. Image wins over barcode, and barcode over
                    // plain text.
                    var val = FormatField(row, c.Field, c.Format);
                    if (c.RenderAsImage == true)
                        ImageBodyCell(t, row, c, c.Align, pdfImagePathResolver);
                    else if (c.RenderAsBarcode == true)
                        BarcodeBodyCell(t, val, c, c.Align);
                    else
                        BodyCell(t, val, c.Align, c.Bold == true, c.Italic == true);
                }
            }
        });
    }

    /// <summary>
    /// Lays out one label per detail row in a grid of equal-width columns. Each label holds the
    /// row's MaHang value as a Code128 barcode with its text and the GiaBan price, or as a QR image
    /// alone when LabelUseQr is true. Rows that leave the last grid line short are padded with
    /// empty cells.
    /// </summary>
    private static void RenderBarcodeLabels(
        ColumnDescriptor col,
        PdfTemplateSection section,
        IReadOnlyList<EntityRow> detailRows,
        CancellationToken cancellationToken)
    {
        if (detailRows.Count == 0) return;

        // LabelColumns defaults to 3 and is clamped to 1..6.
        var columnCount = Math.Clamp(section.LabelColumns ?? 3, 1, 6);
        var labelWidthPt = MmToPt(section.LabelWidthMm ?? 0);
        // The default 30 mm gives 85.04 pt; the 56 pt floor keeps the barcode clamp's upper bound
        // (label height − 18) at 38 pt or more, above its 18 pt lower bound. The default 11 mm
        // barcode height gives 31.18 pt.
        var labelHeightPt = Math.Max(56f, MmToPt(section.LabelHeightMm ?? 30));
        var barcodeHeightPt = Math.Clamp(MmToPt(section.BarcodeHeightMm ?? 11), 18f, labelHeightPt - 18f);
        var useQr = section.LabelUseQr == true;
        // Pixel size for the barcode bitmap. With no label width, 150 × 2.4 = 360 px wide; a 50 mm
        // label is 141.73 pt → 340 px, clamped to 180..520. The default 31.18 pt height gives 81
        // px, clamped to 56..220.
        var barcodeWidthPx = (int)Math.Clamp((labelWidthPt > 0 ? labelWidthPt : 150f) * 2.4f, 180f, 520f);
        var barcodeHeightPx = (int)Math.Clamp(barcodeHeightPt * 2.6f, 56f, 220f);

        col.Item().PaddingTop(2).Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                for (int i = 0; i < columnCount; i++)
                    c.RelativeColumn(1);
            });

            for (int i = 0; i < detailRows.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var row = detailRows[i];
                // A blank MaHang produces no code image. GiaBan is formatted with N0, so it prints
                // as an invariant whole number such as "1,234,567".
                var maHang = row.GetValue("MaHang", "").Trim();
                var giaBan = FormatField(row, "GiaBan", "N0");
                var codeImage = string.IsNullOrWhiteSpace(maHang)
                    ? null
                    : (useQr
                        ? CreateQrPng(maHang)
                        : BarcodePng.CreateCode128(maHang, barcodeWidthPx, barcodeHeightPx));

                // The label box keeps a minimum height so short labels still line up in the grid.
                t.Cell().Padding(2).MinHeight(labelHeightPt).AlignCenter().Element(cell =>
                {
                    // Use MaxWidth instead of fixed Width to avoid conflicting constraints
                    // when the computed table column is narrower than requested label width.
                    var content = labelWidthPt > 0 ? cell.MaxWidth(labelWidthPt) : cell;
                    content.Column(label =>
                    {
                        // In barcode mode the code text always prints above the image. If no image
                        // was produced, the fallback branch prints the code text a second time
                        // where the image would be.
                        if (!useQr)
                            label.Item().AlignCenter().Text(maHang).SemiBold().FontSize(9);
                        if (codeImage is { Length: > 0 })
                        {
                            if (useQr)
                            {
                                // A QR is square, so it is drawn 1.5× taller than a barcode,
                                // clamped to 24 pt..label height − 18. The default gives 46.77 pt.
                                var qrHeightPt = Math.Clamp(barcodeHeightPt * 1.5f, 24f, labelHeightPt - 18f);
                                label.Item().PaddingTop(1).AlignCenter().Height(qrHeightPt, Unit.Point).Image(codeImage).FitArea();
                            }
                            else
                            {
                                label.Item().PaddingTop(1).AlignCenter().Height(barcodeHeightPt, Unit.Point).Image(codeImage).FitArea();
                            }
                        }
                        else
                        {
                            if (!useQr)
                                label.Item().PaddingTop(1).AlignCenter().Text(maHang).FontSize(9);
                        }

                        if (!useQr && !string.IsNullOrWhiteSpace(giaBan))
                            label.Item().PaddingTop(1).AlignCenter().Text(giaBan).FontSize(9);
                    });
                });
            }

            // Fills out the final grid line. For example, 7 labels in 3 columns leave remainder 1,
            // so 2 empty cells with the same padding and height are added. This return only leaves
            // the table lambda.
            var remainder = detailRows.Count % columnCount;
            if (remainder == 0)
                return;

            for (var i = remainder; i < columnCount; i++)
                t.Cell().Padding(2).MinHeight(labelHeightPt);
        });
    }

    /// <summary>
    /// 72 points per inch over 25.4 mm per inch; 210 mm becomes 595.28 pt.
    /// </summary>
    private static float MmToPt(float mm) => mm * 72f / 25.4f;

    /// <summary>
    /// Page width minus left and right margins, never below 80 pt. For example, A4 portrait at
    /// 595.28 pt with 20 pt side margins gives 555.28 pt.
    /// </summary>
    private static float GetContentWidthPt(PdfTemplate template)
    {
        var (pageW, _) = ResolvePageDimensionsPt(template);
        return Math.Max(80f, pageW - template.Margins.Left - template.Margins.Right);
    }

    /// <summary>
    /// Cột Constant giữ nguyên độ rộng. Cột Relative chia phần còn lại theo Width tương đối.
    /// Khi tổng vượt vùng in thì co tỷ lệ bằng nhau.
    /// </summary>
    private static (float RowNumW, float[] ColWidthsPt, bool[] IsConstant) ComputeDetailTableColumnWidths(
        PdfTemplateSection section,
        IReadOnlyList<PdfTableColumn> columns,
        bool showRowNum,
        float contentWidthPt)
    {
        // Example: 555.28 pt of content with at least one relative column caps the table at 488.65
        // pt. A 28 pt row number plus constant columns of 200 and 300 pt total 528 pt, so s ≈
        // 0.9255, giving about 25.9, 185.1 and 277.6 pt. Relative weights are never counted or
        // scaled. The 18 pt and 10 pt floors applied after scaling can push the total slightly
        // past the cap.
        var colCount = columns.Count;
        var isConstant = new bool[colCount];
        var weights = new float[colCount];
        for (var i = 0; i < colCount; i++)
        {
            var tc = columns[i];
            isConstant[i] = string.Equals(tc.WidthType, "Constant", StringComparison.OrdinalIgnoreCase);
            // Constant widths are at least 8 pt and relative weights at least 0.1, so a zero or
            // negative Width still yields a visible column.
            weights[i] = isConstant[i] ? Math.Max(8, tc.Width) : Math.Max(0.1f, tc.Width);
        }

        // Row-number width defaults to 28 pt and is never below 18 pt.
        var rowNumW = showRowNum ? Math.Max(18, section.RowNumberWidth ?? 28f) : 0f;
        var total = rowNumW;
        for (var i = 0; i < colCount; i++)
            if (isConstant[i]) total += weights[i];

        var hasRelative = isConstant.Any(x => !x);
        // Constant columns may fill at most 88% of the content width when some relative column
        // needs room, or 96% when every column is constant.
        var maxTable = contentWidthPt * (hasRelative ? 0.88f : 0.96f);
        if (total > maxTable && total > 0.01f)
        {
            var s = maxTable / total;
            if (showRowNum) rowNumW = Math.Max(18, rowNumW * s);
            for (var i = 0; i < colCount; i++)
                if (isConstant[i]) weights[i] = Math.Max(10, weights[i] * s);
        }

        return (rowNumW, weights, isConstant);
    }

    /// <summary>
    /// Fields forms the right-hand, right-aligned block, and its last binding is always bold.
    /// LeftFields appear only in the TwoColumn layout; without it they are not drawn at all. With
    /// both lists empty nothing is added.
    /// </summary>
    private static void RenderTotals(ColumnDescriptor col, PdfTemplateSection section, EntityRow masterRow)
    {
        var left = section.LeftFields ?? [];
        var right = section.Fields ?? [];
        if (left.Count == 0 && right.Count == 0) return;

        if (string.Equals(section.Layout, "TwoColumn", StringComparison.OrdinalIgnoreCase))
        {
            col.Item().PaddingTop(6).Row(r =>
            {
                r.RelativeItem().MinWidth(0).Column(c =>
                {
                    for (int i = 0; i < left.Count; i++)
                    {
                        var binding = left[i];
                        var val = FormatField(masterRow, binding);
                        if (TryRenderQrField(c.Item(), binding, val))
                            continue;

                        var textBlock = c.Item().Text($"{binding.Label}: {val}");
                        if (binding.Bold == true) textBlock.Bold();
                        if (binding.Italic == true) textBlock.Italic();
                    }
                });

                // Right-hand block is capped at 260 pt and defaults to right alignment.
                ResolveAlign(r.AutoItem().MaxWidth(260), section.Align ?? "Right").Column(c =>
                {
                    for (int i = 0; i < right.Count; i++)
                    {
                        var binding = right[i];
                        var val = FormatField(masterRow, binding);
                        if (TryRenderQrField(c.Item(), binding, val))
                            continue;

                        var textBlock = c.Item().Text($"{binding.Label}: {val}");
                        if (i == right.Count - 1) textBlock.Bold();
                        if (binding.Bold == true) textBlock.Bold();
                        if (binding.Italic == true) textBlock.Italic();
                    }
                });
            });
            return;
        }

        // Single-column layout: only Fields, aligned by Align with Right as the default.
        ResolveAlign(col.Item().PaddingTop(6), section.Align ?? "Right").Column(c =>
        {
            for (int i = 0; i < right.Count; i++)
            {
                        var binding = right[i];
                        var val = FormatField(masterRow, binding);
                        if (TryRenderQrField(c.Item(), binding, val))
                            continue;

                        var textBlock = c.Item().Text($"{binding.Label}: {val}");
                        if (i == right.Count - 1) textBlock.Bold();
                        if (binding.Bold == true) textBlock.Bold();
                        if (binding.Italic == true) textBlock.Italic();
            }
        });
    }

    /// <summary>
    /// SignatureSlots take precedence; Labels are used only when there are no slots. Each slot or
    /// label gets an equal-width, centered column.
    /// </summary>
    private static void RenderSignatures(ColumnDescriptor col, PdfTemplateSection section, EntityRow masterRow)
    {
        var slots = section.SignatureSlots;
        if (slots is { Count: > 0 })
        {
            col.Item().PaddingTop(10).Row(r =>
            {
                foreach (var slot in slots)
                {
                    r.RelativeItem().MinWidth(0).AlignCenter().Column(c =>
                    {
                        c.Item().AlignCenter().Text(slot.Title).Bold();
                        if (!string.IsNullOrEmpty(slot.Subtitle))
                            c.Item().AlignCenter().Text(slot.Subtitle).FontSize(8).Italic().FontColor(Colors.Grey.Darken1);
                        // Leaves 40 pt of blank space for a handwritten signature between the
                        // titles and the optional printed name.
                        c.Item().Height(40);
                        if (!string.IsNullOrEmpty(slot.Field))
                        {
                            // Printed raw from the master row without FormatField, and omitted
                            // when empty.
                            var val = masterRow.GetValue(slot.Field, "");
                            if (!string.IsNullOrEmpty(val))
                                c.Item().AlignCenter().Text(val).SemiBold();
                        }
                    });
                }
            });
            return;
        }

        var labels = section.Labels ?? [];
        if (labels.Count == 0) return;

        col.Item().PaddingTop(10).Row(r =>
        {
            foreach (var label in labels)
                r.RelativeItem().MinWidth(0).AlignCenter().Text(label);
        });
    }

    /// <summary>
    /// Substitutes date and row placeholders, then prints the text left-aligned by default. The
    /// font size is set only when given; otherwise the page default applies.
    /// </summary>
    private static void RenderText(ColumnDescriptor col, PdfTemplateSection section, EntityRow masterRow)
    {
        var text = section.Text ?? "";
        text = SubstitutePlaceholders(text, masterRow);

        var target = ResolveAlign(col.Item().PaddingTop(2), section.Align ?? "Left");
        var t = target.Text(text);
        if (section.FontSize.HasValue) t = t.FontSize(section.FontSize.Value);
        if (section.Bold == true) t = t.Bold();
        if (section.Italic == true) t.Italic();
    }

    /// <summary>
    /// Serves both as the page footer content and as an inline item. The time is local DateTime.Now
    /// at layout time in the invariant culture. The default format puts two spaces between date and
    /// time.
    /// </summary>
    private static void RenderCurrentTime(IContainer container, PdfTemplateSection section)
    {
        var fmt = section.DateTimeFormat ?? "dd/MM/yyyy  HH:mm:ss";
        var now = DateTime.Now.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
        var target = ResolveAlign(container.PaddingTop(4), section.Align ?? "Right");
        var t = target.Text(now);
        if (section.FontSize.HasValue) t = t.FontSize(section.FontSize.Value);
        if (section.Bold == true) t = t.Bold();
        if (section.Italic == true) t.Italic();
    }

    private static void RenderSeparator(ColumnDescriptor col, PdfTemplateSection section)
    {
        // Draws a light grey rule 1 pt thick by default, with 4 pt padding above and below.
        var thickness = section.Thickness ?? 1f;
        col.Item().PaddingVertical(4).LineHorizontal(thickness).LineColor(Colors.Grey.Lighten1);
    }

    /// <summary>
    /// Header cells are shaded, bordered and semibold, aligned by the column's Align through the
    /// same exact-case mapping as body cells.
    /// </summary>
    private static void HeaderCell(IContainer cell, string text, string? align = null)
    {
        cell.Background(Colors.Grey.Lighten3)
            .Border(1).BorderColor(Colors.Grey.Lighten1)
            .Padding(3)
            .MinWidth(0)
            .AlignCellContent(align)
            .Text(text).SemiBold();
    }

    /// <summary>
    /// Each call appends exactly one cell to the table; the caller's loop order decides which
    /// column it lands in.
    /// </summary>
    private static void BodyCell(TableDescriptor t, string text, string? align = null, bool bold = false, bool italic = false)
    {
        var cell = t.Cell()
            .Border(1).BorderColor(Colors.Grey.Lighten2)
            .Padding(3)
            .MinWidth(0)
            .AlignCellContent(align)
            .Text(text);

        if (bold) cell = cell.Bold();
        if (italic) cell = cell.Italic();
    }

    /// <summary>
    /// Draws a Code128 image of the trimmed text at 220 × 46 px, fitted into at most 210 × 42 pt.
    /// Blank text, or a generator that returns nothing, falls back to the plain text styled with
    /// the column's bold and italic flags. The 48 pt minimum height keeps barcode rows uniform.
    /// </summary>
    private static void BarcodeBodyCell(TableDescriptor t, string text, PdfTableColumn tc, string? align)
    {
        var barcodeCell = t.Cell()
            .Border(1).BorderColor(Colors.Grey.Lighten2)
            .Padding(4)
            .MinWidth(0)
            .MinHeight(48)
            .AlignMiddle()
            .AlignCellContent(align);

        var png = string.IsNullOrWhiteSpace(text) ? null : BarcodePng.CreateCode128(text.Trim(), width: 220, height: 46);
        if (png == null || png.Length == 0)
        {
            var fallback = barcodeCell.Text(text);
            if (tc.Bold == true) fallback = fallback.Bold();
            if (tc.Italic == true) fallback.Italic();
            return;
        }

        barcodeCell
            .MaxWidth(210)
            .Height(42)
            .Image(png)
            .FitArea();
    }

    private static void ImageBodyCell(
        TableDescriptor t,
        EntityRow row,
        PdfTableColumn tc,
        string? align,
        IPdfImagePathResolver? resolver)
    {
        // ImageMaxHeightPt defaults to 48 and is clamped to 20..120 pt. The cell's minimum height
        // adds 8 pt for its 4 pt top and bottom padding.
        var maxH = Math.Clamp(tc.ImageMaxHeightPt ?? 48f, 20f, 120f);
        var bytes = TryResolveDetailCellImageBytes(row, tc.Field, resolver);
        var cell = t.Cell()
            .Border(1).BorderColor(Colors.Grey.Lighten2)
            .Padding(4)
            .MinWidth(0)
            .MinHeight(maxH + 8)
            .AlignMiddle()
            .AlignCellContent(align);

        // The bordered cell already exists at this point, so a missing image still fills its
        // column slot.
        if (bytes is not { Length: > 0 })
            return;

        try
        {
            // If QuestPDF rejects the bytes as an image, the exception is swallowed and the cell
            // stays empty.
            cell.MaxWidth(140).Height(maxH).Image(bytes).FitArea();
        }
        catch
        {
            // Ignore unreadable image payloads in PDF output.
        }
    }

    /// <summary>
    /// Tries sources in order: a raw byte[] stored in the row, a "data:image" URI, the resolver
    /// given the trimmed text, and then bare Base64. A data URI with an undecodable payload returns
    /// null at once without reaching the resolver. One with no comma, or nothing after it, falls
    /// through to the later steps.
    /// </summary>
    private static byte[]? TryResolveDetailCellImageBytes(EntityRow row, string field, IPdfImagePathResolver? resolver)
    {
        if (string.IsNullOrWhiteSpace(field))
            return null;

        if (row.TryGetValue(field, out var raw))
        {
            if (raw is byte[] b && b.Length > 0)
                return b;
        }

        var text = row.GetValue(field, "");
        if (string.IsNullOrWhiteSpace(text))
            return null;

        if (text.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
        {
            var comma = text.IndexOf(',');
            if (comma > 0 && comma < text.Length - 1)
            {
                try { return Convert.FromBase64String(text[(comma + 1)..]); }
                catch { return null; }
            }
        }

        var trimmed = text.Trim();
        var fromFile = resolver?.TryLoad(trimmed);
        if (fromFile is { Length: > 0 })
            return fromFile;

        // Only long strings without backslashes are tried as bare Base64 ('/' belongs to the Base64
        // alphabet), so short codes and Windows paths are not decoded by mistake.
        if (trimmed.Length > 80 && !trimmed.Contains('\\'))
        {
            try { return Convert.FromBase64String(trimmed); }
            catch { /* not valid base64 */ }
        }

        return null;
    }

    /// <summary>
    /// Only the exact strings "Center" and "Right" match, case-sensitively; anything else,
    /// including "center", aligns left.
    /// </summary>
    private static IContainer ResolveAlign(IContainer container, string align) => align switch
    {
        "Center" => container.AlignCenter(),
        "Right" => container.AlignRight(),
        _ => container.AlignLeft()
    };

    /// <summary>
    /// Same mapping as ResolveAlign, written as a nullable extension for fluent cell chains; null
    /// aligns left.
    /// </summary>
    private static IContainer AlignCellContent(this IContainer container, string? align) => align switch
    {
        "Center" => container.AlignCenter(),
        "Right" => container.AlignRight(),
        _ => container.AlignLeft()
    };

    /// <summary>
    /// Applies when RenderAsQr is true or the field is "DataVietQR" in any case. It returns false,
    /// so the caller prints text instead, for a blank value or a failed QR build. On success it
    /// draws the optional semibold label above a 92 × 92 pt code.
    /// </summary>
    private static bool TryRenderQrField(IContainer container, PdfFieldBinding binding, string value)
    {
        if (binding.RenderAsQr != true && !string.Equals(binding.Field, "DataVietQR", StringComparison.OrdinalIgnoreCase))
            return false;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        var bytes = CreateQrPng(value.Trim());
        if (bytes is not { Length: > 0 })
            return false;

        container.Column(col =>
        {
            if (!string.IsNullOrWhiteSpace(binding.Label))
                col.Item().Text(binding.Label).SemiBold();

            col.Item()
                .Width(92)
                .Height(92)
                .Image(bytes)
                .FitArea();
        });
        return true;
    }

    /// <summary>
    /// Uses error-correction level Q, 8 pixels per module and a quiet zone. Any generator
    /// exception, such as a payload too long for a QR code, returns null.
    /// </summary>
    private static byte[]? CreateQrPng(string payload)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
            var qr = new PngByteQRCode(data);
            return qr.GetGraphic(8, drawQuietZones: true);
        }
        catch
        {
            return null;
        }
    }

    private static string FormatField(EntityRow row, PdfFieldBinding binding)
        => FormatField(row, binding.Field, binding.Format);

    /// <summary>
    /// A blank or missing value always becomes an empty string. Format names match exactly: "date"
    /// goes to FormatDate, "money" or "N0" to FormatMoney, any other non-empty format is applied as
    /// a numeric format string, and no format returns the raw text.
    /// </summary>
    private static string FormatField(EntityRow row, string field, string? format)
    {
        var raw = row.GetValue(field, "");
        if (string.IsNullOrWhiteSpace(raw)) return "";

        return format switch
        {
            "date" => FormatDate(raw),
            "money" or "N0" => FormatMoney(raw),
            _ => !string.IsNullOrEmpty(format) ? TryNumericFormat(raw, format) : raw
        };
    }

    /// <summary>
    /// Replaces {CurrentDate} and {Now}, with an optional ":format" and in any case, by local time
    /// (default dd/MM/yyyy). It then replaces {Key} for every row column, case-insensitively, with
    /// the raw unformatted value. Date tokens go first, so a row column named Now or CurrentDate is
    /// never substituted. Unknown tokens stay as written.
    /// </summary>
    private static string SubstitutePlaceholders(string template, EntityRow row)
    {
        if (!template.Contains('{')) return template;

        template = Regex.Replace(
            template,
            @"\{(?<name>CurrentDate|Now)(:(?<format>[^}]+))?\}",
            match =>
            {
                var fmt = match.Groups["format"].Success ? match.Groups["format"].Value : "dd/MM/yyyy";
                return DateTime.Now.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
            },
            RegexOptions.IgnoreCase);

        foreach (var kvp in row)
        {
            var token = "{" + kvp.Key + "}";
            if (template.Contains(token, StringComparison.OrdinalIgnoreCase))
                template = template.Replace(token, row.GetValue(kvp.Key, ""), StringComparison.OrdinalIgnoreCase);
        }

        return template;
    }

    private static string FormatDate(string raw)
    {
        // Parsed with the current culture; text that does not parse is returned unchanged.
        if (DateTime.TryParse(raw, out var dt))
            return dt.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return raw;
    }

    /// <summary>
    /// The invariant parse runs first without thousands separators, so "1234.5" reads the same in
    /// any culture. A comma is rejected there, which sends "1,5" to the current-culture parse;
    /// where comma is the decimal separator that gives 1.5, printed as "2". Output always uses
    /// invariant N0, e.g. 1234567 becomes "1,234,567".
    /// </summary>
    private static string FormatMoney(string raw)
    {
        if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var d)
            || decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out d))
            return d.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        return raw;
    }

    /// <summary>
    /// Same two-step parse as FormatMoney, then applies the caller's format invariantly, e.g.
    /// "1234.5" with "N2" gives "1,234.50". Non-numeric text is returned as is.
    /// </summary>
    private static string TryNumericFormat(string raw, string format)
    {
        if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var d)
            || decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out d))
            return d.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        return raw;
    }

    private static PageSize ResolvePageSize(PdfTemplate template)
    {
        var (width, height) = ResolvePageDimensionsPt(template);
        return new PageSize(width, height);
    }

    private static (float Width, float Height) ResolvePageDimensionsPt(PdfTemplate template)
    {
        float widthPt;
        float heightPt;

        // Custom millimetre dimensions win only when both are positive; otherwise PaperSize picks
        // a named size, and null or unmatched names fall back to A4.
        if (template.PageWidthMm is > 0 and var mm && template.PageHeightMm is > 0 and var heightMm)
        {
            widthPt = MmToPt(mm);
            heightPt = MmToPt(heightMm);
        }
        else
        {
            var basePage = template.PaperSize switch
            {
                "A5" => PageSizes.A5,
                "Letter" => PageSizes.Letter,
                "Legal" => PageSizes.Legal,
                "A3" => PageSizes.A3,
                _ => PageSizes.A4
            };
            widthPt = basePage.Width;
            heightPt = basePage.Height;
        }

        // Orientation is enforced after sizing: "Landscape" in any case makes width the larger
        // side, and any other value makes height larger. So a custom 297 × 210 mm page with no
        // orientation is swapped to 595.28 × 841.89 pt portrait.
        var isLandscape = string.Equals(template.Orientation, "Landscape", StringComparison.OrdinalIgnoreCase);
        if (isLandscape && widthPt < heightPt)
            (widthPt, heightPt) = (heightPt, widthPt);
        if (!isLandscape && widthPt > heightPt)
            (widthPt, heightPt) = (heightPt, widthPt);

        return (widthPt, heightPt);
    }
}
