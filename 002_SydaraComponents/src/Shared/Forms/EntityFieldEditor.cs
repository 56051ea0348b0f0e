/*
 * Renders one editable field for a column of a row model, picking the control from the column's
 * bool status and editor name, and writes edits back into the row as text. BuildRenderTree tries
 * its branches in a fixed order (switch, checkbox, dropdown, date-time, number, color, image) and
 * falls back to a text field, and the first match wins. Most change handlers return without
 * writing when Disabled; otherwise they store or remove the column's entry in Model and call
 * NotifyChangedAsync, which raises FieldChanged with the column name. The date and time pickers
 * share one stored string, and each keeps the other's half. The _isFocused flag, set by the
 * numeric field's focus and blur, feeds that field's render key.
 */
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Sydara.Components.Shared.Forms;

/// <summary>
/// Renders flat form fields by column editor type.
/// </summary>
public class EntityFieldEditor : ComponentBase
{
    /// <summary>
    /// True while the numeric field has focus. It is set by the onfocus attribute handler and
    /// cleared by the OnBlur callback, and only the number branch's SetKey reads it.
    /// </summary>
    private bool _isFocused;

    /// <summary>
    /// Gets or sets the column definition for this field.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public EntityColumn Column { get; set; } = default!;

    /// <summary>
    /// Gets or sets the target Dictionary&lt;string,object&gt; model.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public EntityRow Model { get; set; } = default!;

