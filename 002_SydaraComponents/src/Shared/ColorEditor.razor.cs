/*
 * Backs a Blazor color field whose value is a "#RRGGBB" string. Values from the preset list or the
 * picker are validated and upper-cased before being raised through ValueChanged, so invalid input
 * is sent as null. An overlay flag controls the preset chooser and cannot be set while Disabled.
 * Display text and badge styles are recomputed from the normalized current value each time they
 * are read.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sydara.Components.Shared
{
    public partial class ColorEditor
    {
        /// <summary>
        /// Hex entries are upper-case so they match normalized values under the ordinal comparisons
        /// in IsSelectedPredefined and GetColorDisplayText.
        /// </summary>
        private readonly IReadOnlyList<(string Hex, string Name)> _predefinedColorOptions =
        [
            ("#000000", "Black"),
            ("#FFFFFF", "White"),
            ("#F44336", "Red"),
            ("#4CAF50", "Green"),
            ("#2196F3", "Blue"),
            ("#FF9800", "Orange"),
            ("#9C27B0", "Purple"),
            ("#607D8B", "Blue Grey")
        ];

        private bool _overlayOpen;

        [Parameter]
        public string Value { get; set; }

        [Parameter]
        public EventCallback<string> ValueChanged { get; set; }

        [Parameter]
        public bool Disabled { get; set; }

        private string CurrentNormalizedColor => NormalizePickerColor(Value);

        private async Task OnPredefinedChangedAsync(string value)
        {
            await ValueChanged.InvokeAsync(NormalizePickerColor(value));
            // The overlay closes only after the parent has been handed the new value.
            await CloseOverlay();
        }

        private async Task OnPickerChangedAsync(string value)
        {
            await ValueChanged.InvokeAsync(NormalizePickerColor(value));
        }

        private bool HasColorValue() => CurrentNormalizedColor != null;

        private bool IsSelectedPredefined(string color) =>
            string.Equals(CurrentNormalizedColor, color, StringComparison.Ordinal);

        private Task OpenOverlay()
        {
            if (!Disabled)
            {
                _overlayOpen = true;
            }

            return Task.CompletedTask;
        }

        private Task CloseOverlay()
        {
            _overlayOpen = false;
            return Task.CompletedTask;
        }

        private string GetColorDisplayText()
        {
            if (CurrentNormalizedColor == null)
            {
                return "(none)";
            }

            // When no preset matches, FirstOrDefault yields a default tuple whose Name is null, so
            // the fallback shows the hex itself: "#123ABC" displays as "#123ABC", while "#f44336"
            // normalizes to "#F44336" and displays "Red".
            return _predefinedColorOptions
                       .FirstOrDefault(o => o.Hex == CurrentNormalizedColor)
                       .Name ?? CurrentNormalizedColor;
        }

        private static string ColorBadgeStyle(string color, bool onPrimaryLikeBackground)
        {
            // A blank or missing color gets a striped, dashed "empty" badge, while a non-hex
            // string falls through to the plain grey badge below.
            if (string.IsNullOrWhiteSpace(color?.Trim()))
            {
                return "background:repeating-linear-gradient(45deg,#ccc,#ccc 4px,#eee 4px,#eee 8px);border:1px dashed #999;";
            }

            var n = NormalizePickerColor(color);
            if (n == null)
            {
                return "background:#bdbdbd;border:1px solid rgba(0,0,0,.35);";
            }

            // On a primary-like background, a thicker white ring with a faint outer shadow keeps
            // the swatch edge visible.
            var ring = onPrimaryLikeBackground
                ? "border:2px solid rgba(255,255,255,.95);box-shadow:0 0 0 1px rgba(0,0,0,.2);"
                : "border:1px solid rgba(0,0,0,.28);";
            return $"background:{n};{ring}";
        }

        /// <summary>
        /// Unlike NormalizePickerColor, this keeps the caller's casing and falls back to black
        /// instead of null, so a picker always gets a usable color.
        /// </summary>
        private static string ToPickerColor(string value)
        {
            if (!IsHexColor(value))
            {
                return "#000000";
            }

            return value.Trim();
        }

        private static string NormalizePickerColor(string value)
        {
            if (!IsHexColor(value))
            {
                return null;
            }

            return value.Trim().ToUpperInvariant();
        }

        private static bool IsHexColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var text = value.Trim();
            // Only the full seven-character form passes, so "#FFF" shorthand and "#FFFFFF80" with
            // alpha are rejected. Surrounding whitespace is ignored because of the trim.
            if (text.Length != 7 || text[0] != '#')
            {
                return false;
            }

            for (var i = 1; i < text.Length; i++)
            {
                if (!Uri.IsHexDigit(text[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
