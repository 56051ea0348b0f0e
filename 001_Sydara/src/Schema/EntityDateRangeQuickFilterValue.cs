/*
 * Immutable record pairing two optional DateTime bounds, From and To; either may be null.
 */
namespace Sydara.Schema;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record EntityDateRangeQuickFilterValue(DateTime? From, DateTime? To);