    /// <summary>
    /// Gets or sets an optional label override.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the field is disabled.
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the field is required.
    /// </summary>
    [Parameter]
    public bool Required { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether bool columns use checkboxes.
    /// </summary>
    [Parameter]
    public bool UseCheckboxForBool { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether Huy bool columns use a switch instead of checkbox.
    /// </summary>
    [Parameter]
    public bool UseSwitchForHuy { get; set; }

    /// <summary>
    /// Gets or sets whether password input should be used for password-style fields.
    /// </summary>
    [Parameter]
    public bool UsePasswordInput { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether the field belongs to a create workflow.
    /// </summary>
    [Parameter]
    public bool IsCreateMode { get; set; }

    /// <summary>
    /// Gets or sets the active schema used to resolve field paths for image uploads.
    /// </summary>
    [Parameter]
    public EntitySchema? Schema { get; set; }

    /// <summary>
    /// Gets or sets whether empty text values should remove the column entry from the model.
    /// </summary>
    [Parameter]
    public bool RemoveWhenEmpty { get; set; }

    /// <summary>
    /// Raised after a field value changes.
    /// </summary>
    [Parameter]
    public EventCallback<string> FieldChanged { get; set; }

    /// <summary>
    /// Raised when a dropdown option changes.
    /// </summary>
    [Parameter]
    public EventCallback<(string Column, DropdownEditorOption? Option)> DropdownOptionChanged { get; set; }

    /// <summary>
    /// Falls back to Column.Name when Label is null, empty or whitespace. The image branch passes
    /// Label itself, so this fallback does not reach the image editor.
    /// </summary>
    private string ResolvedLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Label))
            {
                return Label!;
            }

            return Column.Name;
        }
    }

    /// <summary>
    /// Matches a column named "huy" in any letter case, such as "Huy" or "HUY".
    /// </summary>
    private bool IsHuyColumn => !string.IsNullOrWhiteSpace(Column.Name) &&
        Column.Name.Equals("huy", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A bool column gets a switch when UseCheckboxForBool is false, or when it is true but
    /// UseSwitchForHuy is set and the column is huy. For example, with both flags true, a column
    /// "Huy" renders a switch and a column "active" renders a checkbox.
    /// </summary>
    private bool UseSwitchForBoolColumn => EntityFormColumns.IsBoolColumn(Column) && (!UseCheckboxForBool || (UseSwitchForHuy && IsHuyColumn));

    /// <summary>
    /// For bool columns this is the exact negation of UseSwitchForBoolColumn's second part, so
    /// every bool column takes exactly one of the two bool branches.
    /// </summary>
    private bool UseCheckboxForBoolColumn => EntityFormColumns.IsBoolColumn(Column) && UseCheckboxForBool && (!UseSwitchForHuy || !IsHuyColumn);

    /// <summary>
    /// A column counts as a dropdown either by its editor name or by having a non-blank
    /// Dropdown.Name, even if Editor names another type. Because this test runs before the date,
    /// number and other tests, the dropdown setting wins over them.
    /// </summary>
    private static bool IsDropdownEditor(EntityColumn c)
    {
        if (!string.IsNullOrWhiteSpace(c.Editor) && c.Editor!.Equals("dropdown", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(c.Dropdown?.Name);
    }

    /// <summary>
    /// Editor names are compared without regard to case but are not trimmed, so a value such as "
    /// datetime" with a leading space matches none of these tests.
    /// </summary>
    private static bool IsDateTimeEditor(EntityColumn c) => !string.IsNullOrWhiteSpace(c.Editor) && c.Editor!.Equals("datetime", StringComparison.OrdinalIgnoreCase);

    private static bool IsNumberEditor(EntityColumn c) => !string.IsNullOrWhiteSpace(c.Editor) && c.Editor!.Equals("number", StringComparison.OrdinalIgnoreCase);

    private static bool IsColorEditor(EntityColumn c) => !string.IsNullOrWhiteSpace(c.Editor) && c.Editor!.Equals("color", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Four spellings select the image editor. Any other editor name that reaches the end of
    /// BuildRenderTree renders a text field.
    /// </summary>
    private static bool IsImageEditor(EntityColumn c) => !string.IsNullOrWhiteSpace(c.Editor)
        && (
            c.Editor!.Equals("image", StringComparison.OrdinalIgnoreCase)
            || c.Editor!.Equals("imageEditor", StringComparison.OrdinalIgnoreCase)
            || c.Editor!.Equals("imageUpload", StringComparison.OrdinalIgnoreCase)
            || c.Editor!.Equals("imageUploadEditor", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each branch returns after closing its component, so exactly one control is rendered. The
    /// bool tests come first, so a bool column that also has dropdown settings still renders a
    /// switch or checkbox.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing until both required parameters have been supplied.
        if (Column is null || Model is null)
        {
            return;
        }

        if (UseSwitchForBoolColumn)
        {
            builder.OpenComponent<MudSwitch<bool>>(0);
            builder.AddComponentParameter(1, "Label", ResolvedLabel);
            builder.AddComponentParameter(2, "Disabled", Disabled);
            // Passes false as the fallback when reading the stored value as a bool.
            builder.AddComponentParameter(3, "Value", Model.GetBool(Column.Name, false));
            builder.AddComponentParameter(4, "Color", Color.Primary);
            builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnBoolChangedAsync));
            builder.CloseComponent();
            return;
        }

        if (UseCheckboxForBoolColumn)
        {
            builder.OpenComponent<MudCheckBox<bool>>(6);
            builder.AddComponentParameter(7, "Label", ResolvedLabel);
            builder.AddComponentParameter(8, "Disabled", Disabled);
            builder.AddComponentParameter(9, "Value", Model.GetBool(Column.Name, false));
            builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnBoolChangedAsync));
            builder.AddComponentParameter(11, "Class", "mud-width-full");
            builder.CloseComponent();
            return;
        }

        if (IsDropdownEditor(Column))
        {
            builder.OpenComponent<ColumnDropdownEditor>(12);
            builder.AddComponentParameter(13, "Column", Column);
            builder.AddComponentParameter(14, "Label", ResolvedLabel);
            // The dropdown receives the stored text, or "" when the column is absent, and gets the
            // whole Model so it can read other columns.
            builder.AddComponentParameter(15, "Value", Model.GetValue(Column.Name, ""));
            builder.AddComponentParameter(16, "Model", Model);
            builder.AddComponentParameter(17, "IsCreateMode", IsCreateMode);
            // Three callbacks split the work. ValueChanged stores this column's text,
            // SelectedOptionChanged forwards the chosen option, and BindColumnsChanged writes
            // other columns from the selection.
            builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTextChangedAsync));
            builder.AddComponentParameter(19, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption?>(this, OnDropdownChangedAsync));
            builder.AddComponentParameter(20, "BindColumnsChanged", EventCallback.Factory.Create<IReadOnlyDictionary<string, object?>>(this, OnBindColumnsChangedAsync));
            builder.AddComponentParameter(21, "Disabled", Disabled);
            builder.AddComponentParameter(22, "Class", "mud-width-full");
            builder.AddComponentParameter(23, "Variant", Variant.Outlined);
            builder.CloseComponent();
            return;
        }

        if (IsDateTimeEditor(Column))
        {
            builder.OpenComponent<MudStack>(24);
            builder.AddComponentParameter(25, "Row", true);
            builder.AddComponentParameter(26, "Spacing", 1);
            builder.AddComponentParameter(27, "Class", "mud-width-full");
            // Both pickers read the same stored string. GetDate and GetTime each call GetDateTime,
            // so the value is parsed twice per render.
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudDatePicker>(29);
                content.AddComponentParameter(30, "Label", ResolvedLabel);
                content.AddComponentParameter(31, "Variant", Variant.Outlined);
                content.AddComponentParameter(32, "Margin", Margin.Dense);
                // This format applies only to display. The handlers always store "yyyy-MM-dd
                // HH:mm:ss" in invariant culture.
                content.AddComponentParameter(33, "DateFormat", "dd/MM/yyyy");
                content.AddComponentParameter(34, "Disabled", Disabled);
                content.AddComponentParameter(35, "Date", GetDate());
                content.AddComponentParameter(36, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnDateChangedAsync));
                content.AddComponentParameter(37, "Class", "mud-width-full");
                content.CloseComponent();

                content.OpenComponent<MudTimePicker>(39);
                content.AddComponentParameter(40, "Label", "Time");
                content.AddComponentParameter(41, "Variant", Variant.Outlined);
                content.AddComponentParameter(42, "Margin", Margin.Dense);
                content.AddComponentParameter(43, "Disabled", Disabled);
                content.AddComponentParameter(44, "Time", GetTime());
                content.AddComponentParameter(45, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, OnTimeChangedAsync));
                // Turns off the AM/PM display so the picker uses a 24-hour clock, matching the HH
                // pattern used when storing.
                content.AddComponentParameter(46, "AmPm", false);
                content.AddComponentParameter(47, "Class", "mud-width-full");
                content.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        if (IsNumberEditor(Column))
        {
            builder.OpenComponent<MudNumericField<decimal?>>(48);
            builder.AddComponentParameter(49, "Label", ResolvedLabel);
            builder.AddComponentParameter(50, "Variant", Variant.Outlined);
            builder.AddComponentParameter(51, "Margin", Margin.Dense);
            builder.AddComponentParameter(52, "Disabled", Disabled);
            builder.AddComponentParameter(53, "Required", Required);
            // Display and input follow the current culture with two decimals (N2), while
            // OnNumberChangedAsync stores invariant text, so the shown and stored forms can
            // differ.
            builder.AddComponentParameter(54, "Culture", CultureInfo.CurrentCulture);
            builder.AddComponentParameter(55, "Format", "N2");
            builder.AddComponentParameter(56, "HideSpinButtons", true);
            builder.AddComponentParameter(57, "Value", GetNumber());
            builder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, OnNumberChangedAsync));
            builder.AddAttribute(59, "onfocus", new Action(() => _isFocused = true));
            // The OnBlur callback is created with this component as receiver, so after blur this
            // component renders again and the key below is re-evaluated with _isFocused false.
            builder.AddComponentParameter(60, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _isFocused = false; }));
            // When the field is disabled, or is unfocused and the column has a DetailAggregate,
            // the key includes the stored value after a control-character separator. A change to
            // that value then gives a new key, and Blazor replaces the field so it shows the new
            // value. For example, a key built from "total" and "12.5" changes when the stored
            // value becomes "13". While the field is focused the key is just the name, so the
            // field is not replaced as the user types.
            builder.SetKey(Disabled || (!_isFocused && Column.DetailAggregate != null)
                ? Column.Name + "\u001E" + Model.GetValue(Column.Name, "")
                : Column.Name);
            builder.CloseComponent();
            return;
        }

        if (IsColorEditor(Column))
        {
            builder.OpenComponent<ColorEditor>(61);
            // The color editor gets neither a label nor the Required flag, only the value, the
            // disabled state and the text handler.
            builder.AddComponentParameter(62, "Value", Model.GetValue(Column.Name, ""));
            builder.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTextChangedAsync));
            builder.AddComponentParameter(64, "Disabled", Disabled);
            builder.CloseComponent();
            return;
        }

        if (IsImageEditor(Column))
        {
            builder.OpenComponent<ImageUploadEditor>(65);
            builder.AddComponentParameter(66, "Column", Column);
            builder.AddComponentParameter(67, "Model", Model);
            // Label is passed as given, which may be null.
            builder.AddComponentParameter(68, "Label", Label);
            builder.AddComponentParameter(69, "Disabled", Disabled);
            builder.AddComponentParameter(70, "RemoveWhenEmpty", RemoveWhenEmpty);
            builder.AddComponentParameter(71, "Schema", Schema);
            // FieldChanged is forwarded unchanged, so the image editor raises it itself. This
            // component does not write Model for image columns.
            builder.AddComponentParameter(72, "FieldChanged", EventCallback.Factory.Create<string>(this, FieldChanged));
            builder.CloseComponent();
            return;
        }

        // Password input applies when UsePasswordInput is on (the default) and the editor name
        // contains "password" anywhere, in any case, such as "passwordText".
        var usePassword = UsePasswordInput
            && !string.IsNullOrEmpty(Column.Editor)
            && Column.Editor!.Contains("password", StringComparison.OrdinalIgnoreCase);

        builder.OpenComponent<MudTextField<string>>(73);
        builder.AddComponentParameter(74, "Label", ResolvedLabel);
        builder.AddComponentParameter(75, "Variant", Variant.Outlined);
        builder.AddComponentParameter(76, "Margin", Margin.Dense);
        builder.AddComponentParameter(77, "Disabled", Disabled);
        builder.AddComponentParameter(78, "Required", Required);
        builder.AddComponentParameter(79, "Value", Model.GetValue(Column.Name, ""));
        builder.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTextChangedAsync));
        builder.AddComponentParameter(81, "InputType", usePassword ? InputType.Password : InputType.Text);
        builder.CloseComponent();
    }

    /// <summary>
    /// Does nothing when no FieldChanged handler is bound, and always reports this column's name,
    /// never a bound column's.
    /// </summary>
    private Task NotifyChangedAsync()
    {
        if (!FieldChanged.HasDelegate)
        {
            return Task.CompletedTask;
        }

        return FieldChanged.InvokeAsync(Column.Name);
    }

    private Task OnTextChangedAsync(string? value)
    {
        if (Disabled)
        {
            return Task.CompletedTask;
        }

        // A null value from the field is treated as empty text.
        var text = value ?? "";

        // With RemoveWhenEmpty the key is deleted instead of holding "". A value of only spaces is
        // not empty under IsNullOrEmpty, so it is stored.
        if (RemoveWhenEmpty && string.IsNullOrEmpty(text))
        {
            Model.Remove(Column.Name);
        }
        else
        {
            Model[Column.Name] = text;
        }

        return NotifyChangedAsync();
    }

    private Task OnBoolChangedAsync(bool value)
    {
        if (Disabled)
        {
            return Task.CompletedTask;
        }

        // Bools are stored as the lowercase strings "true" and "false", like every other value in
        // the row.
        Model[Column.Name] = value ? "true" : "false";
        return NotifyChangedAsync();
    }

    /// <summary>
    /// Gets the <see cref="DateTime"/> value of the specifed column from the entity model
    /// </summary>
    /// <returns></returns>
    private DateTime? GetDateTime()
    {
        // Reads the stored text, or "" when the column is absent. Blank text yields null, so both
        // pickers show empty.
        var raw = Model.GetValue(Column.Name, "");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // The invariant culture is tried first, so the stored "yyyy-MM-dd HH:mm:ss" form reads the
        // same in any culture. A day-first string whose day is 12 or less is read month-first
        // here, and the current culture is reached only when invariant parsing fails. AssumeLocal
        // gives text without a zone offset local Kind.
        if (
            DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var invariant)
        )
        {
            return invariant;
        }

        if (DateTime.TryParse(
            raw,
            CultureInfo.CurrentCulture,
            DateTimeStyles.AssumeLocal,
            out var current
        ))
        {
            return current;
        }

        // Text that neither culture can parse yields null, so the pickers show empty while the
        // stored text stays unchanged.
        return null;
    }

    /// <summary>
    /// Returns the date value of the specified column from the entity model
    /// </summary>
    /// <returns></returns>
    private DateTime? GetDate()
    {
        var dt = GetDateTime();
        return dt?.Date;
    }

    /// <summary>
    /// Returns the time value of the specifed column from the entity model
    /// </summary>
    /// <returns></returns>
    private TimeSpan? GetTime()
    {
        var dt = GetDateTime();
        return dt?.TimeOfDay;
    }

    /// <summary>
    /// A null date clears the whole value, time included, by removing the key or storing ""
    /// depending on RemoveWhenEmpty.
    /// </summary>
    private Task OnDateChangedAsync(DateTime? value)
    {
        if (Disabled)
        {
            return Task.CompletedTask;
        }

        if (value is null)
        {
            if (RemoveWhenEmpty)
            {
                Model.Remove(Column.Name);
            }
            else
            {
                Model[Column.Name] = "";
            }

            return NotifyChangedAsync();
        }

        // keep existing time if present
        var existing = GetDateTime();
        var time = existing?.TimeOfDay ?? TimeSpan.Zero;
        var combined = value.Value.Date + time;

        Model[Column.Name] = combined.ToString(
            "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture
        );
        return NotifyChangedAsync();
    }

    /// <summary>
    /// The value is cleared only when both the stored value and the new time are null.
    /// </summary>
    private Task OnTimeChangedAsync(TimeSpan? value)
    {
        if (Disabled)
        {
            return Task.CompletedTask;
        }

        var existing = GetDateTime();
        if (existing is null && value is null)
        {
            if (RemoveWhenEmpty)
            {
                Model.Remove(Column.Name);
            }
            else
            {
                Model[Column.Name] = "";
            }

            return NotifyChangedAsync();
        }

        // With nothing stored, the time is attached to today's date. For example, picking 09:15 on
        // an empty field stores today at 09:15:00.
        var date = existing?.Date ?? DateTime.Today;
        // When the picker sends null but a value is stored, the existing time is kept, so clearing
        // only the time picker leaves the stored value unchanged.
        var time = value ?? existing?.TimeOfDay ?? TimeSpan.Zero;
        var combined = date + time;

        Model[Column.Name] = combined.ToString(
            "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture
        );
        return NotifyChangedAsync();
    }

    /// <summary>
    /// Blank or unparseable text yields null, which shows an empty field. NumberStyles.Any also
    /// accepts signs, currency symbols, group separators and exponents.
    /// </summary>
    private decimal? GetNumber()
    {
        var raw = Model.GetValue(Column.Name, "");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Invariant parsing comes first, so text written by OnNumberChangedAsync, such as
        // "1234.5", reads back as 1234.5 in any culture.
        if (
            decimal.TryParse(
                raw,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var invariant
            )
        )
        {
            return invariant;
        }

        if (decimal.TryParse(
            raw,
            NumberStyles.Any,
            CultureInfo.CurrentCulture,
            out var current
        ))
        {
            return current;
        }

        return null;
    }

    private Task OnNumberChangedAsync(decimal? value)
    {
        if (Disabled)
        {
            return Task.CompletedTask;
        }

        // Stores invariant text with a "." separator and no grouping, so 1234.5 becomes "1234.5".
        // A null value becomes "", which is then removed or stored as RemoveWhenEmpty decides.
        var text = value?.ToString(CultureInfo.InvariantCulture) ?? "";

        if (RemoveWhenEmpty && string.IsNullOrEmpty(text))
        {
            Model.Remove(Column.Name);
        }
        else
        {
            Model[Column.Name] = text;
        }

        return NotifyChangedAsync();
    }

    /// <summary>
    /// Only forwards the option with the column name and does not write Model. The dropdown's
    /// ValueChanged stores the value through OnTextChangedAsync.
    /// </summary>
    private Task OnDropdownChangedAsync(DropdownEditorOption? option)
    {
        if (Disabled || !DropdownOptionChanged.HasDelegate)
        {
            return Task.CompletedTask;
        }

        return DropdownOptionChanged.InvokeAsync((Column.Name, option));
    }

    /// <summary>
    /// A dropdown selection can set several other columns. Each value is stored as text, using
    /// the invariant culture, or removed when empty. FieldChanged then fires once, with
    /// this column's name, after all the writes.
    /// </summary>
    private async Task OnBindColumnsChangedAsync(IReadOnlyDictionary<string, object?> values)
    {
        if (Disabled)
        {
            return;
        }

        // Keys are other column names taken as given, and each is written in the order the
        // dictionary yields them, without a FieldChanged per key.
        foreach (var kv in values)
        {
            // Convert.ToString with the invariant culture turns, for example, 2.5m into "2.5". A
            // null value gives "", which counts as empty.
            var text = Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "";
            if (RemoveWhenEmpty && string.IsNullOrEmpty(text))
            {
                Model.Remove(kv.Key);
            }
            else
            {
                Model[kv.Key] = text;
            }
        }

        await NotifyChangedAsync();
    }
}
