/*
 * Keeps an editable copy of a cell format that is reloaded from Model only when FormatStamp
 * changes, so a re-render with the same stamp keeps the user's unsaved edits. Apply sends a copy
 * of the draft to the parent, with the "Default" alignment sent as null. Clear resets the panel
 * and sends null instead of a format.
 */
using System.Threading.Tasks;
using Sydara.Prints;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.ExcelDesigner
{
    public partial class ExcelSelectedCellFormatPanel : ComponentBase
    {
        [Parameter] public bool HasSelection { get; set; }
        /// <summary>
        /// Only a change of this value reloads the draft, so a new Model arriving with the same
        /// stamp is ignored.
        /// </summary>
        [Parameter] public string FormatStamp { get; set; } = "";
        [Parameter] public ExcelCellFormat Model { get; set; } = new();
        [Parameter] public bool Busy { get; set; }
        [Parameter] public EventCallback<ExcelCellFormat> OnApply { get; set; }

        [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

        private ExcelCellFormat _draft = new();
        /// <summary>
        /// "Default" is the picker's value for no alignment, which the format stores as a null or
        /// empty HorizontalAlign.
        /// </summary>
        private string _alignChoice = "Default";
        private string? _lastStamp;

        protected override void OnParametersSet()
        {
            if (FormatStamp != _lastStamp)
            {
                _lastStamp = FormatStamp;
                // Editing a clone keeps the parent's Model unchanged until Apply is clicked.
                _draft = Model.Clone();
                _alignChoice = string.IsNullOrEmpty(_draft.HorizontalAlign)
                    ? "Default"
                    : _draft.HorizontalAlign;
            }
        }

        private Task ApplyClickAsync()
        {
            _draft.HorizontalAlign = _alignChoice is "Default" or ""
                ? null
                : _alignChoice;
            // A second clone means later edits to the draft don't reach the object the parent was
            // given.
            return OnApply.InvokeAsync(_draft.Clone());
        }

        private Task ClearClickAsync()
        {
            _draft = new ExcelCellFormat();
            _alignChoice = "Default";
            // Null is passed rather than the new empty format.
            return OnApply.InvokeAsync(null);
        }
    }
}
