/*
 * Turns month-over-month values into signed percentage strings and MudBlazor colors; the int and
 * decimal versions follow identical rules.
 */
namespace Sydara.Components.Dashboard;
#nullable enable
using MudBlazor;

internal static class DashboardMetricFormatting
{
    public static string FormatCountChange(int current, int previous)
    {
        // With no previous value, a positive current reads as +100%, while zero or negative gives
        // an empty string.
        if (previous == 0)
        {
            return current > 0 ? "+100%" : "";
        }

        var change = (current - previous) * 100.0 / previous;
        // Example: current 5, previous 4 gives (5-4)*100.0/4 = 25, shown as "+25%"; the format
        // keeps at most one decimal.
        return change >= 0 ? $"+{change:0.#}%" : $"{change:0.#}%";
    }

    public static string FormatDecimalChange(decimal current, decimal previous)
    {
        if (previous == decimal.Zero)
        {
            return current > decimal.Zero ? "+100%" : "";
        }

        var change = (double)((current - previous) * 100m / previous);
        return change >= 0 ? $"+{change:0.#}%" : $"{change:0.#}%";
    }

    public static MudBlazor.Color ChangeColor(int current, int previous)
    {
        // Equal values count as success, so an unchanged metric is never shown in the error color.
        return current >= previous ? MudBlazor.Color.Success : MudBlazor.Color.Error;
    }

    public static MudBlazor.Color ChangeColorDecimal(decimal current, decimal previous)
    {
        return current >= previous ? MudBlazor.Color.Success : MudBlazor.Color.Error;
    }
}
