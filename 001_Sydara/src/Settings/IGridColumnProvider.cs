/*
 * Grid column metadata contract: loading an entity's grid columns with optional fallback columns
 * and metadata, reading per-language display metadata and translated captions, and saving
 * visibility, display order and captions or deleting entries for columns no longer in the grid.
 */
using Sydara.Schema;

namespace Sydara.Settings;

public interface IGridColumnProvider
{
    /// <summary>
    /// Loads the grid column list from sp_Ad_m_Grid_Show_Columns_Load only.
    /// </summary>
    /// <param name="schema">Entity schema.</param>
    /// <param name="gridKey">Grid key (e.g., HoaDonBan). If empty, uses schema key.</param>
    Task<GridColumnMetadataResolution> LoadEntityColumnsAsync(EntitySchema schema, string gridKey, IReadOnlyList<EntityColumn>? fallbackColumns = null, IReadOnlyDictionary<string, ColumnDisplayMetadata>? fallbackMetadata = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, ColumnDisplayMetadata>> GetAsync(string langKey, IReadOnlyList<string> columnNames, CancellationToken cancellationToken = default);
    /// <summary>
    /// Saves visibility for one column; SaveColumnsVisibilityAsync does many in one call, both
    /// reporting a bool.
    /// </summary>
    Task<bool> SaveColumnVisibilityAsync(string langKey, string columnName, bool isVisible, CancellationToken cancellationToken = default);
    Task<bool> SaveColumnsVisibilityAsync(string langKey, IReadOnlyDictionary<string, bool> visibilityByColumn, CancellationToken cancellationToken = default);
    /// <summary>
    /// List position gives each column's display order.
    /// </summary>
    Task SaveColumnDisplayOrderAsync(string langKey, IReadOnlyList<string> orderedColumnNames, CancellationToken cancellationToken = default);
    Task SaveColumnCaptionAsync(string langKey, string columnName, string caption, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, string>> GetPreferredTranslatedCaptionsAsync(string langKey, IReadOnlyList<string> columnNames, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pass the names currently in the grid; stored metadata for other names is what deletion
    /// targets.
    /// </summary>
    Task<GridColumnMetadataCleanupResult> DeleteMissingColumnsAsync(string langKey, IReadOnlyList<string> currentGridColumnNames, CancellationToken cancellationToken = default);
}
