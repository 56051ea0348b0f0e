/*
 * Holds the display parameters for a dashboard metric card and derives its CSS class and inline
 * styles from Highlighted. When it is set, the card gets an active modifier class, and white text
 * replaces the configured icon colours and the theme defaults.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Sydara.Components.Dashboard;

public partial class DashboardMetricCard
{
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Icon { get; set; } = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3.5 18.49l6-6.01 4 4L22 6.92l-1.41-1.41-7.09 7.97-4-4L2 16.99z\"/>";
    [Parameter] public string IconBackdrop { get; set; } = "rgba(0,0,0,.06)";
    [Parameter] public string IconForeground { get; set; } = "var(--mud-palette-text-primary)";
    [Parameter] public bool Highlighted { get; set; }
    [Parameter] public string PrimaryValue { get; set; } = "—";
    [Parameter] public string ChangeLabel { get; set; } = "";
    [Parameter] public Color ChipColor { get; set; } = Color.Success;
    [Parameter] public string ComparisonText { get; set; } = "";
    [Parameter] public bool Loading { get; set; }

    /// <summary>
    /// Highlighted appends the active modifier after the base classes; otherwise the string ends in
    /// a harmless trailing space.
    /// </summary>
    private string RootClass => "dashboard-metric pa-0 " + (Highlighted ? "dashboard-metric--active" : "");

    /// <summary>
    /// IconBackdrop only applies while not highlighted; a highlighted card gets no inline
    /// background on the icon wrapper.
    /// </summary>
    private string? IconWrapStyle => Highlighted ? null : "background:" + IconBackdrop + ";";

    private string IconStyle => Highlighted ? "color:#fff" : "color:" + IconForeground;

    private string? TitleStyle => Highlighted ? "color:#fff" : null;

    /// <summary>
    /// Null leaves the element without an inline style, so the theme colour applies.
    /// </summary>
    private string? ValueStyle => Highlighted ? "color:#fff" : null;

    private string? ComparisonStyle => Highlighted ? "color:rgba(255,255,255,.85)" : null;
}
