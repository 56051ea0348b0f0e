using System.Text.Json;
using Sydara.Schema;

namespace Sydara.Components.SchemaMenu;

/// <summary>The base schema for an entity key that has no stored schema yet.</summary>
public static class SchemaEntityTitleResolver
{
    /// <summary>JSON of a schema holding only the key and a title taken from its last path segment ("Kho/PhieuNhap" gives "PhieuNhap").</summary>
    public static string ResolveWithFallback(string entityKey)
    {
        var key = (entityKey ?? "").Trim();
        var title = key[(key.LastIndexOf('/') + 1)..];
        return JsonSerializer.Serialize(new EntitySchema { EntityKey = key, Title = title.Length > 0 ? title : key }, SchemaMenuDesignerLogic.JsonOpts);
    }
}
