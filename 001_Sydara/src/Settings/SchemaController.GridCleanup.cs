/*
 * Records returned by grid column metadata cleanup and resolution: deleted-row and missing-column
 * counts, plus columns paired with string-keyed display metadata.
 */
using System.Collections.Generic;
using Sydara.Schema;

namespace Sydara.Settings;

public sealed record GridColumnMetadataCleanupResult(
    int DeletedModuleGridRows,
    int DeletedI18nRows,
    int MissingModuleGridColumns);

public sealed record GridColumnMetadataResolution(
    IReadOnlyList<EntityColumn> Columns,
    IReadOnlyDictionary<string, ColumnDisplayMetadata> Metadata);
