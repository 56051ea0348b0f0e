/*
 * Builds the PDF bytes for a retail invoice. It picks a template key, looks up a template, runs
 * field enrichment on the master row, and loads company info and logo. It then renders through the
 * template, or through a generic master-detail export when no template is found.
 * ResolveTemplateAsync tries the candidate keys in a fixed order across three lookups: the
 * in-memory cache first, then a database load into the cache, then the provider's Get.
 */
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Prints;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.HoaDonLe;

internal static class HoaDonLeInvoicePdfBuilder
{
    private const string PdfLoaiBaoCao = "HoaDonLe";
    private const string EmbeddedTemplateKey = "hoadonle";

    public static async Task<byte[]> BuildPdfBytesAsync(
        PdfTemplateProvider templateProvider,
        AppDatabase appDb,
        IPdfImagePathResolver pdfImagePathResolver,
        string entityKey,
        EntityRow masterRow,
        IReadOnlyList<EntityRow> detailRows,
        IStringLocalizer<SharedResource> localizer,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace entity key falls back to the embedded "hoadonle" key. Otherwise
        // surrounding whitespace is removed, and the result is used for both template lookup and
        // enrichment.
        var key = string.IsNullOrWhiteSpace(entityKey) ? EmbeddedTemplateKey : entityKey.Trim();
        var template = await ResolveTemplateAsync(templateProvider, key, cancellationToken);

        var master = masterRow;
        // Enrichment runs before rendering, with the same key used for the template lookup.
        MasterExportFieldEnricher.Apply(key, master, appDb);

        var companyValues = await MasterDetailPdfPreviewDataLoader.LoadCompanyInfoValuesAsync(appDb, cancellationToken);
        var companyLogoBytes = await MasterDetailPdfPreviewDataLoader.LoadCompanyLogoAsync(appDb, cancellationToken);

        // Without a template, the generic export gets the localized preview title and company
        // values, but not the logo or the image path resolver.
        return template is not null
            ? TemplatePdfRenderer.Render(
                template,
                master,
                detailRows,
                companyValues,
                companyLogoBytes,
                cancellationToken,
                pdfImagePathResolver)
            : MasterDetailPdfExport.Build(
                localizer["HoaDonLe_Edit_PrintPreview_Title"],
                master,
                detailRows,
                companyValues);
    }

    private static async Task<PdfTemplate?> ResolveTemplateAsync(
        PdfTemplateProvider templateProvider,
        string entityKey,
        CancellationToken cancellationToken)
    {
        // Candidate keys in priority order are the report type, the given key, then the embedded
        // key. Blanks are dropped and case-insensitive duplicates removed. For "hoadonle_a" the
        // list is ["HoaDonLe", "hoadonle_a"]; for "HOADONLE" it is only ["HoaDonLe"].
        var templateKeys = new[] { PdfLoaiBaoCao, entityKey.Trim(), EmbeddedTemplateKey }
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The first pass only reads the cache, so no database work happens when any candidate is
        // already cached.
        foreach (var key in templateKeys)
        {
            var cached = templateProvider.GetCached(key);
            if (cached is not null)
                return cached;
        }

        foreach (var key in templateKeys)
        {
            // Each key is loaded under the fixed report type and then read back from the cache.
            // The load call's own result, if any, is not used.
            await templateProvider.LoadFromDatabaseAsync(PdfLoaiBaoCao, key);
            var loaded = templateProvider.GetCached(key);
            if (loaded is not null)
                return loaded;
        }

        foreach (var key in templateKeys)
        {
            // As a last resort, Get is tried for each key in the same order. If every key returns
            // null, the caller falls back to the generic export.
            var merged = templateProvider.Get(key);
            if (merged is not null)
                return merged;
        }

        return null;
    }
}
