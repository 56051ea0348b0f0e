using System.Text.Json;
using Sydara.Schema;

namespace Sydara.Audit;

/// <summary>
/// Turns a saved master row and its detail rows into the AuditData document ("m" = master
/// fields, "f" = detail field names, "d" = detail rows) and hands it to the writer.
/// </summary>
public static class EntitySaveAudit
{
    public static Task WriteMasterDetailAsync(
        string entityKey,
        EntitySchema masterSchema,
        EntitySchema? detailSchema,
        EntityRow master,
        IEnumerable<EntityRow>? detailRows,
        string action,
        IAuditLogWriter writer,
        CancellationToken cancellationToken = default)
    {
        var pk = master.GetPrimaryKeyValue(masterSchema);
        if (string.IsNullOrWhiteSpace(pk))
            return Task.CompletedTask;

        var data = new AuditData { Info = Snapshot(masterSchema, master) };
        if (detailSchema != null)
        {
            data.ItemFields = detailSchema.Columns.Select(c => c.Name).ToList();
            data.Items = (detailRows ?? []).Select(r => Snapshot(detailSchema, r)).Where(d => d.Count > 0).ToList();
        }

        return writer.WriteAsync(new AuditLogEntry
        {
            // AuditEntityTypeMap types entities by table (S00T_KhachHang); the screen's key is the fallback.
            EntityKey = string.IsNullOrWhiteSpace(masterSchema.TableName) ? entityKey : masterSchema.TableName,
            Action = action,
            PrimaryKey = pk.Trim(),
            PayloadJson = JsonSerializer.Serialize(data)
        }, cancellationToken);
    }

    /// <summary>Schema columns that hold a non-blank value, keyed by column name.</summary>
    private static Dictionary<string, object> Snapshot(EntitySchema schema, EntityRow row)
    {
        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var col in schema.Columns)
        {
            var v = row.GetValue(col.Name, "");
            if (v.Length > 0)
                d[col.Name] = v;
        }
        return d;
    }
}
