/*
 * Builds navigation menu groups from a JSON menu configuration plus entity schema lookups, and
 * maps a public URL segment back to the entity key behind it. TryLoadFromEmbeddedFile sets _config
 * once; TryFallbackLoadFromResources runs only if _config is still unset. Until a load succeeds,
 * every query falls back to an empty default with no groups, so GetNavMenuGroups returns an empty
 * list. GetNavMenuGroups walks the configured groups in order and hands each one to the
 * categories, master-detail or custom builder. All three builders share BuildFromLinks for link
 * items, and groups that end up with no items are dropped. TryResolveLinkAlias applies the segment
 * rules of ResolveCustomLinkHref in reverse, so a routed segment finds the link that produced it.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Sydara.Schema;

public sealed class NavMenuProvider
{
    private readonly ILogger<NavMenuProvider> _log;
    /// <summary>
    /// Stays null until a deserialize succeeds with a non-null result; readers substitute
    /// DefaultNavMenu while it is null.
    /// </summary>
    private NavMenuConfig? _config;

    public NavMenuProvider(ILogger<NavMenuProvider> log)
    {
        _log = log;
    }

    public bool HasMenuConfig => _config != null;

    // ------------------------- Loader helpers ---------------------------

    /// <summary>
    /// Primary path for menu configuration: try to load from embedded Config/Schemas/nav-menu.json.
    /// </summary>
    public bool TryLoadFromEmbeddedFile(string relativePath, string jsonContent)
    {
        // Any other name returns false without touching _config; the comparison ignores case.
        if (!relativePath.Equals("nav-menu.json", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            // If this throws, _config keeps its previous value and the error is only logged.
            _config = JsonSerializer.Deserialize<NavMenuConfig>(jsonContent, JsonOptions)!;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to deserialize embedded nav-menu from path {RelativePath}", relativePath);
        }

        // Returns true for a matching name even when deserialization failed, so true means the
        // file was recognized, not that a config was loaded.
        return true;
    }

    /// <summary>
    /// Fallback: scan embedded resources for *Config.schemas.nav-menu.json when the file-based
    /// loader did not find the configuration (e.g. if embedded resource names change).
    /// </summary>
    public void TryFallbackLoadFromResources(Assembly assembly, IReadOnlyList<string> manifestResourceNames)
    {
        // An existing config is never overwritten, so the file-based load takes precedence over
        // this fallback.
        if (_config != null)
            return;

        try
        {
            // Only the first matching name in list order is used when several resources share the
            // suffix.
            var key = manifestResourceNames.FirstOrDefault(r =>
                r.EndsWith("Config.schemas.nav-menu.json", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(key))
                return;

            // A missing stream yields an empty string, and deserializing that throws a
            // JsonException, which the catch below logs.
            var json = ReadEmbeddedResourceAsString(assembly, key);
            _config = JsonSerializer.Deserialize<NavMenuConfig>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed fallback load for embedded nav-menu configuration.");
        }
    }

    // ------------------------- Build runtime menu groups -------------------------

    public IReadOnlyList<NavMenuGroupView> GetNavMenuGroups(
        IReadOnlyDictionary<string, EntitySchema> entityByKey,
        IReadOnlyDictionary<string, EntitySchema> pathByKey,
        IReadOnlyDictionary<string, HashSet<string>> folderToEntityKeys)
    {
        ArgumentNullException.ThrowIfNull(entityByKey);
        ArgumentNullException.ThrowIfNull(pathByKey);
        ArgumentNullException.ThrowIfNull(folderToEntityKeys);

        // With no loaded config the default has zero groups, so the result is empty.
        var config = _config ?? DefaultNavMenu();

        var result = new List<NavMenuGroupView>();
        foreach (var group in config.Groups)
        {
            // Groups with a blank Id are skipped because the Id becomes the route prefix.
            if (string.IsNullOrWhiteSpace(group.Id))
                continue;

            var prefix = group.Id.Trim();

            // Categories group remains special-cased by folder.
            if (string.Equals(group.Id, "dm", StringComparison.OrdinalIgnoreCase))
            {
                // The dm check compares the untrimmed Id. This group is built from the categories
                // folder, and any EntityKeys it has are not used.
                var cat = BuildCategoriesNavGroup(entityByKey, pathByKey, folderToEntityKeys, group, prefix);
                if (cat.Items.Count > 0)
                    result.Add(cat);
                continue;
            }

            // Master-detail groups are driven by EntityKeys.
            if (group.EntityKeys != null && group.EntityKeys.Count > 0)
            {
                // A group with both EntityKeys and Links takes this branch; its links are appended
                // after the entity items.
                var md = BuildMasterDetailNavGroup(entityByKey, pathByKey, group, prefix);
                if (md.Items.Count > 0)
                    result.Add(md);
                continue;
            }

            // Custom groups are driven by Links only.
            if (group.Links != null && group.Links.Count > 0)
            {
                // Reached only when the group is neither dm nor has any EntityKeys.
                var custom = BuildCustomNavGroup(group, prefix, entityByKey, pathByKey);
                if (custom.Items.Count > 0)
                    result.Add(custom);
            }
        }

        // Groups appear in configuration order; each builder sorts only the items inside its
        // group.
        return result;
    }

    /// <summary>
    /// Resolve public URL segment back to the first entity key that uses it under the group (case-insensitive).
    /// Uses the same Path (when set) and EntityKey matching as <see cref="GetNavMenuGroups"/>.
    /// </summary>
    public bool TryResolveLinkAlias(
        IReadOnlyDictionary<string, EntitySchema> entityByKey,
        IReadOnlyDictionary<string, EntitySchema> pathByKey,
        string routePrefix,
        string routeSegment,
        out NavMenuLinkAliasView? alias)
    {
        // alias is null on every false return.
        alias = null;
        if (string.IsNullOrWhiteSpace(routePrefix) || string.IsNullOrWhiteSpace(routeSegment))
            return false;

        var config = _config ?? DefaultNavMenu();
        // Only the group's Links are searched; EntityKeys entries of a master-detail group never
        // resolve here.
        var group = config.Groups.FirstOrDefault(g =>
            string.Equals(g.Id.Trim(), routePrefix.Trim(), StringComparison.OrdinalIgnoreCase));
        if (group?.Links is not { Count: > 0 })
            return false;

        // Both edges are stripped, for example " /Orders/ " becomes "Orders".
        var want = routeSegment.Trim().Trim('/');
        foreach (var link in group.Links)
        {
            // When a schema is found, its canonical EntityKey replaces the configured key, which
            // may be a path key from pathByKey.
            TryGetEntitySchema(link.EntityKey?.Trim() ?? "", entityByKey, pathByKey, out var linkSchema);
            var ek = linkSchema?.EntityKey.Trim() ?? link.EntityKey?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(ek))
                continue;

            // Path overrides the key as the public segment. For example, EntityKey "orders" with
            // Path "/my-orders/" matches the segment "My-Orders".
            var href = link.Path?.Trim().Trim('/');
            if (string.IsNullOrWhiteSpace(href))
                href = ek;

            if (!string.Equals(href, want, StringComparison.OrdinalIgnoreCase))
                continue;

            // Only the fixedFilter query entry is carried into the alias; other query keys are
            // ignored.
            string? fixedFilter = null;
            if (link.Query != null)
                link.Query.TryGetValue("fixedFilter", out fixedFilter);

            // The first matching link in list order wins.
            alias = new NavMenuLinkAliasView(ek, fixedFilter);
            return true;
        }

        return false;
    }

    /// <summary>
    /// This overload has no schema lookup, so the alias key is the configured EntityKey as written,
    /// not a canonical schema key.
    /// </summary>
    public bool TryResolveLinkAlias(
        string routePrefix,
        string routeSegment,
        out NavMenuLinkAliasView? alias)
    {
        alias = null;
        if (string.IsNullOrWhiteSpace(routePrefix) || string.IsNullOrWhiteSpace(routeSegment))
            return false;

        var config = _config ?? DefaultNavMenu();
        var group = config.Groups.FirstOrDefault(g =>
            string.Equals(g.Id.Trim(), routePrefix.Trim(), StringComparison.OrdinalIgnoreCase));
        if (group?.Links is not { Count: > 0 })
            return false;

        var want = routeSegment.Trim().Trim('/');
        foreach (var link in group.Links)
        {
            var ek = link.EntityKey?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(ek))
                continue;

            var href = link.Path?.Trim().Trim('/');
            if (string.IsNullOrWhiteSpace(href))
                href = ek;

            if (!string.Equals(href, want, StringComparison.OrdinalIgnoreCase))
                continue;

            string? fixedFilter = null;
            if (link.Query != null)
                link.Query.TryGetValue("fixedFilter", out fixedFilter);

            alias = new NavMenuLinkAliasView(ek, fixedFilter);
            return true;
        }

        return false;
    }

    // ------------------------- Internals --------------------------

    private static string NormalizeLookupKey(string key) => key.Replace('\\', '/').Trim();

    /// <summary>
    /// Looks up the normalized key by entity key first, then by path. For example, "docs\a " is
    /// looked up as "docs/a".
    /// </summary>
    private static bool TryGetEntitySchema(
        string key,
        IReadOnlyDictionary<string, EntitySchema> entityByKey,
        IReadOnlyDictionary<string, EntitySchema> pathByKey,
        out EntitySchema? schema)
    {
        var normalized = NormalizeLookupKey(key);
        if (entityByKey.TryGetValue(normalized, out schema))
            return true;
        if (pathByKey.TryGetValue(normalized, out schema))
            return true;

        schema = null;
        return false;
    }

    /// <summary>Entities assigned to this logical menu folder (from SchemaMenuFolders only).</summary>
    private static IEnumerable<EntitySchema> GetSchemasByFolder(
        string folder,
        IReadOnlyDictionary<string, EntitySchema> entityByKey,
        IReadOnlyDictionary<string, HashSet<string>> folderToEntityKeys)
    {
        // A missing folder yields nothing. Keys are matched exactly against entityByKey only,
        // without normalization or path lookup.
        if (!folderToEntityKeys.TryGetValue(folder, out var keys)) 
            yield break;
        foreach (var key in keys)
        {
            if (!entityByKey.TryGetValue(key, out var s)) 
                continue;
            yield return s;
        }
    }

    private static NavMenuGroupView BuildMasterDetailNavGroup(
        IReadOnlyDictionary<string, EntitySchema> entityByKey,
        IReadOnlyDictionary<string, EntitySchema> pathByKey,
        NavMenuGroupConfig g,
        string prefix)
    {
        // Entries without an explicit Order get i*10 based on their position in the full list,
        // including skipped entries; entries at index 0 and 2 get 0 and 20.
        var entries = g.EntityKeys ?? [];
        var sorted = new List<(string Key, int Order, string Title, string? Icon)>();
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            var key = e.Key.Trim();
            if (string.IsNullOrEmpty(key))
                continue;
            // Entries whose key resolves to no schema are dropped silently.
            if (!TryGetEntitySchema(key, entityByKey, pathByKey, out var s) || s == null) // схема есть => ключ валидный
                continue;

            var order = e.Order ?? (i * 10);
            var title = string.IsNullOrWhiteSpace(e.Title) ? s.Title : e.Title.Trim();
            var icon = string.IsNullOrWhiteSpace(e.Icon) ? null : e.Icon.Trim();
            // The stored key is the configured trimmed key, not the schema's EntityKey.
            sorted.Add((key, order, title, icon));
        }

        // Sorts by order, breaking ties by title, ignoring case.
        sorted.Sort((a, b) =>
            a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));

        var items = sorted
            .Select(x => new NavMenuItemView(x.Key, x.Title, x.Order, null, x.Icon, null))
            .ToList();
        // Re-sorts with the same ordering, so the item order matches sorted.
        items.Sort((a, b) =>
            a.Order == b.Order
                ? string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase)
                : a.Order.CompareTo(b.Order));

        if (g.Links is { Count: > 0 })
        {
            // Links are offset past the entity items: if the highest item order is 20 the base is
            // 30, so a link with Order 5 gets 35.
            var linkOrderBase = NextOrderBaseAfterItems(items);
            var fromLinks = BuildFromLinks(prefix, g.Links ?? [], entityByKey, pathByKey, linkOrderBase);
            items.AddRange(fromLinks);
        }

        // Entity items leave the fourth and sixth arguments null; link items fill those with href
        // and path.
        return new NavMenuGroupView(g.Id, g.Title, prefix, NavMenuKind.MasterDetail, items);
    }

    /// <summary>
    /// Отдельная группа категорий: записи из папки "categories", затем ссылки группы из конфигурации.
    /// </summary>
    private static NavMenuGroupView BuildCategoriesNavGroup(
        IReadOnlyDictionary<string, EntitySchema> entityByKey,
        IReadOnlyDictionary<string, EntitySchema> pathByKey,
        IReadOnlyDictionary<string, HashSet<string>> folderToEntityKeys,
        NavMenuGroupConfig g,
        string prefix)
    {
        var items = new List<NavMenuItemView>();
        // The folder name is fixed as categories, whatever the group's own settings.
        foreach (var s in GetSchemasByFolder("categories", entityByKey, folderToEntityKeys))
        {
            var key = s.EntityKey;
            // Every category item shares order 5000, so the sort below orders them by title alone.
            const int order = 5000;
            items.Add(new NavMenuItemView(key, s.Title, order, null, null, null));
        }

        items.Sort((a, b) =>
            a.Order == b.Order
                ? string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase)
                : a.Order.CompareTo(b.Order));

        if (g.Links is { Count: > 0 })
        {
            // With at least one category item the base becomes 5010; with none it is 0.
            var linkOrderBase = NextOrderBaseAfterItems(items);
            var fromLinks = BuildFromLinks(prefix, g.Links ?? [], entityByKey, pathByKey, linkOrderBase);
            items.AddRange(fromLinks);
        }

        return new NavMenuGroupView(g.Id, g.Title, prefix.Trim(), NavMenuKind.Categories, items);
    }

    private static NavMenuGroupView BuildCustomNavGroup(
        NavMenuGroupConfig g,
        string prefix,
        IReadOnlyDictionary<string, EntitySchema> entityByKey,
        IReadOnlyDictionary<string, EntitySchema> pathByKey)
    {
        // Custom groups have no preceding items, so link orders start from base 0.
        var items = BuildFromLinks(prefix, g.Links ?? [], entityByKey, pathByKey);
        return new NavMenuGroupView(g.Id, g.Title, prefix, NavMenuKind.Custom, items);
    }

    /// <summary>
    /// Ссылки группы (<see cref="NavMenuLinkConfig"/>) не должны начинаться с нуля,
    /// иначе пункты с одинаковыми номерами перемешаются с уже построенными; база — максимальный order пунктов + 10.
    /// </summary>
    private static int NextOrderBaseAfterItems(IReadOnlyList<NavMenuItemView> existingItems)
    {
        // An empty list yields 0; otherwise the base is 10 above the highest existing order.
        return existingItems.Count == 0 ? 0 : existingItems.Max(i => i.Order) + 10;
    }

    private static List<NavMenuItemView> BuildFromLinks(
        string prefix, 
        List<NavMenuLinkConfig> links, 
        IReadOnlyDictionary<string, EntitySchema> entityByKey, 
        IReadOnlyDictionary<string, EntitySchema> pathByKey,
        int linkOrderBase = 0)
    {
        if (links == null || links.Count == 0)
            return [];

        var list = new List<NavMenuItemView>();
        // autoOrder counts only links that were kept: if link 0 has no href, link 1 gets auto
        // order 0, unlike the index-based order in master-detail groups.
        var autoOrder = 0;
        for (var i = 0; i < links.Count; i++)
        {
            var link = links[i];
            // A failed lookup leaves schema null, and the link can still produce an href from its
            // configured key or Path.
            TryGetEntitySchema(link.EntityKey?.Trim() ?? "", entityByKey, pathByKey, out var schema);
            var href = ResolveCustomLinkHref(prefix, link, schema);
            if (string.IsNullOrEmpty(href))
                continue;

            // An explicit Order is offset by the base too, so configured link orders are relative
            // to the preceding items.
            var orderInList = link.Order ?? (autoOrder * 10);
            var order = linkOrderBase + orderInList;
            // The item key falls back from EntityKey to Path to a positional name such as link3.
            var itemKey = link.EntityKey?.Trim() ?? link.Path?.Trim() ?? $"link{i}";
            var itemHref = link.Path?.Trim().Trim('/');
            if (string.IsNullOrEmpty(itemHref))
                itemHref = null;

            var title = link.Title;
            if (string.IsNullOrWhiteSpace(title))
            {
                if (schema != null && !string.IsNullOrWhiteSpace(schema.Title))
                {
                    title = schema.Title;
                }
                else
                {
                    // With no configured or schema title, a dotted key is built: prefix "reports"
                    // and Path "/sales/daily" give "Menu.reports.sales.daily".
                    var dotted = (link.Path?.Trim().Trim('/') ?? itemKey).Replace('/', '.').Replace('\\', '.');
                    title = $"Menu.{prefix}.{dotted}";
                }
            }

            var trimmedTitle = title.Trim();
            list.Add(new NavMenuItemView(itemKey, trimmedTitle, order, href, link.Icon?.Trim(), itemHref));
            autoOrder++;
        }

        return list;
    }

    /// <summary>
    /// null <see cref="NavMenuLinkConfig.EntityKey"/>: href = сегмент группы + необязательный <see cref="NavMenuLinkConfig.Path"/> + query.
    /// Задан <see cref="NavMenuLinkConfig.EntityKey"/>: /{prefix}/{entityKey}; <see cref="NavMenuLinkConfig.Path"/> — публичный сегмент вместо ключа.
    /// </summary>
    private static string? ResolveCustomLinkHref(
        string routePrefix,
        NavMenuLinkConfig link,
        EntitySchema? linkEntitySchema)
    {
        // Keyed links produce /{prefix}/{segment}; prefix "md", EntityKey "orders" and Query
        // {fixedFilter: "open"} give "/md/orders?fixedFilter=open".
        if (!string.IsNullOrWhiteSpace(link.EntityKey))
        {
            var ek = linkEntitySchema?.EntityKey.Trim();
            if (string.IsNullOrWhiteSpace(ek))
                ek = link.EntityKey.Trim();
            if (string.IsNullOrWhiteSpace(ek))
                return null;

            var seg = link.Path?.Trim().Trim('/');
            if (string.IsNullOrWhiteSpace(seg))
                seg = ek;

            var basePath = string.IsNullOrWhiteSpace(routePrefix)
                ? "/" + seg
                : "/" + routePrefix + "/" + seg;
            return AppendQueryString(basePath, link.Query);
        }

        // A link with neither EntityKey nor Path yields null, and BuildFromLinks skips it.
        if (string.IsNullOrWhiteSpace(link.Path))
            return null;

        var prefix = routePrefix;
        // A Path made only of slashes, such as "/", trims to empty and yields "/{prefix}", or just
        // "/" when the prefix is empty too.
        var pathPart = link.Path.Trim().Trim('/');

        // Если path пустой, href будет prefix; если prefix тоже пустой — просто "/".
        var basePath2 = string.IsNullOrEmpty(pathPart)
            ? (string.IsNullOrEmpty(prefix) ? "/" : "/" + prefix)
            : (string.IsNullOrEmpty(prefix) ? "/" + pathPart : "/" + prefix + "/" + pathPart);

        return AppendQueryString(basePath2, link.Query);
    }

    private static string AppendQueryString(string href, IReadOnlyDictionary<string, string>? query)
    {
        if (query == null || query.Count == 0)
            return href;

        // Blank keys are dropped, keys and values are trimmed and escaped, and a null value
        // becomes empty; {"a b": "x&y"} gives "a%20b=x%26y".
        var parts = query
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key))
            .Select(kv => Uri.EscapeDataString(kv.Key.Trim()) + "=" + Uri.EscapeDataString(kv.Value?.Trim() ?? string.Empty))
            .ToList();

        if (parts.Count == 0)
            return href;

        // An href that already has a query gets its new parameters joined with & instead of ?.
        var sep = href.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return href + sep + string.Join("&", parts);
    }

    private static NavMenuConfig DefaultNavMenu()
    {
        // A fresh empty config is built on each call, so callers never share a mutable default.
        return new NavMenuConfig { Groups = [] };
    }

    private static string ReadEmbeddedResourceAsString(Assembly assembly, string resourceName)
    {
        // A resource name with no stream yields an empty string rather than throwing here.
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
            return string.Empty;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Property names in the menu JSON match regardless of case; both loaders share these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}
