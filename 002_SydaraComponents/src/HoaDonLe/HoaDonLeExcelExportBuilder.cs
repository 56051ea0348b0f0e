/*
 * Produces an .xlsx export by filling a template with one master row, its detail rows and the
 * company info. The template is looked up in order: from the database, then from a resource
 * embedded in the export assembly, then from whatever the template service gets or seeds; the
 * first non-null result is used. MasterExportFieldEnricher.Apply runs on the master row before
 * MasterDetailTemplateXlsxExport builds the final workbook bytes.
 */
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Prints;
using Sydara.Schema;

namespace Sydara.Components.HoaDonLe;

internal static class HoaDonLeExcelExportBuilder
{
    public static async Task<byte[]> BuildXlsxBytesAsync(
        SysReportExcelTemplateService excelTemplateService,
        IEntityRepository repository,
        AppDatabase appDb,
        IPdfImagePathResolver? pdfImagePathResolver,
        string reportKey,
        EntitySchema masterSchema,
        EntitySchema detailSchema,
        EntityRow masterRow,
        IReadOnlyList<EntityRow> detailRows,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(excelTemplateService);
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(appDb);
        ArgumentNullException.ThrowIfNull(masterSchema);
        ArgumentNullException.ThrowIfNull(detailSchema);
        ArgumentNullException.ThrowIfNull(masterRow);
        ArgumentNullException.ThrowIfNull(detailRows);

        // A blank key falls back to hoadonle; any other key is trimmed, e.g. " hd " becomes "hd".
        var key = string.IsNullOrWhiteSpace(reportKey) ? "hoadonle" : reportKey.Trim();

        var templateBytes = await excelTemplateService.TryGetEntityXlsxTemplateFromDatabaseAsync(key, cancellationToken)
            ?? await TryLoadEmbeddedMasterDetailTemplateXlsxBytesAsync(key, cancellationToken)
            ?? await excelTemplateService.GetOrSeedEntityXlsxTemplateAsync(key, updatedBy: null, cancellationToken);

        // An empty array also counts as missing here, but it would already have ended the ??
        // chain, since only null moves on to the next source.
        if (templateBytes is null || templateBytes.Length == 0)
            throw new InvalidOperationException("Template file not found: " + key + ".xlsx");

        MasterExportFieldEnricher.Apply(key, masterRow, appDb);

        var companyInfo = await repository.GetCompanyInfoValuesAsync();
        return MasterDetailTemplateXlsxExport.BuildFromTemplateMasterWithDetail(
            templateBytes,
            masterSchema,
            masterRow,
            detailSchema,
            detailRows,
            companyInfo,
            pdfImagePathResolver);
    }

    private static async Task<byte[]?> TryLoadEmbeddedMasterDetailTemplateXlsxBytesAsync(string entityKey, CancellationToken cancellationToken)
    {
        var key = (entityKey ?? "").Trim();
        if (string.IsNullOrEmpty(key)) return null;

        var asm = typeof(MasterDetailTemplateXlsxExport).Assembly;
        var suffix = key + ".xlsx";
        // Takes the first resource under Resources.templates. whose name ends with key + ".xlsx",
        // compared case-insensitively; a short key such as "le" would also match a name ending in
        // "hoadonle.xlsx".
        var name = asm.GetManifestResourceNames().FirstOrDefault(n =>
            n.StartsWith("Resources.templates.", StringComparison.Ordinal)
            && n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (name is null)
            return null;

        // Returns null rather than throwing when the resource stream cannot be opened, so the
        // caller moves on to the seeded template.
        await using var s = asm.GetManifestResourceStream(name);
        if (s is null)
            return null;

        await using var ms = new MemoryStream();
        // The bytes are copied into a MemoryStream so the resource stream can be disposed before
        // the array is returned.
        await s.CopyToAsync(ms, cancellationToken);
        return ms.ToArray();
    }
}
