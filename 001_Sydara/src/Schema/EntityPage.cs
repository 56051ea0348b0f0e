namespace Sydara.Schema;

using System;
using System.Collections.Generic;

/// <summary>
/// One page of entity rows together with the matching total.
/// </summary>
/// <param name="Items">The rows on this page.</param>
/// <param name="TotalCount">Total rows matching the query, across all pages.</param>
/// <param name="Page">The page number.</param>
/// <param name="PageSize">The page size used.</param>
public sealed record EntityPage(
  IReadOnlyList<EntityRow> Items,
  int TotalCount,
  int Page,
  int PageSize)
{
  /// <summary>Number of pages implied by <see cref="TotalCount"/> and <see cref="PageSize"/> (at least 1, or 0 when <see cref="PageSize"/> is 0).</summary>
  public int PageCount => this.PageSize > 0 ? Math.Max(1, (int)Math.Ceiling((double)this.TotalCount / this.PageSize)) : 0;
}
