/*
 * Pairs a target column and its source columns with a function that computes the target's value
 * from a row.
 */
using System;
using System.Collections.Generic;
using Sydara.Schema;
namespace Sydara.Components.Shared.Forms
{
    public sealed record DetailCalculatedRule(
        string TargetColumn,
        IReadOnlyList<string> SourceColumns,
        Func<EntityRow, object?> Compute);
}
