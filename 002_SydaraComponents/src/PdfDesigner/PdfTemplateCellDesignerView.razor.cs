/*
 * Holds the selection checks, the add and remove actions, and the per-type canvas fragments that
 * BuildRenderTree places for each enabled section. Each fragment draws clickable cells whose
 * onclick calls Select with the section Id, a PdfCellRoles constant and a zero-based index, and
 * the editor panel and removal methods later resolve that triple back to a list entry. Fragments
 * for list-backed sections replace a null list with an empty one before drawing, so later add and
 * remove actions can rely on it existing. Each add, remove and edit ends by awaiting TouchAsync,
 * which raises OnChanged and re-renders.
 */
using Sydara.Prints;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.PdfDesigner;

public partial class PdfTemplateCellDesignerView
{
    /// <summary>
    /// Returns true for either cell of a detail column, whatever its index. The editor panel uses
    /// it only to choose between the "remove column" and "remove row" button text.
    /// </summary>
    private bool IsDetailColumnSelection()
    {
        var role = _selection?.Role;
        return role is PdfCellRoles.DetailHeader or PdfCellRoles.DetailField;
    }

    /// <summary>
    /// Resolves the selection to its section and returns true only when the role's backing list is
    /// non-null, non-empty and contains Index. Roles without a list (row-number header, title or
    /// text block, separator, current time) always return false, so no remove button is shown for
    /// them. For example, with two totals rows and a TotalFormat selection at Index 2, the result
    /// is false.
    /// </summary>
    private bool CanRemoveSelection()
    {
        if (_selection == null || SelectedSection == null) return false;
        if (!string.Equals(SelectedSection.Id, _selection.SectionId, StringComparison.Ordinal)) return false;
        var sec = SelectedSection;
        // Label, field and format roles of one row map to the same list, so removing from any cell
        // of a row removes the whole row.
        return _selection.Role switch
        {
            PdfCellRoles.DetailHeader or PdfCellRoles.DetailField =>
                sec.Columns is { Count: > 0 } && _selection.Index >= 0 && _selection.Index < sec.Columns.Count,
            PdfCellRoles.MasterLeftLabel or PdfCellRoles.MasterLeftField =>
                sec.LeftFields is { Count: > 0 } && _selection.Index >= 0 && _selection.Index < sec.LeftFields.Count,
            PdfCellRoles.MasterRightLabel or PdfCellRoles.MasterRightField =>
                sec.RightFields is { Count: > 0 } && _selection.Index >= 0 && _selection.Index < sec.RightFields.Count,
            PdfCellRoles.TotalLabel or PdfCellRoles.TotalField or PdfCellRoles.TotalFormat =>
                sec.Fields is { Count: > 0 } && _selection.Index >= 0 && _selection.Index < sec.Fields.Count,
            PdfCellRoles.SignatureLabel =>
                sec.Labels is { Count: > 0 } && _selection.Index >= 0 && _selection.Index < sec.Labels.Count,
            PdfCellRoles.HeaderRightLabel or PdfCellRoles.HeaderRightField =>
                sec.HeaderRightFields is { Count: > 0 } && _selection.Index >= 0 && _selection.Index < sec.HeaderRightFields.Count,
            _ => false
        };
    }

    /// <summary>
    /// This is a per-section check for the toolbar button in RenderDetailTable. With two detail
    /// tables A and B and a selected column in A, only A's "remove selected" button is enabled,
    /// because the selection's SectionId must equal the given section's Id.
    /// </summary>
    private bool CanRemoveSelectedDetailColumnFor(PdfTemplateSection sec)
    {
        if (_selection == null || !string.Equals(_selection.SectionId, sec.Id, StringComparison.Ordinal))
            return false;
        if (_selection.Role != PdfCellRoles.DetailHeader && _selection.Role != PdfCellRoles.DetailField)
            return false;
        return sec.Columns is { Count: > 0 } && _selection.Index >= 0 && _selection.Index < sec.Columns.Count;
    }

