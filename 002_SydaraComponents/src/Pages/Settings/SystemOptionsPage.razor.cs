/*
 * Lists on/off system options loaded from the application database and lets a signed-in user flip
 * each one with a switch. On initialization, LoadAsync maps the repository rows into private
 * HeThongOption models and derives each switch state from the stored text. While rendering, the
 * options are filtered by the search box, sorted, and grouped by the prefix of their code before
 * the first underscore. Each group title comes from a localized resource when one exists. A toggle
 * updates the model first, then writes "1" or "0" through the repository, reverting the model and
 * showing an error snackbar if the write throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Components.Shared;

namespace Sydara.Components.Pages.Settings;

[Authorize]
[Route("/settings/system-options")]
public class SystemOptionsPage : ComponentBase
{
    /// <summary>
    /// True only while LoadAsync awaits the repository; BuildPaperContent then shows just a
    /// progress bar.
    /// </summary>
    private bool _loading = false;
    /// <summary>
    /// True while a toggle is being written; it disables every switch and shows a secondary
    /// progress bar.
    /// </summary>
    private bool _saving = false;
    private List<HeThongOption> _options = new();
    /// <summary>
    /// Bound to the search field and updated on every keystroke; whitespace-only text counts as no
    /// filter.
    /// </summary>
    private string _searchText = "";
    /// <summary>
    /// Group key for codes that are empty, have no underscore, or start with one.
    /// </summary>
    private const string UngroupedKey = "_ungrouped";

    private const string HeaderIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 7H7c-2.76 0-5 2.24-5 5s2.24 5 5 5h10c2.76 0 5-2.24 5-5s-2.24-5-5-5zm0 8c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3z\"/>";

    private const string SearchIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private AppDatabase AppDb { get; set; } = null!;

    /// <summary>
    /// Recomputed on each access, with no caching. Matching is a case-insensitive substring test on
    /// code or name, and a null field counts as no match. For example, "mail" matches the code
    /// "Email_Enabled".
    /// </summary>
    private IEnumerable<HeThongOption> FilteredOptions
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                return _options.Where(o =>
                    (o.MaTS?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (o.TenTS?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false)
                );
            }
            return _options;
        }
    }

    /// <summary>
    /// Options are sorted by code before grouping, and GroupBy keeps that order inside each group.
    /// The groups themselves are then sorted by key, so both groups and rows appear alphabetically.
    /// </summary>
    private IEnumerable<IGrouping<string, HeThongOption>> GroupedFilteredOptions =>
        FilteredOptions
            .OrderBy(o => o.MaTS, StringComparer.OrdinalIgnoreCase)
            .GroupBy(o => GetGroupKey(o.MaTS))
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the text before the first underscore. For example, "Email_Enabled" gives "Email",
    /// while "Enabled" (no underscore) and "_x" (underscore at index 0) both fall into
    /// UngroupedKey.
    /// </summary>
    private static string GetGroupKey(string maTS)
    {
        if (string.IsNullOrEmpty(maTS))
            return UngroupedKey;
        var idx = maTS.IndexOf('_');
        return idx > 0 ? maTS.Substring(0, idx) : UngroupedKey;
    }

    /// <summary>
    /// Looks up "SystemOptions_Group_" plus the key. If no resource exists, the raw key is shown,
    /// so the ungrouped bucket reads "_ungrouped" unless that resource is defined.
    /// </summary>
    private string GetGroupTitle(string groupKey)
    {
        var localized = L[$"SystemOptions_Group_{groupKey}"];
        return localized.ResourceNotFound ? groupKey : localized.Value;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Menu.settings.system-options"].Value);
            title.AddContent(3, " - ");
            title.AddContent(4, L["AppTitle"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenComponent<PageHeader>(6);
        builder.AddComponentParameter(7, "Title", L["Menu.settings.system-options"].Value);
        builder.AddComponentParameter(8, "Icon", HeaderIcon);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n\r\n");

        builder.OpenComponent<MudPaper>(10);
        builder.AddComponentParameter(11, "Class", "pa-4");
        builder.AddComponentParameter(12, "Elevation", 1);
        // The paper's content is delegated to BuildPaperContent, which chooses between the
        // loading, empty and list states on each render.
        builder.AddAttribute(13, "ChildContent", (RenderFragment)BuildPaperContent);
        builder.CloseComponent();
    }

    private void BuildPaperContent(RenderTreeBuilder paper)
    {
        if (_loading)
        {
            paper.OpenComponent<MudProgressLinear>(14);
            paper.AddComponentParameter(15, "Indeterminate", true);
            paper.AddComponentParameter(16, "Color", Color.Primary);
            paper.CloseComponent();
            return;
        }

        // An empty list hides the search field entirely. A search that matches nothing instead
        // leaves the field visible above an empty stack.
        if (_options.Count == 0)
        {
            paper.OpenComponent<MudText>(17);
            paper.AddComponentParameter(18, "Typo", Typo.body1);
            paper.AddAttribute(19, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(20, L["Shared_NoData"].Value);
            }));
            paper.CloseComponent();
            return;
        }

        paper.OpenComponent<MudTextField<string>>(21);
        paper.AddComponentParameter(22, "Placeholder", L["Shared_Placeholder_Search"].Value);
        paper.AddComponentParameter(23, "Adornment", Adornment.Start);
        paper.AddComponentParameter(24, "AdornmentIcon", SearchIcon);
        paper.AddComponentParameter(25, "Variant", Variant.Outlined);
        paper.AddComponentParameter(26, "Margin", Margin.Dense);
        // Immediate makes ValueChanged fire on each keystroke rather than on blur.
        paper.AddComponentParameter(27, "Immediate", true);
        paper.AddComponentParameter(28, "Class", "mb-4");
        paper.AddComponentParameter(29, "Style", "max-width: 400px;");
        paper.AddComponentParameter(30, "Value", _searchText);
        // An EventCallback created with this component as receiver re-renders it after the
        // assignment, which re-runs the filtering and grouping.
        paper.AddComponentParameter(31, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => { _searchText = value; }));
        paper.CloseComponent();

        paper.OpenComponent<MudStack>(32);
        paper.AddComponentParameter(33, "Spacing", 3);
        paper.AddAttribute(34, "ChildContent", (RenderFragment)(groups =>
        {
            // GroupedFilteredOptions is enumerated here on every render of this fragment.
            foreach (var grp in GroupedFilteredOptions)
            {
                groups.OpenComponent<MudStack>(35);
                groups.AddComponentParameter(36, "Spacing", 0);
                groups.AddAttribute(37, "ChildContent", (RenderFragment)(group => BuildGroup(group, grp)));
                groups.CloseComponent();
            }
        }));
        paper.CloseComponent();

        // Shown below the list only while OnToggleChanged awaits the repository write.
        if (_saving)
        {
            paper.OpenComponent<MudProgressLinear>(75);
            paper.AddComponentParameter(76, "Indeterminate", true);
            paper.AddComponentParameter(77, "Color", Color.Secondary);
            paper.AddComponentParameter(78, "Class", "mt-2");
            paper.CloseComponent();
        }
    }

    private void BuildGroup(RenderTreeBuilder group, IGrouping<string, HeThongOption> grp)
    {
        group.OpenComponent<MudText>(38);
        group.AddComponentParameter(39, "Typo", Typo.overline);
        group.AddComponentParameter(40, "Color", Color.Primary);
        group.AddComponentParameter(41, "Class", "pb-1 px-1");
        group.AddAttribute(42, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(43, GetGroupTitle(grp.Key));
        }));
        group.CloseComponent();
        group.AddMarkupContent(44, "\r\n                    ");

        group.OpenComponent<MudPaper>(45);
        group.AddComponentParameter(46, "Outlined", true);
        group.AddComponentParameter(47, "Elevation", 0);
        group.AddComponentParameter(48, "Class", "pa-0 rounded overflow-hidden");
        group.AddAttribute(49, "ChildContent", (RenderFragment)(rows =>
        {
            foreach (var opt in grp)
            {
                rows.OpenComponent<MudStack>(50);
                rows.AddComponentParameter(51, "Row", true);
                rows.AddComponentParameter(52, "AlignItems", (AlignItems?)AlignItems.Center);
                rows.AddComponentParameter(53, "Class", "py-2 px-2 mud-border-bottom");
                rows.AddAttribute(54, "ChildContent", (RenderFragment)(row => BuildOptionRow(row, opt)));
                rows.CloseComponent();
            }
        }));
        group.CloseComponent();
    }

    /// <summary>
    /// Each row shows the name, or the code when the name is null, above the code, with a switch
    /// bound to IsEnabled on the right.
    /// </summary>
    private void BuildOptionRow(RenderTreeBuilder row, HeThongOption opt)
    {
        row.OpenComponent<MudStack>(55);
        row.AddComponentParameter(56, "Spacing", 0);
        // min-width: 0 lets the label column shrink inside the flex row instead of pushing the
        // switch out of view.
        row.AddComponentParameter(57, "Style", "flex: 1; min-width: 0;");
        row.AddAttribute(58, "ChildContent", (RenderFragment)(labels =>
        {
            labels.OpenComponent<MudText>(59);
            labels.AddComponentParameter(60, "Typo", Typo.subtitle2);
            labels.AddAttribute(61, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(62, opt.TenTS ?? opt.MaTS);
            }));
            labels.CloseComponent();
            labels.AddMarkupContent(63, "\r\n                                    ");

            labels.OpenComponent<MudText>(64);
            labels.AddComponentParameter(65, "Typo", Typo.caption);
            labels.AddComponentParameter(66, "Color", Color.Secondary);
            labels.AddAttribute(67, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(68, opt.MaTS);
            }));
            labels.CloseComponent();
        }));
        row.CloseComponent();
        row.AddMarkupContent(69, "\r\n                                ");

        row.OpenComponent<MudSwitch<bool>>(70);
        row.AddComponentParameter(71, "Value", opt.IsEnabled);
        // The lambda captures this row's own model, so each switch updates only its option.
        row.AddComponentParameter(72, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, (bool v) => OnToggleChanged(opt, v)));
        row.AddComponentParameter(73, "Color", Color.Primary);
        // All switches are disabled during any save, so a second toggle cannot start while a write
        // is in flight.
        row.AddComponentParameter(74, "Disabled", _saving);
        row.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// The finally block clears _loading even when the repository throws. The exception still
    /// propagates to the caller.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var rows = await SystemOptionsPageRepository.LoadAllAsync(AppDb);
            _options = rows.Select(r => new HeThongOption
            {
                MaTS = r.MaTS,
                TenTS = r.TenTS,
                GiaTri = r.GiaTri,
                IsEnabled = IsTruthyValue(r.GiaTri)
            }).ToList();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Updates the model before the write so the switch reflects the new value at once. Because the
    /// callback is async, the component re-renders while the write is pending, showing the saving
    /// bar and disabled switches.
    /// </summary>
    private async Task OnToggleChanged(HeThongOption opt, bool newValue)
    {
        _saving = true;
        try
        {
            opt.IsEnabled = newValue;
            opt.GiaTri = newValue ? "1" : "0";
            await SystemOptionsPageRepository.UpdateGiaTriAsync(AppDb, opt.MaTS, opt.GiaTri);
            // The option code is passed as a format argument to the localized success message.
            Snackbar.Add(L["SystemOptions_Updated", opt.MaTS], Severity.Success);
        }
        catch (Exception ex)
        {
            // Restores the previous state. GiaTri is rewritten as "1" or "0" rather than the text
            // originally loaded, so a loaded "yes" comes back as "1".
            opt.IsEnabled = !newValue;
            opt.GiaTri = opt.IsEnabled ? "1" : "0";
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only values count as false. Otherwise the trimmed, lower-cased
    /// text must be exactly "1", "true" or "yes"; for example, " Yes " becomes "yes" and is true,
    /// while "2" or "on" is false.
    /// </summary>
    private static bool IsTruthyValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var normalized = value.Trim().ToLowerInvariant();
        return normalized == "1" || normalized == "true" || normalized == "yes";
    }

    /// <summary>
    /// Page-local view model pairing the stored text value with the boolean bound to the switch.
    /// </summary>
    private sealed class HeThongOption
    {
        public string MaTS { get; set; } = "";
        public string? TenTS { get; set; }
        public string GiaTri { get; set; } = "";
        public bool IsEnabled { get; set; }
    }
}
