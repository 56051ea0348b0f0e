/*
 * Draws the cell designer in three stacked parts: a hint line, a scrollable canvas that shows
 * every section of Template with a clickable preview for its type, and an editor panel for the
 * cell currently held in _selection. Canvas cells set _selection through the Render* fragments
 * when clicked. The editor panel reads _selection back with SelectedSection to choose which inputs
 * to show. Each input writes straight into the bound template objects and then awaits TouchAsync,
 * which raises OnChanged and re-renders. A trailing style block supplies the pdf-cell classes that
 * the canvas fragments and this method both use.
 */
using Sydara.Prints;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.PdfDesigner;

public partial class PdfTemplateCellDesignerView
{
    /// <summary>
    /// Each number passed to the builder is a sequence number that Blazor's diffing uses to match
    /// output between renders. Keep each number tied to its place in the code and increasing in
    /// source order. A number inside a loop repeats on every pass, and that is expected.
    /// Renumbering or reordering calls without keeping this rule can make the diff confuse one
    /// element with another.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The hint caption sits above the canvas, and its text comes from the localizer key, so
        // wording changes belong in the resource file, not here.
        __builder.OpenComponent<MudText>(0);
        __builder.AddComponentParameter(1, "Typo", Typo.caption);
        __builder.AddComponentParameter(2, "Color", Color.Secondary);
        __builder.AddComponentParameter(3, "Class", "mb-2");
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(5, L["PdfDesigner_CellCanvas_Hint"].Value)));
        __builder.CloseComponent();

        __builder.OpenComponent<MudPaper>(7);
        __builder.AddComponentParameter(8, "Outlined", true);
        __builder.AddComponentParameter(9, "Class", "pa-2 mb-3 pdf-cell-canvas-wrap");
        // The canvas scrolls on its own, capped at 55% of the viewport height, so a long template
        // does not push the editor panel off screen.
        __builder.AddComponentParameter(10, "Style", "overflow:auto;max-height:55vh;background:var(--mud-palette-background-grey)");
        __builder.AddAttribute(11, "ChildContent", (RenderFragment)(__builder2 =>
        {
            // When Template is null or has no sections, the canvas paper renders empty with no
            // placeholder text, and no cell can be selected.
            if (Template?.Sections is { Count: > 0 })
            {
                foreach (var sec in Template.Sections)
                {
                    // A disabled section still gets its block and header row, and the extra class
                    // dims it to 0.55 opacity through the style block below. Its preview is
                    // skipped entirely, so none of its cells can be selected from the canvas while
                    // it stays disabled.
                    var enabled = sec.Enabled;
                    __builder2.OpenElement(12, "div");
                    __builder2.AddAttribute(13, "class", "pdf-cell-section-block " + (enabled ? "" : "pdf-cell-section-disabled"));
                    __builder2.OpenComponent<MudStack>(14);
                    __builder2.AddComponentParameter(15, "Row", true);
                    __builder2.AddComponentParameter(16, "Justify", Justify.SpaceBetween);
                    __builder2.AddComponentParameter(17, "AlignItems", AlignItems.Center);
                    __builder2.AddComponentParameter(18, "Class", "mb-1");
                    // The header row shows the section's type label from
                    // PdfSectionTypes.DisplayName on the left. For disabled sections it adds a
                    // localized "disabled" caption, pushed to the right by SpaceBetween.
                    __builder2.AddAttribute(19, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<MudText>(20);
                        __builder3.AddComponentParameter(21, "Typo", Typo.subtitle2);
                        __builder3.AddAttribute(22, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(23, PdfSectionTypes.DisplayName(sec.Type))));
                        __builder3.CloseComponent();
                        if (!enabled)
                        {
                            __builder3.OpenComponent<MudText>(24);
                            __builder3.AddComponentParameter(25, "Typo", Typo.caption);
                            __builder3.AddComponentParameter(26, "Color", Color.Secondary);
                            __builder3.AddAttribute(27, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(28, L["PdfDesigner_Cell_SectionDisabled"].Value)));
                            __builder3.CloseComponent();
                        }
                    }));
                    __builder2.CloseComponent();

                    if (enabled)
                    {
                        // The switch compares sec.Type with exact, case-sensitive string literals.
                        // A type spelled differently, for example "detailtable", falls to the
                        // default branch and gets only a caption instead of a preview. "Title" and
                        // "Text" share one renderer, which picks its cell role from the type
                        // itself.
                        switch (sec.Type)
                        {
                            case "DetailTable":
                                // Each Render* method returns a RenderFragment that is inserted
                                // here as content, so its own sequence numbers form a separate
                                // frame region from this method's numbers.
                                __builder2.AddContent(29, RenderDetailTable(sec));
                                break;
                            case "MasterFields":
                                __builder2.AddContent(30, RenderMasterFields(sec));
                                break;
                            case "Title":
                            case "Text":
                                __builder2.AddContent(31, RenderTitleOrText(sec));
                                break;
                            case "Totals":
                                __builder2.AddContent(32, RenderTotals(sec));
                                break;
                            case "Signatures":
                                __builder2.AddContent(33, RenderSignatures(sec));
                                break;
                            case "CompanyHeader":
                                __builder2.AddContent(34, RenderCompanyHeader(sec));
                                break;
                            case "Separator":
                                __builder2.AddContent(35, RenderSeparator(sec));
                                break;
                            case "CurrentTime":
                                __builder2.AddContent(36, RenderCurrentTime(sec));
                                break;
                            default:
                                // For types with no canvas preview, a localized caption is shown
                                // instead, and nothing in such a section can be selected here.
                                __builder2.OpenComponent<MudText>(37);
                                __builder2.AddComponentParameter(38, "Typo", Typo.caption);
                                __builder2.AddComponentParameter(39, "Color", Color.Secondary);
                                __builder2.AddAttribute(40, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(41, L["PdfDesigner_Cell_UseStructureForSection"].Value)));
                                __builder2.CloseComponent();
                                break;
                        }
                    }

                    // This closes the section div opened at the top of the loop. Every section,
                    // enabled or not, must reach this line so that elements stay balanced.
                    __builder2.CloseElement();
                }
            }
        }));
        __builder.CloseComponent();

        // The editor panel is always rendered below the canvas. Its contents depend entirely on
        // _selection and the section it resolves to.
        __builder.OpenComponent<MudPaper>(43);
        __builder.AddComponentParameter(44, "Outlined", true);
        __builder.AddComponentParameter(45, "Class", "pa-3 pdf-cell-editor-panel");
        __builder.AddAttribute(46, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<MudText>(47);
            __builder2.AddComponentParameter(48, "Typo", Typo.subtitle2);
            __builder2.AddComponentParameter(49, "Class", "mb-2");
            __builder2.AddAttribute(50, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(51, L["PdfDesigner_CellEditor_PanelTitle"].Value)));
            __builder2.CloseComponent();

            // The prompt appears when nothing is selected, or when the selected section no longer
            // exists in Template.Sections, because SelectedSection then matches nothing. The
            // return ends only this ChildContent lambda, so the outer method still goes on to emit
            // the style block.
            if (_selection == null || SelectedSection == null)
            {
                __builder2.OpenComponent<MudText>(52);
                __builder2.AddComponentParameter(53, "Typo", Typo.body2);
                __builder2.AddComponentParameter(54, "Color", Color.Secondary);
                __builder2.AddAttribute(55, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(56, L["PdfDesigner_CellEditor_Select"].Value)));
                __builder2.CloseComponent();
                return;
            }

            // The section and selection are copied into locals, so every ValueChanged closure
            // below keeps writing to the objects that were resolved at render time, even if
            // _selection is replaced before the callback fires.
            var sec = SelectedSection;
            var sel = _selection;

            // The caption reads as type label, raw role constant and 1-based position. For
            // example, a detail field cell at Index 2 shows the section's type label, then
            // "detailField", then "#3".
            __builder2.OpenComponent<MudText>(57);
            __builder2.AddComponentParameter(58, "Typo", Typo.caption);
            __builder2.AddComponentParameter(59, "Color", Color.Secondary);
            __builder2.AddComponentParameter(60, "Class", "mb-2");
            __builder2.AddAttribute(61, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(62, PdfSectionTypes.DisplayName(sec.Type));
                __builder3.AddMarkupContent(63, " · ");
                __builder3.AddContent(64, sel.Role);
                __builder3.AddMarkupContent(65, " · #");
                __builder3.AddContent(66, sel.Index + 1);
            }));
            __builder2.CloseComponent();

            // The remove button appears only for list-backed roles whose index is still in range.
            // The label says "column" for detail header and field cells and "row" for all other
            // removable roles.
            if (CanRemoveSelection())
            {
                __builder2.OpenComponent<MudButton>(67);
                __builder2.AddComponentParameter(68, "Variant", Variant.Text);
                __builder2.AddComponentParameter(69, "Color", Color.Error);
                __builder2.AddComponentParameter(70, "Size", Size.Small);
                __builder2.AddComponentParameter(71, "StartIcon", Icons.Material.Outlined.Delete);
                __builder2.AddComponentParameter(72, "Class", "mb-2");
                // The callback is created with this component as receiver, so Blazor re-renders it
                // after RemoveSelectionAsync finishes, on top of the StateHasChanged inside
                // TouchAsync.
                __builder2.AddComponentParameter(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveSelectionAsync));
                __builder2.AddAttribute(74, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(75,
                        IsDetailColumnSelection()
                            ? L["PdfDesigner_Cell_RemoveSelectedColumn"].Value
                            : L["PdfDesigner_Cell_RemoveSelectedRow"].Value);
                }));
                __builder2.CloseComponent();
            }

            // Every list-backed branch below also checks that its list exists and that sel.Index
            // lies inside it. If a list shrank or was replaced since the cell was clicked, no
            // branch matches and the final else shows the selection prompt instead of indexing out
            // of range.
            if (sel.Role == PdfCellRoles.DetailRowNumberHeader)
            {
                __builder2.OpenComponent<MudTextField<string>>(76);
                __builder2.AddComponentParameter(77, "Label", L["PdfDesigner_Cell_Label_RowNumberHeader"].Value);
                // A null RowNumberHeader is shown as empty text. The callback stores the received
                // string as-is, while the canvas falls back to "STT" only for null, so a header
                // set to an empty string shows an empty cell there.
                __builder2.AddComponentParameter(78, "Value", sec.RowNumberHeader ?? "");
                __builder2.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { sec.RowNumberHeader = v; await TouchAsync(); }));
                __builder2.AddComponentParameter(80, "Variant", Variant.Outlined);
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.DetailHeader && sec.Columns is { } cols && sel.Index >= 0 && sel.Index < cols.Count)
            {
                // The column object is captured at render time, so its edits go to this exact
                // PdfTableColumn even if the Columns list is reordered before the callback runs.
                var col = cols[sel.Index];
                __builder2.OpenComponent<MudTextField<string>>(81);
                __builder2.AddComponentParameter(82, "Label", L["PdfDesigner_Cell_Label_Header"].Value);
                __builder2.AddComponentParameter(83, "Value", col.Header);
                // Header is never stored as null: a null from the field becomes an empty string,
                // which the canvas shows as an em dash.
                __builder2.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { col.Header = v ?? ""; await TouchAsync(); }));
                __builder2.AddComponentParameter(85, "Variant", Variant.Outlined);
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.DetailField && sec.Columns is { } cols2 && sel.Index >= 0 && sel.Index < cols2.Count)
            {
                var col = cols2[sel.Index];
                __builder2.OpenComponent<MudStack>(86);
                __builder2.AddComponentParameter(87, "Spacing", 2);
                __builder2.AddAttribute(88, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    // When DetailSchema yields at least one non-empty column name, the field is a
                    // dropdown of those names. Otherwise it is free text, so a template can still
                    // be edited without a detail schema. DetailFieldNames rebuilds its list on
                    // every read, so the Count check and the loop each build one.
                    if (DetailFieldNames.Count > 0)
                    {
                        __builder3.OpenComponent<MudSelect<string>>(89);
                        __builder3.AddComponentParameter(90, "Label", L["PdfDesigner_Cell_Label_Field"].Value);
                        __builder3.AddComponentParameter(91, "Value", col.Field);
                        __builder3.AddComponentParameter(92, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { col.Field = v ?? ""; await TouchAsync(); }));
                        __builder3.AddComponentParameter(93, "Variant", Variant.Outlined);
                        __builder3.AddAttribute(94, "ChildContent", (RenderFragment)(__builder4 =>
                        {
                            // Each schema column name becomes both the stored value and the
                            // visible text of its item.
                            foreach (var n in DetailFieldNames)
                            {
                                __builder4.OpenComponent<MudSelectItem<string>>(95);
                                __builder4.AddComponentParameter(96, "Value", n);
                                __builder4.AddAttribute(97, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(98, n)));
                                __builder4.CloseComponent();
                            }
                        }));
                        __builder3.CloseComponent();
                    }
                    else
                    {
                        __builder3.OpenComponent<MudTextField<string>>(99);
                        __builder3.AddComponentParameter(100, "Label", L["PdfDesigner_Cell_Label_Field"].Value);
                        __builder3.AddComponentParameter(101, "Value", col.Field);
                        __builder3.AddComponentParameter(102, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { col.Field = v ?? ""; await TouchAsync(); }));
                        __builder3.AddComponentParameter(103, "Variant", Variant.Outlined);
                        __builder3.CloseComponent();
                    }

                    __builder3.OpenComponent<MudStack>(104);
                    __builder3.AddComponentParameter(105, "Row", true);
                    __builder3.AddComponentParameter(106, "Spacing", 1);
                    __builder3.AddComponentParameter(107, "Wrap", Wrap.Wrap);
                    __builder3.AddAttribute(108, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<MudSelect<string>>(109);
                        __builder4.AddComponentParameter(110, "Label", L["PdfDesigner_Cell_Label_WidthType"].Value);
                        __builder4.AddComponentParameter(111, "Value", col.WidthType);
                        // Width type offers only "Relative" and "Constant". A null from the select
                        // is stored as "Relative", the same type that AddDetailColumn gives to new
                        // columns.
                        __builder4.AddComponentParameter(112, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { col.WidthType = v ?? "Relative"; await TouchAsync(); }));
                        __builder4.AddComponentParameter(113, "Variant", Variant.Outlined);
                        __builder4.AddComponentParameter(114, "Style", "min-width:140px");
                        __builder4.AddAttribute(115, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.OpenComponent<MudSelectItem<string>>(116);
                            __builder5.AddComponentParameter(117, "Value", "Relative");
                            __builder5.AddAttribute(118, "ChildContent", (RenderFragment)(__builder6 => __builder6.AddContent(119, "Relative")));
                            __builder5.CloseComponent();
                            __builder5.OpenComponent<MudSelectItem<string>>(121);
                            __builder5.AddComponentParameter(122, "Value", "Constant");
                            __builder5.AddAttribute(123, "ChildContent", (RenderFragment)(__builder6 => __builder6.AddContent(124, "Constant")));
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();

                        __builder4.OpenComponent<MudNumericField<float>>(126);
                        __builder4.AddComponentParameter(127, "Label", L["PdfDesigner_Cell_Label_Width"].Value);
                        __builder4.AddComponentParameter(128, "Value", col.Width);
                        // The width field has a minimum of 0.1. New columns start at 1, so three
                        // fresh relative columns share the width equally.
                        __builder4.AddComponentParameter(129, "ValueChanged", EventCallback.Factory.Create<float>(this, async (float v) => { col.Width = v; await TouchAsync(); }));
                        __builder4.AddComponentParameter(130, "Variant", Variant.Outlined);
                        __builder4.AddComponentParameter(131, "Min", 0.1f);
                        __builder4.AddComponentParameter(132, "Style", "width:120px");
                        __builder4.CloseComponent();

                        __builder4.OpenComponent<MudSelect<string>>(134);
                        __builder4.AddComponentParameter(135, "Label", L["PdfDesigner_Cell_Align"].Value);
                        __builder4.AddComponentParameter(136, "Value", col.Align);
                        // Alignment is clearable, and the "Left" item carries a null value.
                        // Choosing Left or clearing the select therefore both store null in
                        // col.Align, while only Center and Right are stored as text.
                        __builder4.AddComponentParameter(137, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { col.Align = v; await TouchAsync(); }));
                        __builder4.AddComponentParameter(138, "Variant", Variant.Outlined);
                        __builder4.AddComponentParameter(139, "Clearable", true);
                        __builder4.AddComponentParameter(140, "Style", "min-width:120px");
                        __builder4.AddAttribute(141, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.OpenComponent<MudSelectItem<string>>(142);
                            __builder5.AddComponentParameter(143, "Value", null);
                            __builder5.AddAttribute(144, "ChildContent", (RenderFragment)(__builder6 => __builder6.AddContent(145, "Left")));
                            __builder5.CloseComponent();
                            __builder5.OpenComponent<MudSelectItem<string>>(147);
                            __builder5.AddComponentParameter(148, "Value", "Center");
                            __builder5.AddAttribute(149, "ChildContent", (RenderFragment)(__builder6 => __builder6.AddContent(150, "Center")));
                            __builder5.CloseComponent();
                            __builder5.OpenComponent<MudSelectItem<string>>(152);
                            __builder5.AddComponentParameter(153, "Value", "Right");
                            __builder5.AddAttribute(154, "ChildContent", (RenderFragment)(__builder6 => __builder6.AddContent(155, "Right")));
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();

                        __builder4.OpenComponent<MudTextField<string>>(157);
                        __builder4.AddComponentParameter(158, "Label", L["PdfDesigner_Cell_Label_Format"].Value);
                        __builder4.AddComponentParameter(159, "Value", col.Format ?? "");
                        // Format is stored as null when the field is emptied, never as an empty
                        // string, so a blank format and an unset one stay the same value.
                        __builder4.AddComponentParameter(160, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { col.Format = string.IsNullOrEmpty(v) ? null : v; await TouchAsync(); }));
                        __builder4.AddComponentParameter(161, "Variant", Variant.Outlined);
                        __builder4.AddComponentParameter(162, "Style", "min-width:140px");
                        __builder4.CloseComponent();

                        __builder4.OpenComponent<MudSwitch<bool>>(164);
                        __builder4.AddComponentParameter(165, "Label", L["PdfDesigner_Cell_Bold"].Value);
                        // Bold and Italic are compared with true, so a null value shows as off.
                        // Toggling always writes true or false, so a value is never set back to
                        // null from here.
                        __builder4.AddComponentParameter(166, "Value", col.Bold == true);
                        __builder4.AddComponentParameter(167, "ValueChanged", EventCallback.Factory.Create<bool>(this, async (bool v) => { col.Bold = v; await TouchAsync(); }));
                        __builder4.AddComponentParameter(168, "Color", Color.Primary);
                        __builder4.CloseComponent();

                        __builder4.OpenComponent<MudSwitch<bool>>(170);
                        __builder4.AddComponentParameter(171, "Label", L["PdfDesigner_Cell_Italic"].Value);
                        __builder4.AddComponentParameter(172, "Value", col.Italic == true);
                        __builder4.AddComponentParameter(173, "ValueChanged", EventCallback.Factory.Create<bool>(this, async (bool v) => { col.Italic = v; await TouchAsync(); }));
                        __builder4.AddComponentParameter(174, "Color", Color.Primary);
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.MasterLeftLabel && sec.LeftFields is { } fields && sel.Index >= 0 && sel.Index < fields.Count)
            {
                // The master left label is edited as plain text, and null is turned into an empty
                // string before it is stored.
                var b = fields[sel.Index];
                __builder2.OpenComponent<MudTextField<string>>(175);
                __builder2.AddComponentParameter(176, "Label", L["PdfDesigner_Cell_Label_Label"].Value);
                __builder2.AddComponentParameter(177, "Value", b.Label);
                __builder2.AddComponentParameter(178, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { b.Label = v ?? ""; await TouchAsync(); }));
                __builder2.AddComponentParameter(179, "Variant", Variant.Outlined);
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.MasterLeftField && sec.LeftFields is { } fields2 && sel.Index >= 0 && sel.Index < fields2.Count)
            {
                // Field cells of master rows use the shared FieldBindingEditor, which adds field
                // choice, Bold, Italic and QR switches for the same binding object.
                __builder2.AddContent(180, FieldBindingEditor(fields2[sel.Index]));
            }
            else if (sel.Role == PdfCellRoles.MasterRightLabel && sec.RightFields is { } fields3 && sel.Index >= 0 && sel.Index < fields3.Count)
            {
                var b = fields3[sel.Index];
                __builder2.OpenComponent<MudTextField<string>>(181);
                __builder2.AddComponentParameter(182, "Label", L["PdfDesigner_Cell_Label_Label"].Value);
                __builder2.AddComponentParameter(183, "Value", b.Label);
                __builder2.AddComponentParameter(184, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { b.Label = v ?? ""; await TouchAsync(); }));
                __builder2.AddComponentParameter(185, "Variant", Variant.Outlined);
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.MasterRightField && sec.RightFields is { } fields4 && sel.Index >= 0 && sel.Index < fields4.Count)
            {
                __builder2.AddContent(186, FieldBindingEditor(fields4[sel.Index]));
            }
            else if (sel.Role == PdfCellRoles.TitleBlock || sel.Role == PdfCellRoles.TextBlock)
            {
                __builder2.OpenComponent<MudTextField<string>>(187);
                __builder2.AddComponentParameter(188, "Label", L["PdfDesigner_Cell_Label_Text"].Value);
                // Lines set to 4 makes the text field multi-line. The canvas block keeps line
                // breaks through pre-wrap in the style block.
                __builder2.AddComponentParameter(189, "Value", sec.Text ?? "");
                __builder2.AddComponentParameter(190, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { sec.Text = v; await TouchAsync(); }));
                __builder2.AddComponentParameter(191, "Variant", Variant.Outlined);
                __builder2.AddComponentParameter(192, "Lines", 4);
                __builder2.AddComponentParameter(193, "Class", "mb-2");
                __builder2.CloseComponent();

                __builder2.OpenComponent<MudStack>(195);
                __builder2.AddComponentParameter(196, "Row", true);
                __builder2.AddComponentParameter(197, "Spacing", 2);
                __builder2.AddComponentParameter(198, "Wrap", Wrap.Wrap);
                __builder2.AddAttribute(199, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<MudNumericField<float?>>(200);
                    __builder3.AddComponentParameter(201, "Label", L["PdfDesigner_Label_FontSize"].Value);
                    // FontSize is nullable. Clearing the field stores null and leaves the default
                    // size to whatever reads the template.
                    __builder3.AddComponentParameter(202, "Value", sec.FontSize);
                    __builder3.AddComponentParameter(203, "ValueChanged", EventCallback.Factory.Create<float?>(this, async (float? v) => { sec.FontSize = v; await TouchAsync(); }));
                    __builder3.AddComponentParameter(204, "Variant", Variant.Outlined);
                    __builder3.AddComponentParameter(205, "Style", "width:120px");
                    __builder3.CloseComponent();

                    __builder3.OpenComponent<MudSwitch<bool>>(207);
                    __builder3.AddComponentParameter(208, "Label", L["PdfDesigner_Cell_Bold"].Value);
                    __builder3.AddComponentParameter(209, "Value", sec.Bold == true);
                    __builder3.AddComponentParameter(210, "ValueChanged", EventCallback.Factory.Create<bool>(this, async (bool v) => { sec.Bold = v; await TouchAsync(); }));
                    __builder3.AddComponentParameter(211, "Color", Color.Primary);
                    __builder3.CloseComponent();

                    __builder3.OpenComponent<MudSelect<string>>(213);
                    __builder3.AddComponentParameter(214, "Label", L["PdfDesigner_Cell_Align"].Value);
                    // A null Align is shown as "Left", but nothing is written back until the user
                    // picks a value, so the section keeps null until then.
                    __builder3.AddComponentParameter(215, "Value", sec.Align ?? "Left");
                    __builder3.AddComponentParameter(216, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { sec.Align = v; await TouchAsync(); }));
                    __builder3.AddComponentParameter(217, "Variant", Variant.Outlined);
                    __builder3.AddComponentParameter(218, "Style", "min-width:140px");
                    __builder3.AddAttribute(219, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<MudSelectItem<string>>(220);
                        __builder4.AddComponentParameter(221, "Value", "Left");
                        __builder4.AddAttribute(222, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(223, "Left")));
                        __builder4.CloseComponent();
                        __builder4.OpenComponent<MudSelectItem<string>>(225);
                        __builder4.AddComponentParameter(226, "Value", "Center");
                        __builder4.AddAttribute(227, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(228, "Center")));
                        __builder4.CloseComponent();
                        __builder4.OpenComponent<MudSelectItem<string>>(230);
                        __builder4.AddComponentParameter(231, "Value", "Right");
                        __builder4.AddAttribute(232, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(233, "Right")));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.TotalLabel && sec.Fields is { } fields5 && sel.Index >= 0 && sel.Index < fields5.Count)
            {
                var b = fields5[sel.Index];
                __builder2.OpenComponent<MudTextField<string>>(234);
                __builder2.AddComponentParameter(235, "Label", L["PdfDesigner_Cell_Label_Label"].Value);
                __builder2.AddComponentParameter(236, "Value", b.Label);
                __builder2.AddComponentParameter(237, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { b.Label = v ?? ""; await TouchAsync(); }));
                __builder2.AddComponentParameter(238, "Variant", Variant.Outlined);
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.TotalField && sec.Fields is { } fields6 && sel.Index >= 0 && sel.Index < fields6.Count)
            {
                __builder2.AddContent(239, FieldBindingEditor(fields6[sel.Index]));
            }
            else if (sel.Role == PdfCellRoles.TotalFormat && sec.Fields is { } fields7 && sel.Index >= 0 && sel.Index < fields7.Count)
            {
                // The format cell of a totals row edits the same PdfFieldBinding as its label and
                // field cells. An emptied format is stored as null, so the canvas shows an em dash
                // for it.
                var b = fields7[sel.Index];
                __builder2.OpenComponent<MudTextField<string>>(240);
                __builder2.AddComponentParameter(241, "Label", L["PdfDesigner_Cell_Label_Format"].Value);
                __builder2.AddComponentParameter(242, "Value", b.Format ?? "");
                __builder2.AddComponentParameter(243, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { b.Format = string.IsNullOrEmpty(v) ? null : v; await TouchAsync(); }));
                __builder2.AddComponentParameter(244, "Variant", Variant.Outlined);
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.SignatureLabel && sec.Labels is { } labels && sel.Index >= 0 && sel.Index < labels.Count)
            {
                __builder2.OpenComponent<MudTextField<string>>(245);
                __builder2.AddComponentParameter(246, "Label", L["PdfDesigner_Cell_Label_Signature"].Value);
                __builder2.AddComponentParameter(247, "Value", labels[sel.Index]);
                // Signature labels are plain strings, so the edit replaces the list element at
                // sel.Index. That index is captured from the selection at render time, and null is
                // turned into an empty string.
                __builder2.AddComponentParameter(248, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { labels[sel.Index] = v ?? ""; await TouchAsync(); }));
                __builder2.AddComponentParameter(249, "Variant", Variant.Outlined);
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.HeaderRightLabel && sec.HeaderRightFields is { } hf && sel.Index >= 0 && sel.Index < hf.Count)
            {
                // Company header rows hold PdfFieldBinding entries like master rows. Labels are
                // edited here, and field cells use FieldBindingEditor.
                var b = hf[sel.Index];
                __builder2.OpenComponent<MudTextField<string>>(250);
                __builder2.AddComponentParameter(251, "Label", L["PdfDesigner_Cell_Label_Label"].Value);
                __builder2.AddComponentParameter(252, "Value", b.Label);
                __builder2.AddComponentParameter(253, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { b.Label = v ?? ""; await TouchAsync(); }));
                __builder2.AddComponentParameter(254, "Variant", Variant.Outlined);
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.HeaderRightField && sec.HeaderRightFields is { } hf2 && sel.Index >= 0 && sel.Index < hf2.Count)
            {
                __builder2.AddContent(255, FieldBindingEditor(hf2[sel.Index]));
            }
            else if (sel.Role == PdfCellRoles.SeparatorProps)
            {
                // Separator thickness is nullable. The canvas summary shows 1 while it is null,
                // but that fallback is only for display and is never written back.
                __builder2.OpenComponent<MudNumericField<float?>>(256);
                __builder2.AddComponentParameter(257, "Label", L["PdfDesigner_Cell_Label_Thickness"].Value);
                __builder2.AddComponentParameter(258, "Value", sec.Thickness);
                __builder2.AddComponentParameter(259, "ValueChanged", EventCallback.Factory.Create<float?>(this, async (float? v) => { sec.Thickness = v; await TouchAsync(); }));
                __builder2.AddComponentParameter(260, "Variant", Variant.Outlined);
                __builder2.AddComponentParameter(261, "Class", "mb-2");
                __builder2.CloseComponent();

                __builder2.OpenComponent<MudTextField<string>>(263);
                __builder2.AddComponentParameter(264, "Label", L["PdfDesigner_Cell_Label_Color"].Value);
                __builder2.AddComponentParameter(265, "Value", sec.Color ?? "");
                // An emptied color is stored as null, and the canvas summary then shows "#999" as
                // its display fallback.
                __builder2.AddComponentParameter(266, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { sec.Color = string.IsNullOrEmpty(v) ? null : v; await TouchAsync(); }));
                __builder2.AddComponentParameter(267, "Variant", Variant.Outlined);
                __builder2.CloseComponent();
            }
            else if (sel.Role == PdfCellRoles.CurrentTimeProps)
            {
                __builder2.OpenComponent<MudTextField<string>>(268);
                __builder2.AddComponentParameter(269, "Label", L["PdfDesigner_Cell_Label_DateFormat"].Value);
                __builder2.AddComponentParameter(270, "Value", sec.DateTimeFormat ?? "");
                // The date format string is stored exactly as typed, including an empty string.
                // The canvas shows "…" only when it is null.
                __builder2.AddComponentParameter(271, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { sec.DateTimeFormat = v; await TouchAsync(); }));
                __builder2.AddComponentParameter(272, "Variant", Variant.Outlined);
                __builder2.AddComponentParameter(273, "Class", "mb-2");
                __builder2.CloseComponent();

                __builder2.OpenComponent<MudSelect<string>>(275);
                __builder2.AddComponentParameter(276, "Label", L["PdfDesigner_Cell_Align"].Value);
                // The current-time block offers only Left and Right, and a null Align is shown as
                // "Right", which matches the canvas fallback in RenderCurrentTime.
                __builder2.AddComponentParameter(277, "Value", sec.Align ?? "Right");
                __builder2.AddComponentParameter(278, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string? v) => { sec.Align = v; await TouchAsync(); }));
                __builder2.AddComponentParameter(279, "Variant", Variant.Outlined);
                __builder2.AddComponentParameter(280, "Class", "mb-2");
                __builder2.AddAttribute(281, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<MudSelectItem<string>>(282);
                    __builder3.AddComponentParameter(283, "Value", "Left");
                    __builder3.AddAttribute(284, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(285, "Left")));
                    __builder3.CloseComponent();
                    __builder3.OpenComponent<MudSelectItem<string>>(287);
                    __builder3.AddComponentParameter(288, "Value", "Right");
                    __builder3.AddAttribute(289, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(290, "Right")));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();

                __builder2.OpenComponent<MudNumericField<float?>>(292);
                __builder2.AddComponentParameter(293, "Label", L["PdfDesigner_Label_FontSize"].Value);
                __builder2.AddComponentParameter(294, "Value", sec.FontSize);
                __builder2.AddComponentParameter(295, "ValueChanged", EventCallback.Factory.Create<float?>(this, async (float? v) => { sec.FontSize = v; await TouchAsync(); }));
                __builder2.AddComponentParameter(296, "Variant", Variant.Outlined);
                __builder2.CloseComponent();
            }
            else
            {
                // This branch is reached when the role is known but its list is missing or the
                // index is out of range, and also for any unknown role. It shows the same prompt
                // as having no selection.
                __builder2.OpenComponent<MudText>(297);
                __builder2.AddComponentParameter(298, "Typo", Typo.body2);
                __builder2.AddComponentParameter(299, "Color", Color.Secondary);
                __builder2.AddAttribute(300, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(301, L["PdfDesigner_CellEditor_Select"].Value)));
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();

        // The raw style block is emitted after both panels on every render. The pdf-cell-selected
        // rule uses !important on its background so that it overrides the surface background set
        // by pdf-cell.
        __builder.AddMarkupContent(303, "<style>\r\n    .pdf-cell-canvas-wrap { border-radius: var(--mud-default-borderradius); }\r\n    .pdf-cell-section-block { margin-bottom: 16px; padding: 10px; background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: var(--mud-default-borderradius); }\r\n    .pdf-cell-section-disabled { opacity: 0.55; }\r\n    .pdf-cell-table { border-collapse: collapse; width: 100%; font-size: 0.8rem; }\r\n    .pdf-cell-table th, .pdf-cell-table td { border: 1px solid var(--mud-palette-lines-default); padding: 6px 8px; vertical-align: middle; }\r\n    .pdf-cell { cursor: pointer; user-select: none; max-width: 220px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; font-family: ui-monospace, monospace; background: var(--mud-palette-surface); }\r\n    .pdf-cell:hover { filter: brightness(0.97); }\r\n    .pdf-cell-selected { box-shadow: inset 0 0 0 2px var(--mud-palette-primary); background: var(--mud-palette-action-hover) !important; }\r\n    .pdf-cell-muted { color: var(--mud-palette-text-secondary); font-size: 0.72rem; background: var(--mud-palette-background-grey); }\r\n    .pdf-cell-title-block { cursor: pointer; padding: 12px 14px; border: 1px dashed var(--mud-palette-lines-default); border-radius: var(--mud-default-borderradius); min-height: 48px; white-space: pre-wrap; word-break: break-word; }\r\n    .pdf-cell-title-block:hover { filter: brightness(0.98); }\r\n</style>");
    }
}