    /// <summary>
    /// The guard is checked again at click time, because the button's Disabled state was computed
    /// at the last render and may be out of date.
    /// </summary>
    private async Task RemoveSelectedDetailColumnAsync(PdfTemplateSection sec)
    {
        if (!CanRemoveSelectedDetailColumnFor(sec) || sec.Columns == null)
            return;
        // The guard has already confirmed that _selection is non-null and that its Index lies
        // inside Columns. The selection is cleared afterwards because the columns to the right
        // shift down by one, and keeping the old index would highlight the wrong column.
        sec.Columns.RemoveAt(_selection!.Index);
        _selection = null;
        await TouchAsync();
    }

    /// <summary>
    /// Handles the editor panel's remove button. It checks again with CanRemoveSelection, which
    /// also guarantees Index is not negative, then removes the entry from the list that backs the
    /// selected role.
    /// </summary>
    private async Task RemoveSelectionAsync()
    {
        if (_selection == null || SelectedSection == null || !CanRemoveSelection()) return;
        var sec = SelectedSection;
        var idx = _selection.Index;
        switch (_selection.Role)
        {
            case PdfCellRoles.DetailHeader or PdfCellRoles.DetailField:
                // Each branch checks again that the list is non-empty and the index is below Count
                // before RemoveAt, so a list that shrank between the check and this line is left
                // untouched.
                if (sec.Columns is { Count: > 0 } && idx < sec.Columns.Count) sec.Columns.RemoveAt(idx);
                break;
            case PdfCellRoles.MasterLeftLabel or PdfCellRoles.MasterLeftField:
                if (sec.LeftFields is { Count: > 0 } && idx < sec.LeftFields.Count) sec.LeftFields.RemoveAt(idx);
                break;
            case PdfCellRoles.MasterRightLabel or PdfCellRoles.MasterRightField:
                if (sec.RightFields is { Count: > 0 } && idx < sec.RightFields.Count) sec.RightFields.RemoveAt(idx);
                break;
            case PdfCellRoles.TotalLabel or PdfCellRoles.TotalField or PdfCellRoles.TotalFormat:
                if (sec.Fields is { Count: > 0 } && idx < sec.Fields.Count) sec.Fields.RemoveAt(idx);
                break;
            case PdfCellRoles.SignatureLabel:
                if (sec.Labels is { Count: > 0 } && idx < sec.Labels.Count) sec.Labels.RemoveAt(idx);
                break;
            case PdfCellRoles.HeaderRightLabel or PdfCellRoles.HeaderRightField:
                if (sec.HeaderRightFields is { Count: > 0 } && idx < sec.HeaderRightFields.Count) sec.HeaderRightFields.RemoveAt(idx);
                break;
            // An unmatched role returns without clearing the selection or calling TouchAsync, so
            // nothing changes and nothing re-renders from here.
            default:
                return;
        }

        // The selection is cleared after a removal, because its index would otherwise point at the
        // next entry, or past the end if the last entry was removed.
        _selection = null;
        await TouchAsync();
    }

