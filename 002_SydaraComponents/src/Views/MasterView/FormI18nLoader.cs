/*
 * Builds a case-insensitive map from each distinct, non-blank schema column name to
 * ColumnDisplayMetadata. Each entry starts empty, then takes HeaderCaption from the form provider,
 * first under the schema's LangKey and then under the route entity key. The second lookup
 * overwrites the first.
 */
using Sydara.Schema;
using Sydara.Settings;
namespace Sydara.Components.Views.MasterView;
/// <summary>
/// Loads per-cell form captions (LangKey row) for query columns that match schema column names.
/// </summary>
internal static class FormI18nLoader
{
    public static async Task<IReadOnlyDictionary<string, ColumnDisplayMetadata>> LoadAsync(
        IFormProvider formProvider,
        EntitySchema? masterSchema,
        string? routeEntityKey,
        CancellationToken cancellationToken = default)
    {
        // Without a schema, the result is an empty map that still ignores case, matching the map
        // returned on success.
        if (masterSchema is null)
            return new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

        var names = masterSchema.Columns.Select(c => c.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (names.Count == 0)
            return new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

        // Every name gets a default entry, so callers find a key even when no caption is found.
        var merged = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in names)
            merged[n] = new ColumnDisplayMetadata();

        var langKey = (masterSchema.LangKey ?? "").Trim();
        var entityKey = (routeEntityKey ?? "").Trim();
        await MergeFormCaptionsFromKeyAsync(formProvider, merged, langKey, names, cancellationToken);
        // The second lookup is skipped when both keys are equal, ignoring case. For example, if
        // LangKey "A" gives "Mã" and entity key "B" gives "Code", the result is "Code". If "B"
        // returns a blank caption, "Mã" stays.
        if (!string.Equals(langKey, entityKey, StringComparison.OrdinalIgnoreCase))
            await MergeFormCaptionsFromKeyAsync(formProvider, merged, entityKey, names, cancellationToken);

        return merged;
    }

    private static async Task MergeFormCaptionsFromKeyAsync(
        IFormProvider formProvider,
        Dictionary<string, ColumnDisplayMetadata> target,
        string formKey,
        IReadOnlyList<string> names,
        CancellationToken cancellationToken)
    {
        // A blank key, such as a missing LangKey or route key, makes no provider call.
        if (string.IsNullOrWhiteSpace(formKey))
            return;
        var fromDb = await formProvider.GetFormI18nAsync(formKey, names, cancellationToken);
        foreach (var n in names)
        {
            // Names missing from the provider result, or with blank captions, keep their existing
            // entry.
            if (!fromDb.TryGetValue(n, out var meta) || string.IsNullOrWhiteSpace(meta.HeaderCaption))
                continue;
            var cap = meta.HeaderCaption!.Trim();
            if (!target.TryGetValue(n, out var cur))
                cur = new ColumnDisplayMetadata();
            // The with expression replaces only HeaderCaption and keeps any other metadata already
            // on the entry.
            target[n] = cur with { HeaderCaption = cap };
        }
    }
}
