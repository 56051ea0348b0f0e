using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Sydara.Maui.Desktop;
using Sydara.Resources;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Sydara.Maui.Components.Pages.Desktop;

/// <summary>
/// First run without a database (LoginDesktop sends the user here): pick a demo database from the
/// catalog, install it with LocalDB (Windows) or Docker while the steps are logged, then sign in.
/// </summary>
[AllowAnonymous]
[Layout(typeof(Sydara.Components.Layout.LoginLayout))]
[Route("/desktop/demo-setup")]
public class DemoSetup : ComponentBase
{
    [Inject]
    IDemoDatabaseSetupService DemoDatabases { get; set; } = default!;
    [Inject]
    IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject]
    NavigationManager Nav { get; set; } = default!;

    private IReadOnlyList<DemoDatabaseEntry> _entries = [];
    private int _selected = -1;
    /// <summary>
    /// The default follows the OS. On other systems the LocalDb radio is never rendered, so Docker
    /// is the only choice.
    /// </summary>
    private DemoInstallMode _mode = OperatingSystem.IsWindows() ? DemoInstallMode.LocalDb : DemoInstallMode.Docker;
    private bool _loading;
    private bool _installing;
    private bool _installed;
    private string? _error;
    private readonly List<string> _log = [];

    protected override Task OnInitializedAsync() => LoadCatalogAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, $"Demo database – {L["AppTitle"].Value}")));
        builder.CloseComponent();

        builder.OpenComponent<MudContainer>(2);
        builder.AddComponentParameter(3, "MaxWidth", MaxWidth.Medium);
        builder.AddComponentParameter(4, "Class", "mt-6");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudPaper>(0);
            container.AddComponentParameter(1, "Elevation", 2);
            container.AddComponentParameter(2, "Class", "pa-6");
            container.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(0);
                paper.AddComponentParameter(1, "Spacing", 3);
                paper.AddAttribute(2, "ChildContent", (RenderFragment)RenderContent);
                paper.CloseComponent();
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers are fixed per branch and spaced by 10, so the diff matches frames across
    /// renders. The helpers use seq through seq+5 at most.
    /// </summary>
    private void RenderContent(RenderTreeBuilder b)
    {
        AddText(b, 0, Typo.h5, "Set up a demo database");
        AddText(b, 10, Typo.body2, "No database is configured yet. Pick a demo database to install on this computer, or set up a connection to your own SQL Server.");

        if (_loading)
        {
            b.OpenComponent<MudProgressLinear>(20);
            b.AddComponentParameter(21, "Indeterminate", true);
            b.AddComponentParameter(22, "Color", Color.Primary);
            b.CloseComponent();
        }
        if (_error != null)
            AddAlert(b, 30, Severity.Error, _error);

        if (_entries.Count > 0)
        {
            // The list value is an index into _entries; -1 means nothing is selected.
            b.OpenComponent<MudList<int>>(40);
            b.AddComponentParameter(41, "Dense", true);
            b.AddComponentParameter(42, "SelectedValue", _selected);
            b.AddComponentParameter(43, "SelectedValueChanged", EventCallback.Factory.Create<int>(this, i => _selected = i));
            // Locked both during and after an install, so the installed entry and mode cannot
            // change before sign-in.
            b.AddComponentParameter(44, "Disabled", _installing || _installed);
            b.AddAttribute(45, "ChildContent", (RenderFragment)(list =>
            {
                for (var i = 0; i < _entries.Count; i++)
                {
                    list.OpenComponent<MudListItem<int>>(0);
                    list.AddComponentParameter(1, "Value", i);
                    list.AddComponentParameter(2, "Text", _entries[i].DisplayName);
                    list.AddComponentParameter(3, "SecondaryText", _entries[i].Category);
                    list.CloseComponent();
                }
            }));
            b.CloseComponent();

            b.OpenComponent<MudRadioGroup<DemoInstallMode>>(50);
            b.AddComponentParameter(51, "Value", _mode);
            b.AddComponentParameter(52, "ValueChanged", EventCallback.Factory.Create<DemoInstallMode>(this, m => _mode = m));
            b.AddComponentParameter(53, "Disabled", _installing || _installed);
            b.AddAttribute(54, "ChildContent", (RenderFragment)(group =>
            {
                // LocalDB exists only on Windows, as in the LocalDB tab of /desktop/setup.
                if (OperatingSystem.IsWindows())
                    AddRadio(group, 0, DemoInstallMode.LocalDb, "SQL LocalDB");
                AddRadio(group, 10, DemoInstallMode.Docker, "Docker SQL Server");
            }));
            b.CloseComponent();
        }

        if (_log.Count > 0)
        {
            b.OpenElement(60, "pre");
            b.AddAttribute(61, "style", "max-height:320px;overflow:auto;white-space:pre-wrap;font-size:12px;");
            b.AddContent(62, string.Join("\n", _log));
            b.CloseElement();
        }
        if (_installed)
            AddAlert(b, 70, Severity.Success, "The demo database is installed and set as the active connection.");

        b.OpenComponent<MudStack>(80);
        b.AddComponentParameter(81, "Row", true);
        b.AddComponentParameter(82, "Spacing", 2);
        b.AddComponentParameter(83, "Class", "flex-wrap");
        b.AddAttribute(84, "ChildContent", (RenderFragment)(actions =>
        {
            if (_installed)
                AddButton(actions, 0, "Continue to sign in", Variant.Filled, Color.Primary, false,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/login", forceLoad: false)));
            else if (_entries.Count > 0)
                AddButton(actions, 10, "Install", Variant.Filled, Color.Primary, _installing || _selected < 0,
                    EventCallback.Factory.Create<MouseEventArgs>(this, InstallAsync));
            else if (!_loading)
                AddButton(actions, 20, "Retry", Variant.Outlined, Color.Default, false,
                    EventCallback.Factory.Create<MouseEventArgs>(this, LoadCatalogAsync));
            // Stays available after a success or a failure; it is disabled only while an install
            // runs.
            AddButton(actions, 30, "Set up a connection", Variant.Text, Color.Default, _installing,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/desktop/setup", forceLoad: false)));
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Runs on first load and from Retry. StateHasChanged shows the progress bar before the await;
    /// the framework re-renders once the returned task completes.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        _loading = true;
        _error = null;
        StateHasChanged();
        try
        {
            // _entries changes only on success, so a failed Retry keeps the previous list.
            _entries = await DemoDatabases.FetchCatalogAsync();
            // The first entry is preselected. An empty catalog is reported as an error, so the
            // Retry button appears.
            _selected = _entries.Count > 0 ? 0 : -1;
            if (_entries.Count == 0)
                _error = "The demo catalog is empty.";
        }
        catch (Exception ex)
        {
            _error = $"Could not load the demo catalog: {ex.Message}";
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task InstallAsync()
    {
        if (_selected < 0 || _selected >= _entries.Count)
            return;

        _installing = true;
        _error = null;
        // Cleared so a second attempt after a failure shows only its own steps.
        _log.Clear();
        // Progress posts back to the renderer's context; each message re-renders the log.
        var progress = new Progress<string>(msg =>
        {
            _log.Add(msg);
            _ = InvokeAsync(StateHasChanged);
        });
        try
        {
            await DemoDatabases.InstallAsync(_entries[_selected], _mode, progress);
            _installed = true;
        }
        catch (Exception ex)
        {
            _error = $"Install failed: {ex.Message}";
        }
        finally
        {
            _installing = false;
            // Re-renders once the flags are final. Progress posts its messages asynchronously, so
            // a late message can still arrive after this render.
            await InvokeAsync(StateHasChanged);
        }
    }

    private static void AddText(RenderTreeBuilder b, int seq, Typo typo, string text)
    {
        b.OpenComponent<MudText>(seq);
        b.AddComponentParameter(seq + 1, "Typo", typo);
        b.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }

    private static void AddAlert(RenderTreeBuilder b, int seq, Severity severity, string message)
    {
        b.OpenComponent<MudAlert>(seq);
        b.AddComponentParameter(seq + 1, "Severity", severity);
        b.AddComponentParameter(seq + 2, "Dense", true);
        b.AddAttribute(seq + 3, "ChildContent", (RenderFragment)(c => c.AddContent(0, message)));
        b.CloseComponent();
    }

    private static void AddRadio(RenderTreeBuilder b, int seq, DemoInstallMode value, string label)
    {
        b.OpenComponent<MudRadio<DemoInstallMode>>(seq);
        b.AddComponentParameter(seq + 1, "Value", value);
        b.AddComponentParameter(seq + 2, "Label", label);
        b.AddComponentParameter(seq + 3, "Color", Color.Primary);
        b.CloseComponent();
    }

    private static void AddButton(RenderTreeBuilder b, int seq, string text, Variant variant, Color color, bool disabled, EventCallback<MouseEventArgs> onClick)
    {
        b.OpenComponent<MudButton>(seq);
        b.AddComponentParameter(seq + 1, "Variant", variant);
        b.AddComponentParameter(seq + 2, "Color", color);
        b.AddComponentParameter(seq + 3, "Disabled", disabled);
        b.AddComponentParameter(seq + 4, "OnClick", onClick);
        b.AddAttribute(seq + 5, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }
}
