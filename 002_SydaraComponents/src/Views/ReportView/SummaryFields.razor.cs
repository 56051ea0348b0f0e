/*
 * Shows read-only text fields, one per toolbar metric, and fills them with values computed from
 * the given rows, SQL parameters and selected group. On each parameter update it builds a
 * signature string from the inputs that affect results and reruns evaluation only when that
 * signature changes. Evaluation runs non-expression metrics first and expression metrics second,
 * sharing one values dictionary so expressions can read earlier results. A generation counter lets
 * only the newest run publish its values, error and loading state, which the render tree reads
 * through GetMetricText.
 */
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Views.ReportView;

public class SummaryFields : ComponentBase
{
  /// <summary>
  /// Published results keyed by metric key, ignoring case; written only when a finished run still
  /// matches the current generation.
  /// </summary>
  private readonly Dictionary<
    string,
    decimal?
  > _metricValues = new(StringComparer.OrdinalIgnoreCase);

  private bool _loading;
  private string? _error;
  private string? _lastSignature;
  /// <summary>
  /// Incremented at the start of every run; each run keeps its own copy and compares it after
  /// awaiting, so a run overtaken by a newer one discards its outcome.
  /// </summary>
  private int _generation;

  [Inject]
  private IStringLocalizer<SharedResource> L { get; set; } = default!;

  [Inject]
  private AppDatabase AppDb { get; set; } = default!;

  [Parameter]
  public IReadOnlyList<EntityToolbarMetricDefinition> Metrics { get; set; } =
    Array.Empty<EntityToolbarMetricDefinition>();

  [Parameter]
  public IReadOnlyList<EntityRow> Rows { get; set; } = Array.Empty<EntityRow>();

  [Parameter]
  public IReadOnlyDictionary<
    string,
    object?
  >? MetricSqlParameters { get; set; }

  [Parameter]
  public string? MetricConnectionScope { get; set; }

  [Parameter]
  public string? SelectedGroup { get; set; }

  [Parameter]
  public string? RecalculateToken { get; set; }

  [Parameter]
  public Func<EntityToolbarMetricDefinition, string>? ResolveLabel { get; set; }

  [Parameter]
  public bool Vertical { get; set; } = false;

  /// <summary>
  /// In horizontal mode, row-reverse places the first metric at the right end of the row.
  /// </summary>
  private string StackStyle =>
    Vertical ? string.Empty : "flex-direction:row-reverse;";

  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    // With no metrics nothing is rendered, not even the outer stack.
    if (Metrics.Count == 0)
      return;

