namespace Sydara.Components.Dashboard;

/// <summary>Shape of the placeholder a dashboard widget shows while it loads.</summary>
public enum DashboardSectionLoadingVariant
{
    Metric,
    Chart,
    Gauge,
    Table
}
