using System;
using System.Collections.Generic;
using System.Linq;
using Sydara.Schema;

namespace Sydara.Components.SchemaMenu;

public partial class SchemaMenuTab
{
    /// <summary>Nav menu groups in <c>instance/{customerId}/schema/nav_menu.json</c> vs Schema Menu (entity / LOB tag) only.</summary>
    IReadOnlyList<SchemaMenuTreeGroup> BuildSchemaMenuTreeGroups()
    {
        string search = _schemaExplorerSearch.Trim();
        List<NavMenuGroupView> groups = NavMenuRepository.GetNavMenuGroups()
            .Where(static g => !string.Equals(g.Id, "settings", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Collected across every group before search filtering, so an entity placed in any group
        // never falls into the unassigned bucket, even when the search hides it there.
        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<SchemaMenuTreeGroup>();

        foreach (NavMenuGroupView g in groups)
        {
            // A per-group set, so an entity listed twice in one group shows once, while it may
            // still appear under several groups.
            var keysInGroup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (NavMenuItemView mi in g.Items)
            {
                string ek = (mi.EntityKey ?? "").Trim();
                if (ek.Length == 0)
                    continue;
                // Uses the casing from _entityKeys for display and dedup; menu items naming
                // unknown entities are skipped.
                string? match = _entityKeys.FirstOrDefault(
                    k => string.Equals(k, ek, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                    continue;
                keysInGroup.Add(match);
                assigned.Add(match);
            }

            var filteredKeys = keysInGroup
                .Where(k => MatchesSchemaSearch(k, search))
                .OrderBy(static k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Groups left with no keys after the search are dropped entirely.
            if (filteredKeys.Count == 0)
                continue;
            list.Add(new SchemaMenuTreeGroup
            {
                GroupId = g.Id,
                Title = string.IsNullOrWhiteSpace(g.Title) ? g.Id : g.Title,
                EntityKeys = filteredKeys,
            });
        }

        var unassigned = _entityKeys
            .Where(k => !assigned.Contains(k))
            .Where(k => MatchesSchemaSearch(k, search))
            .OrderBy(static k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The unassigned bucket is always appended last and only when non-empty; its title is left
        // empty.
        if (unassigned.Count > 0)
        {
            list.Add(new SchemaMenuTreeGroup
            {
                GroupId = "__unassigned__",
                Title = "",
                EntityKeys = unassigned,
            });
        }

        return list;
    }

    /// <summary>First path segment for tree display (e.g. <c>Patients</c> from <c>Patients/Patient</c>).</summary>
    static string GetEntityFolderName(string entityKey)
    {
        string t = entityKey.Trim();
        int slash = t.IndexOf('/');
        // Covers both no slash (-1) and a leading slash (0), so "/Patient" and "Patient" both go
        // to "(root)".
        if (slash <= 0)
            return "(root)";
        return t[..slash];
    }

    string BuildPreviewUrl(string entityKey)
    {
        string ek = (entityKey ?? "").Trim();
        if (ek.Length == 0)
            return Nav.ToAbsoluteUri("/").ToString();

        // Prefer the real authored route when the entity is placed in a Nav Menu item. This renders the
        // normal runtime page (route → IEntityPageProvider) inside the preview iframe, instead of the
        // Designer-bound route (/dm/{key}) which often 404s for entities whose provider uses instance
        // route parameters (e.g. Materials provider has no EntityKey; route is /inventory/material?showDeleted=...).
        if (TryFindMenuItemForEntity(ek, out DesignerMenuGroupConfig? hitGroup, out DesignerMenuItemConfig? hitItem)
            && hitGroup is not null
            && hitItem is not null)
        {
            string itemHref = (hitItem.Href ?? "").Trim();
            if (itemHref.Length > 0)
            {
                // A leading slash makes ToAbsoluteUri resolve against the app base.
                if (!itemHref.StartsWith('/')) itemHref = "/" + itemHref;
                // href may legitimately carry a query string (e.g. "?showDeleted=false"); preserve it.
                return Nav.ToAbsoluteUri(itemHref).ToString();
            }
            string segment = (hitGroup.Id ?? "").Trim().Trim('/');
            string path = (hitItem.Path ?? "").Trim().Trim('/');
            if (segment.Length > 0)
            {
                // With no item path the entity key is the route, e.g. group "inventory" and key
                // "Materials" give "/inventory/Materials".
                string route = path.Length > 0 ? path : ek;
                return Nav.ToAbsoluteUri("/" + segment + "/" + route.Trim().Trim('/')).ToString();
            }
        }

        // Fallback: attempt the Designer-bound route. Kept so previews for entities that are not yet
        // placed in the Navigation still surface a best-effort render instead of a blank iframe.
        string escaped = Uri.EscapeDataString(ek);
        // EscapeDataString encodes '/', so "Patients/Patient" becomes the single segment
        // "Patients%2FPatient".
        return Nav.ToAbsoluteUri("/dm/" + escaped).ToString();
    }

    bool CanOpenFullPagePreview()
    {
        if (string.IsNullOrWhiteSpace(_selectedEntityKey))
            return false;
        return _providerEntityKeys.Contains(_selectedEntityKey.Trim());
    }

    void ReloadPreview()
    {
        if (!CanOpenFullPagePreview())
        {
            // Only entities in _providerEntityKeys get a preview; others clear the iframe address.
            _previewUrl = "";
            return;
        }

        // Force the iframe to reload when the selection doesn't change URL (e.g. user clicks Reload).
        // A timestamp guarantees a fresh render per click.
        var builder = new UriBuilder(BuildPreviewUrl(_selectedEntityKey!));
        // Two clicks in the same millisecond yield the same URL.
        string marker = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        string existingQuery = builder.Query.TrimStart('?');
        builder.Query = (existingQuery.Length > 0 ? existingQuery + "&" : "") + "preview=" + Uri.EscapeDataString(marker);
        _previewUrl = builder.Uri.ToString();
    }
}
