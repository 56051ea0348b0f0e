/*
 * Renders the read-only detail of one survey request as two elevated MudPaper cards built directly
 * in code, without Razor markup. The first card lays out the row's metadata in a responsive
 * MudGrid. The second card shows one outlined block per entry in Fields, or a localized message
 * when Fields is empty. Each block hands its field and the shared Row to
 * SurveyRequestAnswerValueDisplay. Labels and headings come from the injected localizer, and dates
 * use a fixed invariant-culture pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Crm.SurveyRequest;

/// <summary>
/// Detail content body for the Survey Request slide-in panel.
/// - A first card displays the Request information.
/// - A second card displays one block per answer field passed in.
/// </summary>
public class SurveyRequestDetailBody : ComponentBase
{
    /// <summary>
    /// Applied to values that may hold long unbroken text, such as titles or user names, so they
    /// wrap inside the grid cell instead of overflowing it.
    /// </summary>
    private const string BreakWordStyle = "word-break:break-word;";

    /// <summary>
    /// Every value in both cards is read from this row, and the same instance is passed to each
    /// answer block.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public SurveyRequestListRow Row { get; set; } = default!;

    /// <summary>
    /// Defaults to an empty list, so a missing parameter shows the no-definition message rather
    /// than failing on null.
    /// </summary>
    [Parameter]
    public IReadOnlyList<SurveyRequestFieldColumn> Fields { get; set; } = [];

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's diff can match frames across renders.
    /// Both cards get their content from method groups cast to RenderFragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(2, "Elevation", 1);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderRequestSection);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(4);
        builder.AddComponentParameter(5, "Class", "pa-4");
        builder.AddComponentParameter(6, "Elevation", 1);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderAnswersSection);
        builder.CloseComponent();
    }

    /// <summary>Renders the request information card content.</summary>
    private void RenderRequestSection(RenderTreeBuilder builder)
    {
        RenderSectionTitle(builder, L["CRM_SurveyRequestDetail_Section_Request"]);

        builder.OpenComponent<MudGrid>(10);
        builder.AddComponentParameter(11, "Spacing", 2);
        // Widths are out of a 12-column grid at md: SurveyId (4) plus SurveyTitle (8) fill one
        // row, then three 4-wide dates and names follow, and Agent takes 8.
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(grid =>
        {
            RenderInfoItem(grid, 4, L["CRM_SurveyRequestList_Col_SurveyId"], Row.SurveyId.ToString(), Typo.body1, null);
            RenderInfoItem(grid, 8, L["CRM_SurveyRequestList_Col_SurveyTitle"], Row.SurveyTitle ?? "", Typo.body1, BreakWordStyle);
            RenderInfoItem(grid, 4, L["CRM_SurveyRequestList_Col_CreatedAt"], FormatDateTime(Row.CreatedAt), Typo.body1, null);
            RenderInfoItem(grid, 4, L["CRM_SurveyRequestList_Col_CreatedBy"], Row.CreatedBy ?? "", Typo.body1, BreakWordStyle);
            RenderInfoItem(grid, 4, L["CRM_SurveyRequestList_Col_UpdatedAt"], FormatDateTime(Row.UpdatedAt), Typo.body1, null);
            RenderInfoItem(grid, 4, L["CRM_SurveyRequestList_Col_UpdatedBy"], Row.UpdatedBy ?? "", Typo.body1, BreakWordStyle);
            // pre-wrap keeps the agent text's own line breaks, while break-word still wraps long
            // words.
            RenderInfoItem(grid, 8, L["CRM_SurveyRequestList_Col_Agent"], Row.Agent ?? "", Typo.body2, "white-space:pre-wrap;word-break:break-word;");
        }));
        builder.CloseComponent();
    }

    /// <summary>Renders the answers card content, one outlined block per field.</summary>
    private void RenderAnswersSection(RenderTreeBuilder builder)
    {
        RenderSectionTitle(builder, L["CRM_SurveyRequestDetail_Section_Answers"]);

        // Returns early, so the MudStack is never opened when there are no fields.
        if (Fields.Count == 0)
        {
            builder.OpenComponent<MudText>(40);
            builder.AddComponentParameter(41, "Color", Color.Secondary);
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, (string)L["CRM_SurveyRequestDetail_NoDefinition"])));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudStack>(44);
        builder.AddComponentParameter(45, "Spacing", 3);
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(stack =>
        {
            // Every iteration reuses sequence numbers 47 to 67 and sets no key, so on re-render
            // the blocks are matched by position in the list.
            foreach (var field in Fields)
            {
                stack.OpenComponent<MudPaper>(47);
                stack.AddComponentParameter(48, "Class", "pa-3");
                stack.AddComponentParameter(49, "Outlined", true);
                stack.AddComponentParameter(50, "Elevation", 0);
                stack.AddAttribute(51, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudText>(52);
                    paper.AddComponentParameter(53, "Typo", Typo.subtitle2);
                    paper.AddComponentParameter(54, "Class", "mb-2");
                    paper.AddComponentParameter(55, "Style", BreakWordStyle);
                    // The lambda captures the loop's field, and in C# each foreach iteration has
                    // its own variable, so each block shows its own title.
                    paper.AddAttribute(56, "ChildContent", (RenderFragment)(text => text.AddContent(57, field.Title)));
                    paper.CloseComponent();

                    paper.OpenComponent<MudText>(58);
                    paper.AddComponentParameter(59, "Typo", Typo.caption);
                    paper.AddComponentParameter(60, "Color", Color.Secondary);
                    paper.AddComponentParameter(61, "Class", "mb-2 d-block");
                    // The raw Field value is shown as a small secondary caption under the title.
                    paper.AddAttribute(62, "ChildContent", (RenderFragment)(text => text.AddContent(63, field.Field)));
                    paper.CloseComponent();

                    paper.OpenComponent<SurveyRequestAnswerValueDisplay>(64);
                    paper.AddComponentParameter(65, "Column", field);
                    paper.AddComponentParameter(66, "Row", Row);
                    // Compact is false, so the display is asked for its full, non-compact form.
                    paper.AddComponentParameter(67, "Compact", false);
                    paper.CloseComponent();
                }));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>Renders a card heading.</summary>
    private static void RenderSectionTitle(RenderTreeBuilder builder, string title)
    {
        builder.OpenComponent<MudText>(80);
        builder.AddComponentParameter(81, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(82, "Class", "mb-3");
        builder.AddAttribute(83, "ChildContent", (RenderFragment)(text => text.AddContent(84, title)));
        builder.CloseComponent();
    }

    /// <summary>Renders a grid item with a caption label above its value.</summary>
    private static void RenderInfoItem(RenderTreeBuilder builder, int md, string label, string value, Typo valueTypo, string? valueStyle)
    {
        builder.OpenComponent<MudItem>(90);
        // Each item is full width on extra-small screens, half width from sm, and takes the
        // caller's md width on larger screens.
        builder.AddComponentParameter(91, "xs", 12);
        builder.AddComponentParameter(92, "sm", 6);
        builder.AddComponentParameter(93, "md", md);
        builder.AddAttribute(94, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudText>(95);
            item.AddComponentParameter(96, "Typo", Typo.caption);
            item.AddComponentParameter(97, "Color", Color.Secondary);
            item.AddAttribute(98, "ChildContent", (RenderFragment)(text => text.AddContent(99, label)));
            item.CloseComponent();

            item.OpenComponent<MudText>(100);
            item.AddComponentParameter(101, "Typo", valueTypo);
            // When valueStyle is null, no Style parameter is set at all.
            if (valueStyle != null)
            {
                item.AddComponentParameter(102, "Style", valueStyle);
            }
            item.AddAttribute(103, "ChildContent", (RenderFragment)(text => text.AddContent(104, value)));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Formats a date-time for the panel using the dd/MM/yy HH:mm pattern; null yields an empty string.</summary>
    private static string FormatDateTime(DateTime? value)
    {
        // A missing date renders as an empty string, so the caption still shows with a blank
        // value.
        if (value == null) return "";
        // Invariant culture keeps the slash and colon separators and the two-digit year the same
        // whatever the user's current culture is.
        return value.Value.ToString("dd/MM/yy HH:mm", CultureInfo.InvariantCulture);
    }
}
