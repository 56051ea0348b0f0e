using Sydara.Schema;

namespace Sydara.Components.Shared;

/// <summary>Options of a schema column's dropdown (its SQL or stored procedure source).</summary>
public interface IDropdownDataRepository
{
    Task<IReadOnlyList<DropdownEditorOption>> SearchAsync(EntityColumn column, string? search, CancellationToken cancellationToken);
    Task<DropdownEditorOption?> FindAsync(EntityColumn column, string value, CancellationToken cancellationToken);
}