    /// <summary>
    /// Builds the editor for one PdfFieldBinding, shared by master left and right rows, totals rows
    /// and company header rows. Field choices always come from MasterSchema, and the editor falls
    /// back to free text when it has no names. Bold, Italic and RenderAsQr are nullable flags: they
    /// show as off unless true, and toggling writes true or false.
    /// </summary>
    private RenderFragment FieldBindingEditor(PdfFieldBinding b) => __builder =>
    {
        if (MasterFieldNames.Count > 0)
        {
            __builder.OpenComponent<MudSelect<string>>(304);
            __builder.AddComponentParameter(305, "Label", L["PdfDesigner_Cell_Label_Field"].Value);
            __builder.AddComponentParameter(306, "Value", b.Field);
            // A null selection is stored as an empty string, so Field is never null after an edit.
            __builder.AddComponentParameter(307, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { b.Field = v ?? ""; await TouchAsync(); }));
            __builder.AddComponentParameter(308, "Variant", Variant.Outlined);
            __builder.AddAttribute(309, "ChildContent", (RenderFragment)(__builder2 =>
            {
                foreach (var n in MasterFieldNames)
                {
                    __builder2.OpenComponent<MudSelectItem<string>>(310);
                    __builder2.AddComponentParameter(311, "Value", n);
                    __builder2.AddAttribute(312, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(313, n)));
                    __builder2.CloseComponent();
                }
            }));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<MudTextField<string>>(314);
            __builder.AddComponentParameter(315, "Label", L["PdfDesigner_Cell_Label_Field"].Value);
            __builder.AddComponentParameter(316, "Value", b.Field);
            __builder.AddComponentParameter(317, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { b.Field = v ?? ""; await TouchAsync(); }));
            __builder.AddComponentParameter(318, "Variant", Variant.Outlined);
            __builder.CloseComponent();
        }

        __builder.OpenComponent<MudStack>(319);
        __builder.AddComponentParameter(320, "Row", true);
        __builder.AddComponentParameter(321, "Spacing", 1);
        __builder.AddComponentParameter(322, "Wrap", Wrap.Wrap);
        __builder.AddComponentParameter(323, "Class", "mt-2");
        __builder.AddAttribute(324, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<MudSwitch<bool>>(325);
            __builder2.AddComponentParameter(326, "Label", L["PdfDesigner_Cell_Bold"].Value);
            __builder2.AddComponentParameter(327, "Value", b.Bold == true);
            __builder2.AddComponentParameter(328, "ValueChanged", EventCallback.Factory.Create<bool>(this, async (bool v) => { b.Bold = v; await TouchAsync(); }));
            __builder2.AddComponentParameter(329, "Color", Color.Primary);
            __builder2.CloseComponent();

            __builder2.OpenComponent<MudSwitch<bool>>(331);
            __builder2.AddComponentParameter(332, "Label", L["PdfDesigner_Cell_Italic"].Value);
            __builder2.AddComponentParameter(333, "Value", b.Italic == true);
            __builder2.AddComponentParameter(334, "ValueChanged", EventCallback.Factory.Create<bool>(this, async (bool v) => { b.Italic = v; await TouchAsync(); }));
            __builder2.AddComponentParameter(335, "Color", Color.Primary);
            __builder2.CloseComponent();

            __builder2.OpenComponent<MudSwitch<bool>>(337);
            // This switch label is a fixed string, not looked up through L like the other labels.
            __builder2.AddComponentParameter(338, "Label", "Render as QR");
            __builder2.AddComponentParameter(339, "Value", b.RenderAsQr == true);
            __builder2.AddComponentParameter(340, "ValueChanged", EventCallback.Factory.Create<bool>(this, async (bool v) => { b.RenderAsQr = v; await TouchAsync(); }));
            __builder2.AddComponentParameter(341, "Color", Color.Primary);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    };

    /// <summary>
    /// Draws a toolbar (add column, remove selected column, remove last column) above a two-row
    /// table: column headers, then bound field names. With ShowRowNumber true and three columns,
    /// each row has four cells. The extra header cell is selectable, while the extra field-row cell
    /// is a static "#" that cannot be clicked.
    /// </summary>
    private RenderFragment RenderDetailTable(PdfTemplateSection sec) => __builder =>
    {
        // Assigning an empty list during rendering changes the section object without raising
        // OnChanged, and the change is only reported with the next edit.
        sec.Columns ??= [];
        var cols = sec.Columns;
        // ShowRowNumber is nullable, and only an explicit true adds the row-number column.
        var showRn = sec.ShowRowNumber == true;

        __builder.OpenComponent<MudStack>(342);
        __builder.AddComponentParameter(343, "Row", true);
        __builder.AddComponentParameter(344, "Spacing", 1);
        __builder.AddComponentParameter(345, "Class", "mb-1");
        __builder.AddComponentParameter(346, "Wrap", Wrap.Wrap);
        __builder.AddAttribute(347, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<MudButton>(348);
            __builder2.AddComponentParameter(349, "Size", Size.Small);
            __builder2.AddComponentParameter(350, "Variant", Variant.Text);
            __builder2.AddComponentParameter(351, "StartIcon", Icons.Material.Outlined.Add);
            __builder2.AddComponentParameter(352, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddDetailColumn(sec)));
            __builder2.AddAttribute(353, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(354, L["PdfDesigner_Cell_AddDetailColumn"].Value)));
            __builder2.CloseComponent();

            __builder2.OpenComponent<MudButton>(356);
            __builder2.AddComponentParameter(357, "Size", Size.Small);
            __builder2.AddComponentParameter(358, "Variant", Variant.Text);
            __builder2.AddComponentParameter(359, "Color", Color.Error);
            __builder2.AddComponentParameter(360, "StartIcon", Icons.Material.Outlined.Delete);
            __builder2.AddComponentParameter(361, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSelectedDetailColumnAsync(sec)));
            // The Disabled state reflects the selection at render time, and
            // RemoveSelectedDetailColumnAsync checks again when clicked.
            __builder2.AddComponentParameter(362, "Disabled", !CanRemoveSelectedDetailColumnFor(sec));
            __builder2.AddAttribute(363, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(364, L["PdfDesigner_Cell_RemoveSelectedColumn"].Value)));
            __builder2.CloseComponent();

            __builder2.OpenComponent<MudButton>(366);
            __builder2.AddComponentParameter(367, "Size", Size.Small);
            __builder2.AddComponentParameter(368, "Variant", Variant.Text);
            __builder2.AddComponentParameter(369, "StartIcon", Icons.Material.Outlined.Remove);
            __builder2.AddComponentParameter(370, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveLastDetailColumn(sec)));
            // "Remove last" is disabled on an empty table, and RemoveLastDetailColumn also returns
            // early for that case.
            __builder2.AddComponentParameter(371, "Disabled", cols.Count == 0);
            __builder2.AddAttribute(372, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(373, L["PdfDesigner_Cell_RemoveDetailColumn"].Value)));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();

        __builder.OpenElement(375, "table");
        __builder.AddAttribute(376, "class", "pdf-cell-table");
        __builder.OpenElement(377, "tbody");

        __builder.OpenElement(378, "tr");
        if (showRn)
        {
            __builder.OpenElement(379, "td");
            // The row-number header always uses index 0, and the editor's row-number branch does
            // not look at the index.
            __builder.AddAttribute(380, "class", CellClass(sec.Id, PdfCellRoles.DetailRowNumberHeader, 0));
            __builder.AddAttribute(381, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.DetailRowNumberHeader, 0)));
            // Stopping propagation keeps a cell click from also reaching click handlers on
            // enclosing elements.
            __builder.AddEventStopPropagationAttribute(382, "onclick", true);
            __builder.AddContent(383, sec.RowNumberHeader ?? "STT");
            __builder.CloseElement();
        }
        for (var i = 0; i < cols.Count; i++)
        {
            // A C# for loop shares one variable across all passes, so a lambda capturing i would
            // see cols.Count when it runs. Copying it into idx gives each cell's onclick its own
            // column index.
            var idx = i;
            var col = cols[idx];
            __builder.OpenElement(384, "td");
            __builder.AddAttribute(385, "class", CellClass(sec.Id, PdfCellRoles.DetailHeader, idx));
            __builder.AddAttribute(386, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.DetailHeader, idx)));
            __builder.AddEventStopPropagationAttribute(387, "onclick", true);
            // An empty header shows an em dash, so the cell still has visible content to click.
            __builder.AddContent(388, string.IsNullOrEmpty(col.Header) ? "—" : col.Header);
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.OpenElement(390, "tr");
        if (showRn)
        {
            // The field row's row-number cell is static markup with no click handler, so it can
            // never become a selection.
            __builder.AddMarkupContent(391, "<td class=\"pdf-cell-muted\">#</td>");
        }
        for (var i = 0; i < cols.Count; i++)
        {
            var idx = i;
            var col = cols[idx];
            __builder.OpenElement(392, "td");
            __builder.AddAttribute(393, "class", CellClass(sec.Id, PdfCellRoles.DetailField, idx));
            __builder.AddAttribute(394, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.DetailField, idx)));
            __builder.AddEventStopPropagationAttribute(395, "onclick", true);
            __builder.AddContent(396, string.IsNullOrEmpty(col.Field) ? "—" : col.Field);
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // These two closings end tbody and table in reverse order of opening.
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Draws two side-by-side blocks, one for LeftFields and one for RightFields. Each is a table
    /// of label and field cells with its own add button. The side picks both the list and the role
    /// pair that Select records.
    /// </summary>
    private RenderFragment RenderMasterFields(PdfTemplateSection sec) => __builder =>
    {
        sec.LeftFields ??= [];
        sec.RightFields ??= [];
        __builder.OpenComponent<MudStack>(397);
        __builder.AddComponentParameter(398, "Row", true);
        __builder.AddComponentParameter(399, "Spacing", 2);
        __builder.AddComponentParameter(400, "Wrap", Wrap.Wrap);
        __builder.AddAttribute(401, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(402, "div");
            __builder2.AddAttribute(403, "style", "flex:1;min-width:200px");
            __builder2.OpenComponent<MudText>(404);
            __builder2.AddComponentParameter(405, "Typo", Typo.caption);
            __builder2.AddComponentParameter(406, "Class", "mb-1");
            __builder2.AddAttribute(407, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(408, L["PdfDesigner_Cell_MasterLeft"].Value)));
            __builder2.CloseComponent();
            __builder2.OpenElement(410, "table");
            __builder2.AddAttribute(411, "class", "pdf-cell-table");
            __builder2.OpenElement(412, "tbody");
            for (var i = 0; i < sec.LeftFields.Count; i++)
            {
                var idx = i;
                var b = sec.LeftFields[idx];
                __builder2.OpenElement(413, "tr");
                __builder2.OpenElement(414, "td");
                __builder2.AddAttribute(415, "class", CellClass(sec.Id, PdfCellRoles.MasterLeftLabel, idx));
                __builder2.AddAttribute(416, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.MasterLeftLabel, idx)));
                __builder2.AddEventStopPropagationAttribute(417, "onclick", true);
                // Labels and fields are shown as-is, so an empty entry gives an empty but still
                // clickable cell, unlike detail columns, which show a dash.
                __builder2.AddContent(418, b.Label);
                __builder2.CloseElement();
                __builder2.OpenElement(420, "td");
                __builder2.AddAttribute(421, "class", CellClass(sec.Id, PdfCellRoles.MasterLeftField, idx));
                __builder2.AddAttribute(422, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.MasterLeftField, idx)));
                __builder2.AddEventStopPropagationAttribute(423, "onclick", true);
                __builder2.AddContent(424, b.Field);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.OpenComponent<MudButton>(426);
            __builder2.AddComponentParameter(427, "Size", Size.Small);
            __builder2.AddComponentParameter(428, "Variant", Variant.Text);
            __builder2.AddComponentParameter(429, "Class", "mt-1");
            // Adds a blank binding to the left list. The right block below passes left: false.
            __builder2.AddComponentParameter(430, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddMasterBinding(sec, left: true)));
            __builder2.AddAttribute(431, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(432, L["PdfDesigner_Cell_AddMasterRow"].Value)));
            __builder2.CloseComponent();
            __builder2.CloseElement();

            __builder2.OpenElement(434, "div");
            __builder2.AddAttribute(435, "style", "flex:1;min-width:200px");
            __builder2.OpenComponent<MudText>(436);
            __builder2.AddComponentParameter(437, "Typo", Typo.caption);
            __builder2.AddComponentParameter(438, "Class", "mb-1");
            __builder2.AddAttribute(439, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(440, L["PdfDesigner_Cell_MasterRight"].Value)));
            __builder2.CloseComponent();
            __builder2.OpenElement(442, "table");
            __builder2.AddAttribute(443, "class", "pdf-cell-table");
            __builder2.OpenElement(444, "tbody");
            for (var i = 0; i < sec.RightFields.Count; i++)
            {
                var idx = i;
                var b = sec.RightFields[idx];
                __builder2.OpenElement(445, "tr");
                __builder2.OpenElement(446, "td");
                __builder2.AddAttribute(447, "class", CellClass(sec.Id, PdfCellRoles.MasterRightLabel, idx));
                __builder2.AddAttribute(448, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.MasterRightLabel, idx)));
                __builder2.AddEventStopPropagationAttribute(449, "onclick", true);
                __builder2.AddContent(450, b.Label);
                __builder2.CloseElement();
                __builder2.OpenElement(452, "td");
                __builder2.AddAttribute(453, "class", CellClass(sec.Id, PdfCellRoles.MasterRightField, idx));
                __builder2.AddAttribute(454, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.MasterRightField, idx)));
                __builder2.AddEventStopPropagationAttribute(455, "onclick", true);
                __builder2.AddContent(456, b.Field);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.OpenComponent<MudButton>(458);
            __builder2.AddComponentParameter(459, "Size", Size.Small);
            __builder2.AddComponentParameter(460, "Variant", Variant.Text);
            __builder2.AddComponentParameter(461, "Class", "mt-1");
            __builder2.AddComponentParameter(462, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddMasterBinding(sec, left: false)));
            __builder2.AddAttribute(463, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(464, L["PdfDesigner_Cell_AddMasterRow"].Value)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    };

    /// <summary>
    /// "Title" maps to TitleBlock, and any other type, which from the canvas switch can only be
    /// "Text", maps to TextBlock. The index is always 0. The class is built by hand instead of with
    /// CellClass, so the block gets the title-block styling without the pdf-cell cell styling.
    /// </summary>
    private RenderFragment RenderTitleOrText(PdfTemplateSection sec) => __builder =>
    {
        var role = sec.Type == "Title" ? PdfCellRoles.TitleBlock : PdfCellRoles.TextBlock;
        __builder.OpenElement(465, "div");
        __builder.AddAttribute(466, "class", "pdf-cell-title-block " + (IsSelected(sec.Id, role, 0) ? "pdf-cell-selected" : ""));
        __builder.AddAttribute(467, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, role, 0)));
        __builder.AddEventStopPropagationAttribute(468, "onclick", true);
        // Empty or null text shows a localized placeholder, so the block can still be seen and
        // clicked.
        __builder.AddContent(469, string.IsNullOrEmpty(sec.Text) ? L["PdfDesigner_Cell_EmptyText"].Value : sec.Text);
        __builder.CloseElement();
    };

    /// <summary>
    /// Draws one table row per totals entry, with label, field and format cells, then an add
    /// button. All three cells of a row resolve to the same Fields entry through their shared
    /// index.
    /// </summary>
    private RenderFragment RenderTotals(PdfTemplateSection sec) => __builder =>
    {
        sec.Fields ??= [];
        __builder.OpenElement(470, "table");
        __builder.AddAttribute(471, "class", "pdf-cell-table");
        __builder.OpenElement(472, "tbody");
        for (var i = 0; i < sec.Fields.Count; i++)
        {
            var idx = i;
            var b = sec.Fields[idx];
            __builder.OpenElement(473, "tr");
            __builder.OpenElement(474, "td");
            __builder.AddAttribute(475, "class", CellClass(sec.Id, PdfCellRoles.TotalLabel, idx));
            __builder.AddAttribute(476, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.TotalLabel, idx)));
            __builder.AddEventStopPropagationAttribute(477, "onclick", true);
            __builder.AddContent(478, b.Label);
            __builder.CloseElement();
            __builder.OpenElement(480, "td");
            __builder.AddAttribute(481, "class", CellClass(sec.Id, PdfCellRoles.TotalField, idx));
            __builder.AddAttribute(482, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.TotalField, idx)));
            __builder.AddEventStopPropagationAttribute(483, "onclick", true);
            __builder.AddContent(484, b.Field);
            __builder.CloseElement();
            __builder.OpenElement(486, "td");
            __builder.AddAttribute(487, "class", CellClass(sec.Id, PdfCellRoles.TotalFormat, idx));
            __builder.AddAttribute(488, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.TotalFormat, idx)));
            __builder.AddEventStopPropagationAttribute(489, "onclick", true);
            // Only null shows the dash. Because the editor stores an emptied format as null, a
            // cleared format also shows it.
            __builder.AddContent(490, b.Format ?? "—");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenComponent<MudButton>(492);
        __builder.AddComponentParameter(493, "Size", Size.Small);
        __builder.AddComponentParameter(494, "Variant", Variant.Text);
        __builder.AddComponentParameter(495, "Class", "mt-1");
        __builder.AddComponentParameter(496, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddTotalRow(sec)));
        __builder.AddAttribute(497, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(498, L["PdfDesigner_Cell_AddTotalRow"].Value)));
        __builder.CloseComponent();
    };

    /// <summary>
    /// Draws each signature label as its own bordered, clickable box, followed by an add button. An
    /// empty label still gives a padded box that can be clicked.
    /// </summary>
    private RenderFragment RenderSignatures(PdfTemplateSection sec) => __builder =>
    {
        sec.Labels ??= [];
        __builder.OpenComponent<MudStack>(499);
        __builder.AddComponentParameter(500, "Spacing", 1);
        __builder.AddAttribute(501, "ChildContent", (RenderFragment)(__builder2 =>
        {
            for (var i = 0; i < sec.Labels.Count; i++)
            {
                var idx = i;
                var label = sec.Labels[idx];
                __builder2.OpenElement(502, "div");
                __builder2.AddAttribute(503, "class", CellClass(sec.Id, PdfCellRoles.SignatureLabel, idx));
                __builder2.AddAttribute(504, "style", "padding:8px;border:1px solid var(--mud-palette-lines-default);border-radius:4px");
                __builder2.AddAttribute(505, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.SignatureLabel, idx)));
                __builder2.AddEventStopPropagationAttribute(506, "onclick", true);
                __builder2.AddContent(507, label);
                __builder2.CloseElement();
            }
        }));
        __builder.CloseComponent();
        __builder.OpenComponent<MudButton>(509);
        __builder.AddComponentParameter(510, "Size", Size.Small);
        __builder.AddComponentParameter(511, "Variant", Variant.Text);
        __builder.AddComponentParameter(512, "Class", "mt-1");
        __builder.AddComponentParameter(513, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddSignatureLabel(sec)));
        __builder.AddAttribute(514, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(515, L["PdfDesigner_Cell_AddSignatureLabel"].Value)));
        __builder.CloseComponent();
    };

    /// <summary>
    /// Only the right-hand header bindings are editable on this canvas. They are drawn as label and
    /// field rows with an add button.
    /// </summary>
    private RenderFragment RenderCompanyHeader(PdfTemplateSection sec) => __builder =>
    {
        sec.HeaderRightFields ??= [];
        __builder.OpenComponent<MudText>(516);
        __builder.AddComponentParameter(517, "Typo", Typo.caption);
        __builder.AddComponentParameter(518, "Class", "mb-1");
        __builder.AddAttribute(519, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(520, L["PdfDesigner_Cell_CompanyRightFields"].Value)));
        __builder.CloseComponent();
        __builder.OpenElement(522, "table");
        __builder.AddAttribute(523, "class", "pdf-cell-table");
        __builder.OpenElement(524, "tbody");
        for (var i = 0; i < sec.HeaderRightFields.Count; i++)
        {
            var idx = i;
            var b = sec.HeaderRightFields[idx];
            __builder.OpenElement(525, "tr");
            __builder.OpenElement(526, "td");
            __builder.AddAttribute(527, "class", CellClass(sec.Id, PdfCellRoles.HeaderRightLabel, idx));
            __builder.AddAttribute(528, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.HeaderRightLabel, idx)));
            __builder.AddEventStopPropagationAttribute(529, "onclick", true);
            __builder.AddContent(530, b.Label);
            __builder.CloseElement();
            __builder.OpenElement(532, "td");
            __builder.AddAttribute(533, "class", CellClass(sec.Id, PdfCellRoles.HeaderRightField, idx));
            __builder.AddAttribute(534, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.HeaderRightField, idx)));
            __builder.AddEventStopPropagationAttribute(535, "onclick", true);
            __builder.AddContent(536, b.Field);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenComponent<MudButton>(538);
        __builder.AddComponentParameter(539, "Size", Size.Small);
        __builder.AddComponentParameter(540, "Variant", Variant.Text);
        __builder.AddComponentParameter(541, "Class", "mt-1");
        __builder.AddComponentParameter(542, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddHeaderRight(sec)));
        __builder.AddAttribute(543, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(544, L["PdfDesigner_Cell_AddHeaderRight"].Value)));
        __builder.CloseComponent();
    };

    /// <summary>
    /// Draws a single clickable summary at index 0. The localized format string receives the
    /// thickness (1 when null) and the color ("#999" when null) as arguments. These fallbacks are
    /// for display only, and the section keeps its nulls.
    /// </summary>
    private RenderFragment RenderSeparator(PdfTemplateSection sec) => __builder =>
    {
        __builder.OpenElement(545, "div");
        __builder.AddAttribute(546, "class", CellClass(sec.Id, PdfCellRoles.SeparatorProps, 0));
        __builder.AddAttribute(547, "style", "padding:10px");
        __builder.AddAttribute(548, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.SeparatorProps, 0)));
        __builder.AddEventStopPropagationAttribute(549, "onclick", true);
        __builder.AddContent(550, L["PdfDesigner_Cell_SeparatorSummary", (sec.Thickness ?? 1f), sec.Color ?? "#999"].Value);
        __builder.CloseElement();
    };

    /// <summary>
    /// Shows the date format ("…" when null) and the alignment ("Right" when null), the same
    /// default that the editor's select displays.
    /// </summary>
    private RenderFragment RenderCurrentTime(PdfTemplateSection sec) => __builder =>
    {
        __builder.OpenElement(551, "div");
        __builder.AddAttribute(552, "class", CellClass(sec.Id, PdfCellRoles.CurrentTimeProps, 0));
        __builder.AddAttribute(553, "style", "padding:10px");
        __builder.AddAttribute(554, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(sec.Id, PdfCellRoles.CurrentTimeProps, 0)));
        __builder.AddEventStopPropagationAttribute(555, "onclick", true);
        __builder.AddContent(556, sec.DateTimeFormat ?? "…");
        __builder.AddMarkupContent(557, " · ");
        __builder.AddContent(558, sec.Align ?? "Right");
        __builder.CloseElement();
    };

    /// <summary>
    /// Appends a blank column with relative width 1. Existing indices do not change, so the current
    /// selection is left as it is.
    /// </summary>
    private async Task AddDetailColumn(PdfTemplateSection sec)
    {
        sec.Columns ??= [];
        sec.Columns.Add(new PdfTableColumn { Header = "", Field = "", Width = 1f, WidthType = "Relative" });
        await TouchAsync();
    }

    /// <summary>
    /// Removes the final column. The selection is cleared only if it was a column cell of this
    /// section that now lies past the end. With three columns and a DetailField selection at Index
    /// 2, Count drops to 2 and the selection is cleared, while a selection at Index 1 is kept.
    /// </summary>
    private async Task RemoveLastDetailColumn(PdfTemplateSection sec)
    {
        var list = sec.Columns;
        if (list == null || list.Count <= 0) return;
        sec.Columns!.RemoveAt(sec.Columns.Count - 1);
        if (_selection?.SectionId == sec.Id &&
            (_selection.Role == PdfCellRoles.DetailHeader || _selection.Role == PdfCellRoles.DetailField))
        {
            if (_selection.Index >= sec.Columns.Count)
                _selection = null;
        }

        await TouchAsync();
    }

    /// <summary>
    /// Makes sure the chosen side's list exists, then appends a blank binding to it. The
    /// null-forgiving operators rely on the assignment just above.
    /// </summary>
    private async Task AddMasterBinding(PdfTemplateSection sec, bool left)
    {
        if (left) sec.LeftFields ??= [];
        else sec.RightFields ??= [];
        (left ? sec.LeftFields! : sec.RightFields!).Add(new PdfFieldBinding { Label = "", Field = "" });
        await TouchAsync();
    }

    /// <summary>
    /// Appends a blank totals row at the end, so the indices of existing rows and any current
    /// selection stay valid.
    /// </summary>
    private async Task AddTotalRow(PdfTemplateSection sec)
    {
        sec.Fields ??= [];
        sec.Fields.Add(new PdfFieldBinding { Label = "", Field = "" });
        await TouchAsync();
    }

    /// <summary>
    /// Appends an empty signature label. The canvas shows it as an empty, clickable box.
    /// </summary>
    private async Task AddSignatureLabel(PdfTemplateSection sec)
    {
        sec.Labels ??= [];
        sec.Labels.Add("");
        await TouchAsync();
    }

    /// <summary>
    /// Appends a blank right-hand header binding after the existing ones, leaving earlier indices
    /// unchanged.
    /// </summary>
    private async Task AddHeaderRight(PdfTemplateSection sec)
    {
        sec.HeaderRightFields ??= [];
        sec.HeaderRightFields.Add(new PdfFieldBinding { Label = "", Field = "" });
        await TouchAsync();
    }
}