    builder.OpenComponent<MudStack>(0);
    builder.AddComponentParameter(1, "Row", !Vertical);
    builder.AddComponentParameter(2, "Spacing", 2);
    builder.AddComponentParameter(
      3,
      "AlignItems",
      (AlignItems?)(Vertical ? AlignItems.Stretch : AlignItems.Center)
    );
    builder.AddComponentParameter(4, "Style", StackStyle);
    builder.AddComponentParameter(5, "Class", Vertical ? "" : "flex-wrap");
    builder.AddAttribute(
      6,
      "ChildContent",
      (RenderFragment)(stackBuilder =>
      {
        foreach (var metric in Metrics)
        {
          stackBuilder.OpenComponent<MudStack>(7);
          stackBuilder.AddComponentParameter(
            8,
            "Style",
            GetMetricContainerStyle(metric)
          );
          stackBuilder.AddAttribute(
            9,
            "ChildContent",
            (RenderFragment)(fieldBuilder =>
            {
              fieldBuilder.OpenComponent<MudTextField<string>>(10);
              fieldBuilder.AddComponentParameter(11, "Label", GetMetricLabel(metric));
              fieldBuilder.AddComponentParameter(12, "Value", GetMetricText(metric));
              fieldBuilder.AddComponentParameter(13, "Variant", Variant.Outlined);
              fieldBuilder.AddComponentParameter(14, "Margin", Margin.Dense);
              // Disabled fields only display the computed text and cannot be edited.
              fieldBuilder.AddComponentParameter(15, "Disabled", true);
              fieldBuilder.AddComponentParameter(16, "Style", "width:100%; min-width:0;");
              fieldBuilder.CloseComponent();
            })
          );
          stackBuilder.CloseComponent();
        }
      })
    );
    builder.CloseComponent();
  }

  protected override async Task OnParametersSetAsync()
  {
    await base.OnParametersSetAsync();

    var signature = BuildSignature();
    // An unchanged signature means the stored values still apply, so no evaluation reruns and the
    // loading and error state stay as they are.
    if (
      string.Equals(signature, _lastSignature, StringComparison.Ordinal)
    )
      return;

    _lastSignature = signature;
    var generation = ++_generation;
    // Clearing here, together with setting _loading below, makes fields show "..." rather than
    // stale numbers while the run awaits.
    _metricValues.Clear();
    _error = null;

    if (Metrics.Count == 0)
    {
      _loading = false;
      return;
    }

    _loading = true;
    // Results gather in a local dictionary so a superseded or failing run never leaves partial
    // values in _metricValues.
    var values = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);

    try
    {
      foreach (var metric in Metrics)
      {
        // Non-expression metrics run first and store their results in values, so the
        // expression pass below can read them. Running an expression before its inputs exist would
        // leave those inputs missing.
        if (
          string.Equals(
            metric.Type,
            "expression",
            StringComparison.OrdinalIgnoreCase
          )
        )
          continue;

        // When MetricConnectionScope is null, the fixed scope "SummaryFields" is passed instead.
        var result =
          await EntityToolbarMetricEvaluator.EvaluateAsync(
            metric,
            Rows,
            values,
            AppDb,
            MetricConnectionScope ?? "SummaryFields",
            MetricSqlParameters,
            SelectedGroup
          );

        values[metric.Key] = result;
      }

      // This pass evaluates only expression metrics, after every other metric has a value in
      // values.
      foreach (var metric in Metrics)
      {
        if (
          !string.Equals(
            metric.Type,
            "expression",
            StringComparison.OrdinalIgnoreCase
          )
        )
          continue;

        var result =
          await EntityToolbarMetricEvaluator.EvaluateAsync(
            metric,
            Rows,
            values,
            AppDb,
            MetricConnectionScope ?? "SummaryFields",
            MetricSqlParameters,
            SelectedGroup
          );

        values[metric.Key] = result;
      }

      if (generation != _generation)
        return;
      foreach (var pair in values)
        _metricValues[pair.Key] = pair.Value;
    }
    catch (Exception ex)
    {
      // Only the newest run reports its exception; with _error set, every field shows empty text.
      if (generation == _generation)
        _error = ex.Message;
    }
    finally
    {
      if (generation == _generation)
        _loading = false;
    }
  }

  private string BuildSignature()
  {
    // Each metric contributes every definition field that can change its value or display. Rows
    // contributes only its count, so edited rows with an unchanged count trigger a rerun only if
    // RecalculateToken changes.
    var metricsSignature = string.Join(
      "|",
      Metrics.Select(m =>
        $"{m.Key}:{m.Type}:{m.Sql}:{m.Store}:{m.Column}:{m.PositiveColumn}:{m.NegativeColumn}:{m.Expression}:{m.Format}:{m.Width}"
      )
    );

    // Sorting by key and formatting with the invariant culture keep the text stable, e.g. {b=2,
    // A=1} always yields "A=1&b=2".
    var parametersSignature =
      MetricSqlParameters == null
        ? string.Empty
        : string.Join(
            "&",
            MetricSqlParameters
              .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
              .Select(kv =>
                kv.Key
                + "="
                + Convert.ToString(
                  kv.Value,
                  System.Globalization.CultureInfo.InvariantCulture
                )
              )
          );

    return $"{RecalculateToken}|rows:{Rows.Count}|scope:{MetricConnectionScope}|group:{SelectedGroup}|m:{metricsSignature}|p:{parametersSignature}";
  }

  private string GetMetricLabel(EntityToolbarMetricDefinition metric)
  {
    // A supplied ResolveLabel replaces the localizer lookup entirely.
    if (ResolveLabel != null)
      return ResolveLabel(metric);

    // A blank Label falls back to Key, and the chosen text is used as the localizer key.
    var source = string.IsNullOrWhiteSpace(metric.Label)
      ? metric.Key
      : metric.Label;
    return L[source];
  }

  private string GetMetricText(EntityToolbarMetricDefinition metric)
  {
    // Order of checks: loading shows "...", then any error or a missing or null value shows empty
    // text.
    if (_loading)
      return "...";
    if (!string.IsNullOrWhiteSpace(_error))
      return "";

    if (!_metricValues.TryGetValue(metric.Key, out var value) || value == null)
      return "";

    // The default N0 rounds to whole numbers with group separators, e.g. 1234.56 under en-US gives
    // "1,235".
    var format = string.IsNullOrWhiteSpace(metric.Format) ? "N0" : metric.Format;
    return value.Value.ToString(
      format,
      System.Globalization.CultureInfo.CurrentCulture
    );
  }

  private string GetMetricContainerStyle(EntityToolbarMetricDefinition metric)
  {
    if (Vertical)
      return "width:100%; min-width:0; box-sizing:border-box;";

    // Width is trimmed and lowercased first, so " Half " selects the 50% style; null or
    // unrecognized widths size to content with a 220px minimum.
    var width = metric.Width?.Trim().ToLowerInvariant();
    return width switch
    {
      "full"
      or "fullwidth" => "min-width:220px; width:100%; flex:0 0 100%; box-sizing:border-box;",
      "half"
      or "halfwidth" => "min-width:220px; width:50%; flex:0 0 50%; box-sizing:border-box;",
      "onethird"
      or "third"
      or "1/3" => "min-width:220px; width:33.333%; flex:0 0 33.333%; box-sizing:border-box;",
      "twothirds"
      or "twothird"
      or "2/3" => "min-width:220px; width:66.666%; flex:0 0 66.666%; box-sizing:border-box;",
      _ => "min-width:220px; flex:0 0 auto; box-sizing:border-box;"
    };
  }
}
