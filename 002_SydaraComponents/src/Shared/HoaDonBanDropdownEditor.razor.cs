/*
 * Wraps a DropdownEditor for picking a customer's open receivable documents. It queries
 * S10T_CongNoCT_PhaiThu filtered by MaKH, by three document types and by HetNo = 0. Every
 * parameter pass resolves the customer code, overwrites the dropdown's source and column mapping,
 * removes any lang and type parameters, and upserts MaKH as NVarChar. The editor stays disabled
 * while no customer code resolves. Selection follows the same guarded pattern: forward the key,
 * push TienHD and TienCL through BindColumnsChanged, then raise SelectedOptionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Shared
{
    public class HoaDonBanDropdownEditor : DropdownEditorWrapperBase
    {
        /// <summary>
        /// The Code and Name aliases match the ValueColumn and LabelColumn set in OnParametersSet;
        /// TienCL feeds the badge and NgayHoaDon the description.
        /// </summary>
        private const string DefaultSourceSql =
            @"SELECT Code = ID1,
       Name = ID2,
       TienHD = TongThanhToan,
       TienCL = TienConNo,
       SoSeri,
       SoHoaDon,
       NgayHoaDon,
       MaDA,
       MaHopDong
FROM dbo.S10T_CongNoCT_PhaiThu
WHERE MaKH = @MaKH
  AND LoaiCT IN ('HDBH', 'TraHangNCC', 'CNDK')
  AND HetNo = 0";

        /// <summary>
        /// Cached result of ResolveMaKh, read by BuildRenderTree to decide whether the editor is
        /// disabled.
        /// </summary>
        private string _effectiveMaKh = "";


        [Parameter] public EntityRow Model { get; set; } = null!;
        [Parameter] public string MaKH { get; set; } = "";
        [Parameter] public bool IsCreateMode { get; set; }
        /// <summary>
        /// Key last forwarded from a selection; OnValueChanged uses it to swallow one matching
        /// echo.
        /// </summary>
        private string _lastForwardedSelectionKey;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DropdownEditor>(0);
            builder.AddComponentParameter(1, "Column", Column);
            builder.AddComponentParameter(2, "Label", ResolvedLabel);
            builder.AddComponentParameter(3, "Value", Value);
            builder.AddComponentParameter(4, "IsCreateMode", IsCreateMode);
            builder.AddComponentParameter(5, "AutoSelectDefaultOnCreate", false);
            builder.AddComponentParameter(6, "AppendBadgeToClosedDisplay", true);
            builder.AddComponentParameter(7, "FallbackToRawValueWhenNotFound", true);
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, new Func<string, Task>(OnValueChanged)));
            builder.AddComponentParameter(9, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, new Func<DropdownEditorOption, Task>(OnSelectedOptionChanged)));
            builder.AddComponentParameter(10, "Clearable", Clearable);
            // Disabled either by the caller or because no customer code resolved, since the query
            // needs @MaKH.
            builder.AddComponentParameter(11, "Disabled", Disabled || string.IsNullOrWhiteSpace(_effectiveMaKh));
            builder.AddComponentParameter(12, "Class", Class);
            builder.AddComponentParameter(13, "Variant", Variant);
            builder.CloseComponent();
        }

        protected override void OnParametersSet()
        {
            Column.Dropdown ??= new EntityDropdownDefinition();
            // Must run before UpsertParameter, because ResolveMaKh may read the MaKH value already
            // stored in the parameters.
            _effectiveMaKh = ResolveMaKh();

            Column.Dropdown.Source = DefaultSourceSql;
            Column.Dropdown.CommandType = "Text";
            Column.Dropdown.ValueColumn = "Code";
            Column.Dropdown.LabelColumn = "Name";
            Column.Dropdown.BadgeColumn = "TienCL";
            Column.Dropdown.DescriptionColumn = "NgayHoaDon";

            // Matching ignores case and a leading "@", so "@Lang" is removed as well.
            RemoveParameter("lang");
            RemoveParameter("type");

            // Written on every pass, so an empty resolved code is stored as "" rather than leaving
            // a stale value behind.
            UpsertParameter("MaKH", _effectiveMaKh, "NVarChar");
        }

        /// <summary>
        /// Order of precedence: the MaKH parameter, then the row model's MaKH, then (only when there
        /// is no row model) a MaKH already stored in the dropdown parameters; otherwise empty. Each
        /// value is trimmed.
        /// </summary>
        private string ResolveMaKh()
        {
            if (!string.IsNullOrWhiteSpace(MaKH)) {
                return MaKH.Trim();
            }

            var modelMaKh = Model?.GetValue("MaKH")?.Trim();
            if (!string.IsNullOrWhiteSpace(modelMaKh)) {
                return modelMaKh;
            }

            // The stored parameter is consulted only without a row model; with a model whose MaKH
            // is blank, the result is "".
            if (Model == null && Column.Dropdown?.Parameters != null) {
                var paramKey = FindParameterKey(Column.Dropdown.Parameters, "MaKH");
                if (paramKey != null
                    && Column.Dropdown.Parameters.TryGetValue(paramKey, out var existingMaKH)
                    && !string.IsNullOrWhiteSpace(existingMaKH)) {
                    return existingMaKH.Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Removes at most one matching entry from each dictionary per call, because
        /// FindParameterKey returns only the first match.
        /// </summary>
        private void RemoveParameter(string name)
        {
            // Assumes Column.Dropdown was already created in OnParametersSet.
            var paramKey = FindParameterKey(Column.Dropdown!.Parameters, name);
            if (paramKey != null) {
                Column.Dropdown.Parameters.Remove(paramKey);
            }

            var typeKey = FindParameterKey(Column.Dropdown.ParameterTypes, name);
            if (typeKey != null) {
                Column.Dropdown.ParameterTypes.Remove(typeKey);
            }
        }

        private void UpsertParameter(string name, string value, string type)
        {
            var paramKey = FindParameterKey(Column.Dropdown!.Parameters, name);

            if (paramKey != null && paramKey != name) {
                Column.Dropdown.Parameters.Remove(paramKey);
            }            
            Column.Dropdown.Parameters[name] = value;

            var typeKey = FindParameterKey(Column.Dropdown.ParameterTypes, name);
            if (typeKey != null && typeKey != name) {
                Column.Dropdown.ParameterTypes.Remove(typeKey);
            }
            Column.Dropdown.ParameterTypes[name] = type;
            
        }

        private static string? FindParameterKey<TValue>(IEnumerable<KeyValuePair<string, TValue>> parameters, string name)
        {
            var normalized = name.TrimStart('@');
            return parameters
                .Select(kv => kv.Key)
                .FirstOrDefault(key => string.Equals(key.TrimStart('@'), normalized, StringComparison.OrdinalIgnoreCase));
        }


        private async Task OnValueChanged(string value)
        {
            // Trims and treats blank as "" before comparing with the guard key.
            var key = string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
            if (string.Equals(_lastForwardedSelectionKey, key, StringComparison.OrdinalIgnoreCase))
            {
                // This is the auto-re-propagation from the inner DropdownEditor after we set Value externally — ignore it.
                _lastForwardedSelectionKey = null;
                return;
            }

            await ValueChanged.InvokeAsync(value);
        }

        private async Task OnSelectedOptionChanged(DropdownEditorOption option)
        {
            var key = string.IsNullOrWhiteSpace(option?.Key) ? "" : option.Key.Trim();
            // Set before forwarding, because the echo can come back during the invoke.
            _lastForwardedSelectionKey = key;
            await ValueChanged.InvokeAsync(key);

            // Only built when someone listens. Each amount falls back to its source column name
            // and then to "", and values are passed on as GetField returns them.
            if (BindColumnsChanged.HasDelegate) {
                var bindValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["TienHD"] = option?.GetField("TienHD") ?? option?.GetField("TongThanhToan") ?? "",
                    ["TienCL"] = option?.GetField("TienCL") ?? option?.GetField("TienConNo") ?? "",
                };
                await BindColumnsChanged.InvokeAsync(bindValues);
            }

            // Raised after the value and bound columns, so listeners see the updated state.
            await SelectedOptionChanged.InvokeAsync(option);
        }
    }
}
