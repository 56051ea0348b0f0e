/*
 * Runs the rules in list order and writes each result straight into the row, so later rules see
 * values that earlier ones computed.
 */
using System.Collections.Generic;
using Sydara.Schema;
namespace Sydara.Components.Shared.Forms
{
    public static class DetailRowCalculator
    {
        public static void Apply(EntityRow row, IReadOnlyList<DetailCalculatedRule> rules)
        {
            foreach (var rule in rules)
            {
                var val = rule.Compute(row);
                row[rule.TargetColumn] = val;
            }
        }
    }
}
