/*
 * Code-behind for a Blazor component that keeps its own ordered list of chart definitions over a
 * set of row dictionaries. Users can add, remove and drag-reorder charts, and the add, remove,
 * drop and dialog-close paths pass the list to the parent through ChartsChanged. OnParametersSet
 * reloads the list from InitialCharts only when their content changes, refreshes the drop
 * container when the row count changes, and opens the add dialog when OpenAddRequestToken changes.
 * Each list change is followed by a drop container refresh so the drag zones match the list.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Components.Shared.Charts;

namespace Sydara.Components.Shared.Charts
{
    public partial class ReportChartSection
    {
        [Parameter]
        public IReadOnlyList<Dictionary<string, object>> Rows { get; set; } = System.Array.Empty<Dictionary<string, object>>();

        [Parameter]
        public IReadOnlyList<ReportChartItem>? InitialCharts { get; set; }

        /// <summary>
        /// Acts as a counter: any value different from the last one seen opens the dialog once, so
        /// the parent changes it again to reopen. The stored value starts at 0, so an initial 0
        /// opens nothing.
        /// </summary>
        [Parameter]
        public int OpenAddRequestToken { get; set; }

        [Parameter]
        public EventCallback<List<ReportChartItem>> ChartsChanged { get; set; }

        private MudDropContainer<ReportChartItem>? _dropContainer;
        private readonly List<ReportChartItem> _charts = new();
        /// <summary>
        /// Starts at -1 so the first OnParametersSet counts as a change even when there are zero
        /// rows.
        /// </summary>
        private int _lastRowsCount = -1;
        private string? _lastInitialChartsSignature;

        private IReadOnlyList<string> AvailableColumns =>
            Rows.Count == 0
                ? new List<string>()
                : Rows.SelectMany(r => r.Keys).Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(c => c).ToList();

        /// <summary>
        /// Lists a key if its value is numeric in at least one row, even if other rows hold text
        /// under it. The case-insensitive Distinct keeps the first spelling it meets.
        /// </summary>
        private IReadOnlyList<string> NumericColumns =>
            Rows.Count == 0
                ? new List<string>()
                : Rows.SelectMany(r => r.Where(kv => IsNumeric(kv.Value)).Select(kv => kv.Key))
                      .Distinct(System.StringComparer.OrdinalIgnoreCase)
                      .OrderBy(c => c)
                      .ToList();

        private bool _showAddDialog;
        private int _lastOpenAddRequestToken;
        private string _newTitle = "";
        private string _newLabelCol = "";
        private string _newValueCol = "";
        private ReportChartType _newChartType = ReportChartType.Bar;

        private bool CanAdd =>
            !string.IsNullOrWhiteSpace(_newTitle) &&
            !string.IsNullOrWhiteSpace(_newLabelCol) &&
            !string.IsNullOrWhiteSpace(_newValueCol);

        protected override void OnParametersSet()
        {
            ApplyInitialChartsIfChanged();

            var nextRows = Rows.Count;
            if (_lastRowsCount != nextRows)
            {
                _lastRowsCount = nextRows;
                _dropContainer?.Refresh();
            }

            if (OpenAddRequestToken != _lastOpenAddRequestToken)
            {
                _lastOpenAddRequestToken = OpenAddRequestToken;
                OpenAddDialog();
            }
        }

        private void OpenAddDialog()
        {
            _newTitle = "";
            _newLabelCol = "";
            _newValueCol = "";
            _newChartType = ReportChartType.Bar;
            _showAddDialog = true;
        }

        private async Task CloseAddDialogAsync()
        {
            _showAddDialog = false;
            await ChartsChanged.InvokeAsync(_charts);
        }

        private async Task AddChart()
        {
            // The new chart's Order is the current count, so with three charts it gets 3, the next
            // free index.
            _charts.Add(new ReportChartItem
            {
                Title = _newTitle.Trim(),
                LabelColumn = _newLabelCol,
                ValueColumn = _newValueCol,
                ChartType = _newChartType,
                Order = _charts.Count
            });
            _showAddDialog = false;
            _dropContainer?.Refresh();
            await ChartsChanged.InvokeAsync(_charts);
        }

        private async Task RemoveChart(ReportChartItem chart)
        {
            _charts.Remove(chart);
            _dropContainer?.Refresh();
            await ChartsChanged.InvokeAsync(_charts);
        }

        private void Refresh()
        {
            _dropContainer?.Refresh();
            StateHasChanged();
        }

        private void OnItemDropped(MudItemDropInfo<ReportChartItem> info)
        {
            if (info.Item is null) return;
            _charts.Remove(info.Item);
            // The clamp runs after removal, so a drop index past the end goes to the last slot.
            // With four charts, one removed leaves three, and an index of 5 becomes 3.
            var target = System.Math.Clamp(info.IndexInZone, 0, _charts.Count);
            _charts.Insert(target, info.Item);
            // Rewrites Order for every chart so it stays 0..n-1 with no gaps after a move. The
            // parent is then notified of the new order.
            for (var i = 0; i < _charts.Count; i++)
                _charts[i].Order = i;
            // The handler is synchronous, so the notification is started without waiting for it.
            _ = ChartsChanged.InvokeAsync(_charts);
        }

        private static bool IsNumeric(object? value) =>
            value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

        private void ApplyInitialChartsIfChanged()
        {
            if (InitialCharts is null)
            {
                return;
            }

            // The signature is built from every copied field in Order sequence. If the parent
            // re-renders with equal chart data, the local list is not reset. A null InitialCharts
            // leaves the list unchanged.
            var nextSignature = string.Join("|", InitialCharts
                .OrderBy(c => c.Order)
                .Select(c => $"{c.Id}:{c.Title}:{c.ChartType}:{c.LabelColumn}:{c.ValueColumn}:{c.Visible}:{c.Order}:{c.ColSpan}"));

            if (string.Equals(nextSignature, _lastInitialChartsSignature, System.StringComparison.Ordinal))
            {
                return;
            }

            _lastInitialChartsSignature = nextSignature;
            _charts.Clear();
            _charts.AddRange(InitialCharts
                .OrderBy(c => c.Order)
                .Select(CloneChart));

            _dropContainer?.Refresh();
        }

        /// <summary>
        /// Builds new instances so that reassigning Order during drops changes only these copies,
        /// not the parent's InitialCharts items.
        /// </summary>
        private static ReportChartItem CloneChart(ReportChartItem source) => new()
        {
            Id = source.Id,
            Title = source.Title,
            ChartType = source.ChartType,
            LabelColumn = source.LabelColumn,
            ValueColumn = source.ValueColumn,
            Visible = source.Visible,
            Order = source.Order,
            ColSpan = source.ColSpan
        };
    }
}
