/*
 * Describes one paged list query on an entity schema: page, size, optional search and sort,
 * soft-delete inclusion, plus optional parameter and filter dictionaries set only at
 * initialization.
 */
namespace Sydara.Schema;

using System.Collections.Generic;

public sealed record EntityListRequest(
  EntitySchema Schema,
  int Page,
  int PageSize,
  string? Search,
  string? SortColumn,
  bool SortDescending,
  bool IncludeSoftDeleted)
{
  /// <summary>
  /// Shorthand constructor: search and sort column null, SortDescending false, IncludeSoftDeleted
  /// false.
  /// </summary>
  public EntityListRequest(EntitySchema schema, int page, int pageSize)
    : this(schema, page, pageSize, null, null, false, false)
  {
  }

  public IReadOnlyDictionary<string, object?>? SqlParameters { get; init; }
  public IReadOnlyDictionary<string, object?>? QuickFilters { get; init; }
  public IReadOnlyDictionary<string, object?>? FixedListFilters { get; init; }
}
