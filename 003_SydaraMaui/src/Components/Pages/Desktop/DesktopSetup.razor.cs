/*
 * Routed at /desktop/setup with anonymous access and the login layout, this page lets the user
 * manage SQL Server connection profiles, run a SQL Server container through Docker and, on Windows
 * only, manage LocalDB instances and attach MDF files. The markup is built by hand in
 * BuildRenderTree from small helper methods that take base sequence numbers. Profile edits live in
 * two shared structures, the _profileNames display list and the _fields buffers keyed by name
 * without regard to case. ReloadProfiles merges both with what DesktopSettings has persisted. Save
 * tests a connection before storing it, and Switch merges the chosen database into the current
 * principal and navigates to /login.
 */
using MudBlazor;
using Sydara.Maui.Components.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Sydara.Resources;
using System.Data.Common;
using System.Linq.Expressions;
using Sydara.Auth;
using Sydara.Device;
using Sydara.Desktop;
using Sydara.Maui.Initialize;
using Sydara.Maui.Desktop;
using Microsoft.Extensions.Localization;
using System.Security.Claims;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Sydara.Maui.Components.Pages.Desktop;

/// <summary>
/// No authenticated user is needed to open this page. SwitchToDatabaseAsync still reads whatever
/// principal the authentication state provider currently holds and merges into it.
/// </summary>
[AllowAnonymous]
[Layout(typeof(Sydara.Components.Layout.LoginLayout))]
[Route("/desktop/setup")]
public class DesktopSetup : ComponentBase
{
    /// <summary>
    /// Used only by the LocalDB tab and its handlers: listing instances, starting and stopping
    /// them, listing their databases and attaching MDF files.
    /// </summary>
    [Inject]
    IMauiSqlLocalDbService SqlLocalDb { get; set; } = default!;
    /// <summary>
    /// Backs every Docker tab action: the status check, silent install or opening the install page,
    /// starting Docker Desktop, pulling the image and creating or starting the container.
    /// </summary>
    [Inject]
    IMauiDockerSetupService DockerSetup { get; set; } = default!;
    /// <summary>
    /// Supplies the page title, the client id caption, the trust-certificate label, the Test and
    /// Save button texts and the save failure messages. Most other labels on the page are literal
    /// English strings.
    /// </summary>
    [Inject]
    IStringLocalizer<SharedResource> L { get; set; } = default!;
    /// <summary>
    /// Receives the principal built in SwitchToDatabaseAsync, which carries the selected profile's
    /// data source and catalog as claims.
    /// </summary>
    [Inject]
    IAuthPrincipalUpdater AuthPrincipalUpdater { get; set; } = default!;
    /// <summary>
    /// Read only in SwitchToDatabaseAsync, to get the current user that the database selection is
    /// merged into.
    /// </summary>
    [Inject]
    AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    /// <summary>
    /// Shows the InputDialog for adding and renaming connections, and the confirmation box before a
    /// connection is removed.
    /// </summary>
    [Inject]
    IDialogService          DialogService   { get; set; } = default!;
    [Inject]
    NavigationManager       Nav             { get; set; } = default!;
    [Inject]
    ISnackbar               Snackbar        { get; set; } = default!;
    /// <summary>
    /// Its Value is passed as a format argument to the localized caption rendered under the tabs.
    /// </summary>
    [Inject]
    IClientMachineId        ClientMachineId { get; set; } = default!;
    /// <summary>
    /// Persists profiles: it stores and returns connection strings by name, lists saved names,
    /// tracks the default ("active") profile and tests connection strings with a cancellation
    /// token.
    /// </summary>
    [Inject]
    DesktopSettingsService  DesktopSettings { get; set; } = default!;

    /// <summary>
    /// Gives the raw input elements from AddInput the outlined MudBlazor look. AddInput appends the
    /// caller's margin class straight onto this string, which is why those arguments begin with a
    /// space, for example " mb-4".
    /// </summary>
    private const string InputClass = "mud-input-slot mud-input-root mud-input-outlined mud-width-full";
    private const string InputStyle = "width:100%;padding:12px 14px;border:1px solid rgba(0,0,0,.2);border-radius:12px;";
    /// <summary>
    /// Used for the label elements above the raw inputs and, with extra flex classes, for the label
    /// that wraps the trust-certificate checkbox.
    /// </summary>
    private const string InputLabelClass = "mud-input-label mud-input-input-control";

    /// <summary>
    /// Each icon constant is inner SVG markup. It is handed to MudBlazor as a StartIcon or Icon
    /// parameter, so it must stay valid SVG child content without an outer svg element.
    /// </summary>
    private const string IconArrowBack = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string IconDashboard = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 13h8V3H3v10zm0 8h8v-6H3v6zm10 0h8V11h-8v10zm0-18v6h8V3h-8z\"/>";
    private const string IconStorage = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";
    private const string IconAddCircle = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M13 7h-2v4H7v2h4v4h2v-4h4v-2h-4V7zm-1-5C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";
    private const string IconAdd = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    private const string IconEdit = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string IconNetworkCheck = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.9 5c-.17 0-.32.09-.41.23l-.07.15-5.18 11.65c-.16.29-.26.61-.26.96 0 1.11.9 2.01 2.01 2.01.96 0 1.77-.68 1.96-1.59l.01-.03L16.4 5.5c0-.28-.22-.5-.5-.5zM1 9l2 2c2.88-2.88 6.79-4.08 10.53-3.62l1.19-2.68C9.89 3.84 4.74 5.27 1 9zm20 2l2-2c-1.64-1.64-3.55-2.82-5.59-3.57l-.53 2.82c1.5.62 2.9 1.53 4.12 2.75zm-4 4l2-2c-.8-.8-1.7-1.42-2.66-1.89l-.55 2.92c.42.27.83.59 1.21.97zM5 13l2 2c1.13-1.13 2.56-1.79 4.03-2l1.28-2.88c-2.63-.08-5.3.87-7.31 2.88z\"/>";
    private const string IconSave = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>";
    private const string IconSwap = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6.99 11L3 15l3.99 4v-3H14v-2H6.99v-3zM21 9l-3.99-4v3H10v2h7.01v3L21 9z\"/>";
    private const string IconDns = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 13H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1zM7 19c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM20 3H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1zM7 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";
    private const string IconFactCheck = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M20,3H4C2.9,3,2,3.9,2,5v14c0,1.1,0.9,2,2,2h16c1.1,0,2-0.9,2-2V5 C22,3.9,21.1,3,20,3z M10,17H5v-2h5V17z M10,13H5v-2h5V13z M10,9H5V7h5V9z M14.82,15L12,12.16l1.41-1.41l1.41,1.42L17.99,9 l1.42,1.42L14.82,15z\" fill-rule=\"evenodd\"/></g></g>";
    private const string IconPower = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M13 3h-2v10h2V3zm4.83 2.17l-1.42 1.42C17.99 7.86 19 9.81 19 12c0 3.87-3.13 7-7 7s-7-3.13-7-7c0-2.19 1.01-4.14 2.58-5.42L6.17 5.17C4.23 6.82 3 9.26 3 12c0 4.97 4.03 9 9 9s9-4.03 9-9c0-2.74-1.23-5.18-3.17-6.83z\"/>";
    private const string IconDownload = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";
    private const string IconCloudDownload = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM17 13l-5 5-5-5h3V9h4v4h3z\"/>";
    private const string IconPlay = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
    private const string IconRefresh = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string IconStop = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 6h12v12H6z\"/>";
    private const string IconFolder = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z\"/>";
    private const string IconCloudUpload = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l5-5 5 5h-3z\"/>";
    private const string IconClose = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
    /// <summary>
    /// IconStar marks the current default profile in the list. IconStarBorder is shown for saved
    /// profiles that can still be made default.
    /// </summary>
    private const string IconStar = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 17.27 18.18 21l-1.64-7.03L22 9.24l-7.19-.61L12 2 9.19 8.63 2 9.24l5.46 4.73L5.82 21z\"/>";
    private const string IconStarBorder = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M22 9.24l-7.19-.62L12 2 9.19 8.63 2 9.24l5.46 4.73L5.82 21 12 17.27 18.18 21l-1.63-7.03L22 9.24zM12 15.4l-3.76 2.27 1-4.28-3.32-2.88 4.38-.38L12 6.1l1.71 4.04 4.38.38-3.32 2.88 1 4.28L12 15.4z\"/>";

    /// <summary>
    /// Display order of the connections list. ReloadProfiles rebuilds it from the persisted names
    /// and then appends names that exist only in _fields. A List compares case-sensitively, so
    /// every lookup here passes an explicit OrdinalIgnoreCase comparer or comparison.
    /// </summary>
    private List<string> _profileNames = [];
    /// <summary>
    /// Editable buffer for each profile, keyed without regard to case, so "Prod" and "prod" share
    /// one entry. Unsaved edits live only here until SaveSelectedAsync persists them.
    /// </summary>
    private readonly Dictionary<string, ProfileFields> _fields =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Name of the profile in the editor. When it is null, the editor shows the empty-state panel
    /// and the Active* properties fall back to defaults.
    /// </summary>
    private string?  _selectedProfile;
    /// <summary>
    /// Cached name of the persisted default profile. It drives the "Default" chip and the disabled
    /// star button, and is refreshed after set-default and remove.
    /// </summary>
    private string?  _activeProfileName;
    /// <summary>
    /// While true, most buttons and inputs render disabled. The Docker and LocalDB operations set
    /// it and clear it in their finally blocks before requesting a re-render.
    /// </summary>
    private bool     _busy;
    /// <summary>
    /// Result of the last test or save, shown as an alert in the editor only when it is not blank.
    /// Starting a test or save, adding a profile and removing one all clear it.
    /// </summary>
    private string   _testMessage = "";
    private Severity _testSeverity = Severity.Info;
    /// <summary>
    /// Separate from _busy, so a running test or save disables only the Test and Save buttons and
    /// the rest of the page stays usable.
    /// </summary>
    private bool     _savingSelectedConnection;
    private string   _dockerStatusMessage = "";
    private Severity _dockerStatusSeverity = Severity.Info;
    /// <summary>
    /// Default container name, editable in the Docker tab and passed to
    /// EnsureSqlDeveloperContainerAsync.
    /// </summary>
    private string   _dockerContainerName = "sydara-sql";
    /// <summary>
    /// Host port for the container. After a successful run it also becomes the port in the Docker
    /// profile's data source, for example "localhost,1433".
    /// </summary>
    private int      _dockerHostPort      = 1433;
    /// <summary>
    /// Initial value of the SA password field. Run Container stays disabled while the field is
    /// blank, and on success the value is copied into the Docker profile's password.
    /// </summary>
    private string   _dockerSaPassword    = "<SA_PASSWORD>";
    /// <summary>
    /// Kept sorted by name without regard to case. RefreshLocalDbInstancesAsync clears and refills
    /// it in place, which is why the field can be readonly.
    /// </summary>
    private readonly List<SqlLocalDbInstanceInfo> _localDbInstances = [];
    /// <summary>
    /// Instance picked in the LocalDB select. Start, Stop, Attach and the database chips all
    /// require it to be non-blank.
    /// </summary>
    private string?  _selectedLocalDbInstance;
    private string   _localDbMdfPath = "";
    /// <summary>
    /// Target database name for the attach. PickLocalDbMdfAsync fills it from the file name only
    /// when it is still blank.
    /// </summary>
    private string   _localDbDatabaseName = "";
    /// <summary>
    /// Passed as the replace flag to AttachMdfAsync. It starts out true.
    /// </summary>
    private bool     _localDbReplaceIfExists = true;
    private string   _localDbStatusMessage = "";
    private Severity _localDbStatusSeverity = Severity.Info;
    /// <summary>
    /// Database names of the selected LocalDB instance, shown as chips. These come from the LocalDB
    /// service, unlike _catalogSuggestions, which come from querying the selected profile's server.
    /// </summary>
    private readonly List<string> _instanceDatabases = [];
    /// <summary>
    /// Options for the Initial Catalog datalist. They are filled only when the selected profile's
    /// server is a LocalDB data source.
    /// </summary>
    private readonly List<string> _catalogSuggestions = [];
    /// <summary>
    /// Caption under the catalog input. It reports the suggestion count, that no databases were
    /// found, or the error from the lookup.
    /// </summary>
    private string? _catalogHint = "";
    /// <summary>
    /// Debounce token for the catalog lookup. Each new request cancels and disposes the previous
    /// one, so only the latest input runs a query.
    /// </summary>
    private CancellationTokenSource? _catalogDebounceCts;

    /// <summary>
    /// Mutable edit state for one connection. BuildConnectionString turns it into a connection
    /// string, and LoadFromConfig fills it back from a stored one.
    /// </summary>
    private sealed class ProfileFields
    {
        public string DataSource = "";
        public string InitialCatalog = "";
        /// <summary>
        /// A blank or whitespace UserId means integrated security in both connection string
        /// builders. The Password is then left out.
        /// </summary>
        public string UserId = "";
        public string Password = "";
        /// <summary>
        /// New profiles trust the server certificate by default. This matches ActiveTrust returning
        /// true when no profile is selected.
        /// </summary>
        public bool TrustCert = true;
    }

    /// <summary>
    /// Case-insensitive substring test on the selected profile's server. For example
    /// "(LocalDB)\MSSQLLocalDB" matches, while "localhost,1433" does not. It decides whether the
    /// catalog input gets a datalist and whether LoadCatalogSuggestionsAsync queries anything.
    /// </summary>
    private bool IsLocalDbDataSource =>
        !string.IsNullOrWhiteSpace(ActiveDs) &&
        ActiveDs.Contains("(localdb)", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Active* properties read and write the selected profile's buffer through GetFields, which
    /// creates an empty entry if none exists. With no profile selected, reads give defaults and
    /// writes are dropped.
    /// </summary>
    private string ActiveDs
    {
        get => _selectedProfile != null ? GetFields(_selectedProfile).DataSource : "";
        set { if (_selectedProfile != null) GetFields(_selectedProfile).DataSource = value; }
    }
    private string ActiveCat
    {
        get => _selectedProfile != null ? GetFields(_selectedProfile).InitialCatalog : "";
        set { if (_selectedProfile != null) GetFields(_selectedProfile).InitialCatalog = value; }
    }
    private string ActiveUid
    {
        get => _selectedProfile != null ? GetFields(_selectedProfile).UserId : "";
        set { if (_selectedProfile != null) GetFields(_selectedProfile).UserId = value; }
    }
    private string ActivePwd
    {
        get => _selectedProfile != null ? GetFields(_selectedProfile).Password : "";
        set { if (_selectedProfile != null) GetFields(_selectedProfile).Password = value; }
    }
    private bool ActiveTrust
    {
        // When no profile is selected the result is true, the same as the ProfileFields default.
        get => _selectedProfile == null || GetFields(_selectedProfile).TrustCert;
        set { if (_selectedProfile != null) GetFields(_selectedProfile).TrustCert = value; }
    }

    /// <summary>
    /// Applies the same rule BuildConnectionString enforces: server and catalog must both be
    /// non-blank after trimming. Otherwise Save stays disabled instead of storing an empty string.
    /// </summary>
    private bool CanSaveSelected =>
        _selectedProfile != null &&
        !string.IsNullOrWhiteSpace(ActiveDs) &&
        !string.IsNullOrWhiteSpace(ActiveCat);

    /// <summary>
    /// Builds the whole page by hand. Blazor diffs by sequence number, so each call site keeps a
    /// fixed number. The nested RenderFragment lambdas read the current fields each time the page
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The window title is the localized setup title, a dash and the localized application
        // title.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(0, L["DesktopSetupTitle"].Value);
            title.AddMarkupContent(1, " – ");
            title.AddContent(2, L["AppTitle"].Value);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudContainer>(2);
        builder.AddComponentParameter(3, "MaxWidth", MaxWidth.Large);
        builder.AddComponentParameter(4, "Class", "mt-6");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(container =>
        {
            RenderHeader(container);

            container.OpenComponent<MudTabs>(20);
            container.AddComponentParameter(21, "Rounded", true);
            container.AddComponentParameter(22, "Elevation", 1);
            container.AddAttribute(23, "ChildContent", (RenderFragment)(tabs =>
            {
                RenderConnectionsTab(tabs);
                RenderDockerTab(tabs);
                // The LocalDB tab is added only on Windows. OnInitializedAsync applies the same
                // check before it lists instances.
                if (OperatingSystem.IsWindows())
                    RenderLocalDbTab(tabs);
            }));
            container.CloseComponent();

            // The localized caption takes the client machine id as its format argument.
            AddText(container, 30, Typo.caption, "mud-text-secondary mt-4",
                L["DesktopSetupClientId", ClientMachineId.Value].Value);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Header with the title block on the left, a spacer, and Login and Dashboard navigation on the
    /// right. Both navigation buttons are disabled while _busy is set.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Class", "mb-4");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenElement(0, "div");
            AddText(header, 1, Typo.h5, null, L["DesktopSetupTitle"].Value);
            AddText(header, 10, Typo.body2, "mud-text-secondary", L["DesktopSetupSubtitleMaui"].Value);
            header.CloseElement();

            header.OpenComponent<MudSpacer>(20);
            header.CloseComponent();

            // AddButton uses sequence numbers base to base+9, so the two buttons sit ten apart at
            // 30 and 40.
            AddButton(header, 30, "Login", IconArrowBack, Variant.Text, Color.Default, _busy,
                EventCallback.Factory.Create<MouseEventArgs>(this, BackToLogin), Size.Small);
            AddButton(header, 40, "Dashboard", IconDashboard, Variant.Text, Color.Default, _busy,
                EventCallback.Factory.Create<MouseEventArgs>(this, BackToDashboard), Size.Small);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Profile list and editor sit side by side in a 4 and 8 column split from the md breakpoint
    /// up, and stack at full width on narrow screens through AddGridItem.
    /// </summary>
    private void RenderConnectionsTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabPanel>(0);
        builder.AddComponentParameter(1, "Text", "Database Connections");
        builder.AddComponentParameter(2, "Icon", IconStorage);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudGrid>(0);
            panel.AddComponentParameter(1, "Spacing", 4);
            panel.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
            {
                AddGridItem(grid, 0, 4, RenderProfileList);
                AddGridItem(grid, 10, 8, RenderProfileEditor);
            }));
            panel.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// MudList selection is bound by value. Clicking a row calls OnSelectedProfileChangedAsync,
    /// which updates _selectedProfile and restarts the catalog lookup.
    /// </summary>
    private void RenderProfileList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "pa-0");
        builder.AddComponentParameter(3, "Style", "height:100%;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudList<string>>(0);
            paper.AddComponentParameter(1, "Dense", true);
            // Feeding _selectedProfile in on every render lets programmatic changes (add, rename,
            // remove, a Docker run) move the highlight as well.
            paper.AddComponentParameter(2, "SelectedValue", _selectedProfile);
            paper.AddComponentParameter(3, "SelectedValueChanged",
                EventCallback.Factory.Create<string>(this, OnSelectedProfileChangedAsync));
            paper.AddComponentParameter(4, "Class", "py-0");
            paper.AddAttribute(5, "ChildContent", (RenderFragment)(list =>
            {
                list.OpenComponent<MudListSubheader>(0);
                list.AddComponentParameter(1, "Class", "mud-text-secondary");
                list.AddAttribute(2, "ChildContent", (RenderFragment)(child => child.AddContent(0, "Connections")));
                list.CloseComponent();

                // Saved state, summary and default flag are computed before the item is built. The
                // first two consult DesktopSettings for every profile on every render.
                foreach (var profile in _profileNames)
                {
                    var isSaved = IsProfileSaved(profile);
                    var summary = GetProfileSummary(profile);
                    var isActiveProfile = IsActiveProfile(profile);

                    // The loop reuses sequence numbers 10 to 14 on each pass, which Blazor allows.
                    // Items are then matched by position. A saved profile gets the storage icon in
                    // success color, and an unsaved one gets the add icon.
                    list.OpenComponent<MudListItem<string>>(10);
                    list.AddComponentParameter(11, "Value", profile);
                    list.AddComponentParameter(12, "Icon", isSaved ? IconStorage : IconAddCircle);
                    list.AddComponentParameter(13, "IconColor", isSaved ? Color.Success : Color.Default);
                    // The closure captures this pass's locals, so each row renders its own profile
                    // values.
                    list.AddAttribute(14, "ChildContent", (RenderFragment)(item =>
                        RenderProfileItem(item, profile, summary, isSaved, isActiveProfile)));
                    list.CloseComponent();
                }
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudDivider>(10);
            paper.CloseComponent();

            paper.OpenElement(20, "div");
            paper.AddAttribute(21, "class", "pa-3");
            AddButton(paper, 22, "Add Connection", IconAdd, Variant.Outlined, Color.Primary, _busy,
                EventCallback.Factory.Create<MouseEventArgs>(this, AddProfileAsync), Size.Small, fullWidth: true);
            paper.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// One list row. The left side holds the bold name, a "Default" chip for the default profile,
    /// and either the summary or an italic "Not configured". The right side holds the icon actions.
    /// </summary>
    private void RenderProfileItem(RenderTreeBuilder builder, string profile, string summary, bool isSaved, bool isActiveProfile)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center justify-space-between");
        builder.AddAttribute(2, "style", "width:100%;");

        builder.OpenElement(3, "div");
        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "Spacing", 1);
        builder.AddComponentParameter(7, "AlignItems", AlignItems.Center);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(title =>
        {
            AddText(title, 0, Typo.body2, null, profile, "font-weight:600;");
            if (isActiveProfile)
            {
                title.OpenComponent<MudChip<string>>(10);
                title.AddComponentParameter(11, "Size", Size.Small);
                title.AddComponentParameter(12, "Color", Color.Success);
                title.AddComponentParameter(13, "Variant", Variant.Outlined);
                title.AddAttribute(14, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, "Default")));
                title.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // The two branches use separate sequence numbers, 20 and 30, so switching between them
        // replaces the text component rather than updating it.
        if (isSaved)
            AddText(builder, 20, Typo.caption, "mud-text-secondary", summary);
        else
            AddText(builder, 30, Typo.caption, "mud-text-secondary", "Not configured", "font-style:italic;");
        builder.CloseElement();

        builder.OpenComponent<MudStack>(40);
        builder.AddComponentParameter(41, "Row", true);
        builder.AddComponentParameter(42, "Spacing", 0);
        builder.AddComponentParameter(43, "AlignItems", AlignItems.Center);
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(actions =>
        {
            // Set-default and switch are offered only for profiles that IsProfileSaved accepts.
            // Remove is always available.
            if (isSaved)
            {
                // The star is disabled on the profile that is already the default, so set-default
                // can only be triggered for the others.
                AddTooltipIconButton(actions, 0, "Set as default profile",
                    isActiveProfile ? IconStar : IconStarBorder,
                    isActiveProfile ? Color.Warning : Color.Default,
                    _busy || isActiveProfile,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDefaultProfileAsync(profile)));
                AddTooltipIconButton(actions, 10, "Switch to this database", IconSwap, Color.Primary, _busy,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchToDatabaseAsync(profile)));
            }
            AddTooltipIconButton(actions, 20, "Remove connection", IconClose, Color.Error, _busy,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveProfileAsync(profile)));
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Editor for the selected profile's buffer. Its inputs write through the Active* properties on
    /// every keystroke, and nothing is persisted until Save.
    /// </summary>
    private void RenderProfileEditor(RenderTreeBuilder builder)
    {
        if (_selectedProfile == null)
        {
            RenderNoProfileSelected(builder);
            return;
        }

        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "pa-6");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(editor =>
        {
            editor.OpenComponent<MudStack>(0);
            editor.AddComponentParameter(1, "Row", true);
            editor.AddComponentParameter(2, "AlignItems", AlignItems.Center);
            editor.AddComponentParameter(3, "Justify", Justify.SpaceBetween);
            editor.AddComponentParameter(4, "Class", "mb-3");
            editor.AddAttribute(5, "ChildContent", (RenderFragment)(title =>
            {
                AddText(title, 0, Typo.h6, null, _selectedProfile);
                // Rename is disabled while busy or while the selected name is blank.
                AddButton(title, 10, "Rename", IconEdit, Variant.Text, Color.Default,
                    _busy || string.IsNullOrWhiteSpace(_selectedProfile),
                    EventCallback.Factory.Create<MouseEventArgs>(this, RenameSelectedProfileAsync), Size.Small);
            }));
            editor.CloseComponent();

            // A raw input with an oninput handler rather than a bound component, so every
            // keystroke updates ActiveDs and restarts the debounced catalog lookup.
            editor.AddMarkupContent(10, $"<label class=\"{InputLabelClass}\">Server</label>");
            AddInput(editor, 11, ActiveDs,
                EventCallback.Factory.Create<ChangeEventArgs>(this, OnDataSourceInputAsync), " mb-1");
            AddText(editor, 20, Typo.caption, "mud-text-secondary mb-3 d-block", "Server");

            editor.AddMarkupContent(30, $"<label class=\"{InputLabelClass}\">Initial Catalog</label>");
            // For LocalDB servers the catalog input is linked by id to a datalist, so the browser
            // offers the names in _catalogSuggestions while still accepting free text.
            if (IsLocalDbDataSource)
            {
                AddInput(editor, 40, ActiveCat,
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => ActiveCat = e.Value?.ToString() ?? string.Empty),
                    "", list: "localdb-database-suggestions");

                editor.OpenElement(50, "datalist");
                editor.AddAttribute(51, "id", "localdb-database-suggestions");
                foreach (var suggestion in _catalogSuggestions)
                {
                    editor.OpenElement(52, "option");
                    editor.AddAttribute(53, "value", suggestion);
                    editor.CloseElement();
                }
                editor.CloseElement();

                // When there is no hint, an empty spacer keeps the gap below the input the same
                // height.
                if (!string.IsNullOrWhiteSpace(_catalogHint))
                    AddText(editor, 60, Typo.caption, "mud-text-secondary mb-4 d-block", _catalogHint);
                else
                    editor.AddMarkupContent(70, "<div class=\"mb-4\"></div>");
            }
            else
            {
                AddInput(editor, 80, ActiveCat,
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => ActiveCat = e.Value?.ToString() ?? string.Empty),
                    " mb-4");
            }

            editor.AddMarkupContent(90, $"<label class=\"{InputLabelClass}\">UserID</label>");
            // autocomplete "off" on the user id, and "new-password" on the password below, stop
            // the web view from filling in stored credentials.
            AddInput(editor, 91, ActiveUid,
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => ActiveUid = e.Value?.ToString() ?? string.Empty),
                " mb-1", autocomplete: "off");

            editor.AddMarkupContent(100, $"<label class=\"{InputLabelClass}\">Password</label>");
            AddInput(editor, 101, ActivePwd,
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => ActivePwd = e.Value?.ToString() ?? string.Empty),
                " mb-4", type: "password", autocomplete: "new-password");

            // The checkbox sits inside the label, so clicking the label text toggles it.
            editor.OpenElement(110, "label");
            editor.AddAttribute(111, "class", InputLabelClass + " d-flex align-center gap-2 mb-4");
            editor.AddAttribute(112, "style", "cursor:pointer;");
            editor.OpenComponent<InputCheckbox>(113);
            editor.AddComponentParameter(114, "disabled", _busy);
            editor.AddComponentParameter(115, "Value", ActiveTrust);
            editor.AddComponentParameter(116, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => ActiveTrust = value));
            // ValueExpression is supplied alongside Value and ValueChanged, as Blazor's input
            // components expect for bound values.
            editor.AddComponentParameter(117, "ValueExpression", (Expression<Func<bool>>)(() => ActiveTrust));
            editor.CloseComponent();
            editor.AddContent(118, L["DesktopSetupTrustServerCertificate"].Value);
            editor.CloseElement();

            // The alert reflects the last test or save of whichever profile was selected at the
            // time.
            if (!string.IsNullOrWhiteSpace(_testMessage))
                AddAlert(editor, 120, _testSeverity, _testMessage, "mb-4");

            editor.OpenComponent<MudStack>(130);
            editor.AddComponentParameter(131, "Row", true);
            editor.AddComponentParameter(132, "Spacing", 2);
            editor.AddAttribute(133, "ChildContent", (RenderFragment)(actions =>
            {
                // Test and Save are disabled during either kind of operation. Save also waits for
                // CanSaveSelected.
                AddButton(actions, 0, L["DesktopSetupTestConnection"].Value, IconNetworkCheck, Variant.Outlined, Color.Default,
                    _busy || _savingSelectedConnection,
                    EventCallback.Factory.Create<MouseEventArgs>(this, TestSelectedAsync));
                AddButton(actions, 10, L["DesktopSetupSave"].Value, IconSave, Variant.Filled, Color.Primary,
                    _busy || _savingSelectedConnection || !CanSaveSelected,
                    EventCallback.Factory.Create<MouseEventArgs>(this, SaveSelectedAsync));
                // The switch button appears only once the profile counts as saved, either through
                // a persisted string or through filled server and catalog buffers.
                if (IsProfileSaved(_selectedProfile))
                {
                    AddButton(actions, 20, "Switch to " + _selectedProfile, IconSwap, Variant.Filled, Color.Tertiary, _busy,
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchToDatabaseAsync(_selectedProfile)));
                }
            }));
            editor.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Placeholder shown when no profile is selected. The wording changes depending on whether any
    /// profiles exist.
    /// </summary>
    private void RenderNoProfileSelected(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(10);
        builder.AddComponentParameter(11, "Elevation", 2);
        builder.AddComponentParameter(12, "Class", "pa-6");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(2, "Spacing", 3);
            paper.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(0);
                stack.AddComponentParameter(1, "Typo", Typo.body1);
                stack.AddComponentParameter(2, "Class", "mud-text-secondary");
                stack.AddComponentParameter(3, "Align", Align.Center);
                stack.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
                {
                    if (_profileNames.Count == 0)
                        text.AddMarkupContent(0, "<span>No connections configured. Add one to get started.</span>");
                    else
                        text.AddMarkupContent(1, "<span>Select a connection from the list, or add a new one.</span>");
                }));
                stack.CloseComponent();

                AddButton(stack, 10, "Add Connection", IconAdd, Variant.Filled, Color.Primary, _busy,
                    EventCallback.Factory.Create<MouseEventArgs>(this, AddProfileAsync));
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Docker tab: a status alert, the container settings, and buttons for each setup step. All of
    /// them lock together through _busy.
    /// </summary>
    private void RenderDockerTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabPanel>(10);
        builder.AddComponentParameter(11, "Text", "Docker SQL Server");
        builder.AddComponentParameter(12, "Icon", IconDns);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudPaper>(0);
            panel.AddComponentParameter(1, "Elevation", 1);
            panel.AddComponentParameter(2, "Class", "pa-4");
            panel.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(0);
                paper.AddComponentParameter(1, "Spacing", 2);
                paper.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
                {
                    AddText(stack, 0, Typo.h6, null, "Docker SQL Server Setup");
                    AddText(stack, 10, Typo.caption, "mud-text-secondary",
                        "Check Docker, pull SQL Server image, and run a local container for this MAUI app.");

                    if (!string.IsNullOrWhiteSpace(_dockerStatusMessage))
                        AddAlert(stack, 20, _dockerStatusSeverity, _dockerStatusMessage);

                    stack.OpenComponent<MudGrid>(30);
                    stack.AddComponentParameter(31, "Spacing", 2);
                    stack.AddAttribute(32, "ChildContent", (RenderFragment)(grid =>
                    {
                        // Read-only and without a change handler. PullDockerImageAsync uses the
                        // same image literal, so the two must be changed together.
                        AddGridItem(grid, 0, 4, item =>
                            AddTextField(item, 0, "Image", "mcr.microsoft.com/mssql/server:2019-latest", null, readOnly: true));
                        AddGridItem(grid, 10, 3, item =>
                            AddTextField(item, 0, "Container", _dockerContainerName,
                                v => _dockerContainerName = v ?? string.Empty));
                        // Numeric field bound to _dockerHostPort. The value is used both for the
                        // container's host port and for the prefilled data source.
                        AddGridItem(grid, 20, 2, item =>
                        {
                            item.OpenComponent<MudNumericField<int>>(0);
                            item.AddComponentParameter(1, "Label", "Port");
                            item.AddComponentParameter(2, "Value", _dockerHostPort);
                            item.AddComponentParameter(3, "ValueChanged",
                                EventCallback.Factory.Create<int>(this, (int v) => _dockerHostPort = v));
                            item.AddComponentParameter(4, "Disabled", _busy);
                            item.AddComponentParameter(5, "Variant", Variant.Outlined);
                            item.AddComponentParameter(6, "Margin", Margin.Dense);
                            item.CloseComponent();
                        });
                        AddGridItem(grid, 30, 3, item =>
                            AddTextField(item, 0, "SA Password", _dockerSaPassword,
                                v => _dockerSaPassword = v ?? string.Empty, inputType: InputType.Password));
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudStack>(40);
                    stack.AddComponentParameter(41, "Row", true);
                    stack.AddComponentParameter(42, "Spacing", 2);
                    stack.AddComponentParameter(43, "Class", "flex-wrap");
                    stack.AddAttribute(44, "ChildContent", (RenderFragment)(actions =>
                    {
                        AddButton(actions, 0, "Check Docker", IconFactCheck, Variant.Outlined, Color.Default, _busy,
                            EventCallback.Factory.Create<MouseEventArgs>(this, CheckDockerStatusAsync));
                        AddButton(actions, 10, "Start Docker", IconPower, Variant.Outlined, Color.Default, _busy,
                            EventCallback.Factory.Create<MouseEventArgs>(this, StartDockerAsync));
                        AddButton(actions, 20, "Install Docker", IconDownload, Variant.Text, Color.Default, _busy,
                            EventCallback.Factory.Create<MouseEventArgs>(this, InstallDockerAsync));
                        AddButton(actions, 30, "Pull Image", IconCloudDownload, Variant.Outlined, Color.Default, _busy,
                            EventCallback.Factory.Create<MouseEventArgs>(this, PullDockerImageAsync));
                        // Run Container needs a non-blank SA password.
                        AddButton(actions, 40, "Run Container", IconPlay, Variant.Filled, Color.Primary,
                            _busy || string.IsNullOrWhiteSpace(_dockerSaPassword),
                            EventCallback.Factory.Create<MouseEventArgs>(this, RunDockerContainerAsync));
                    }));
                    stack.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            panel.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// LocalDB tab: an instance picker with Refresh, Start and Stop, a box listing the instance's
    /// databases, and the MDF attach form.
    /// </summary>
    private void RenderLocalDbTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabPanel>(20);
        builder.AddComponentParameter(21, "Text", "SQL LocalDB");
        builder.AddComponentParameter(22, "Icon", IconStorage);
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudPaper>(0);
            panel.AddComponentParameter(1, "Elevation", 1);
            panel.AddComponentParameter(2, "Class", "pa-4");
            panel.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(0);
                paper.AddComponentParameter(1, "Spacing", 2);
                paper.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
                {
                    AddText(stack, 0, Typo.h6, null, "SQL LocalDB Setup (Windows)");
                    AddText(stack, 10, Typo.caption, "mud-text-secondary",
                        "Manage LocalDB instances and attach an MDF into a selected instance.");

                    if (!string.IsNullOrWhiteSpace(_localDbStatusMessage))
                        AddAlert(stack, 20, _localDbStatusSeverity, _localDbStatusMessage);

                    stack.OpenComponent<MudStack>(30);
                    stack.AddComponentParameter(31, "Row", true);
                    stack.AddComponentParameter(32, "Spacing", 2);
                    stack.AddComponentParameter(33, "AlignItems", AlignItems.Center);
                    stack.AddComponentParameter(34, "Class", "flex-wrap");
                    stack.AddAttribute(35, "ChildContent", (RenderFragment)(row =>
                    {
                        // Changing the instance reloads its database chips through
                        // OnSelectedLocalDbInstanceChangedAsync.
                        row.OpenComponent<MudSelect<string>>(0);
                        row.AddComponentParameter(1, "Label", "Instance");
                        row.AddComponentParameter(2, "Value", _selectedLocalDbInstance);
                        row.AddComponentParameter(3, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, OnSelectedLocalDbInstanceChangedAsync));
                        row.AddComponentParameter(4, "Variant", Variant.Outlined);
                        row.AddComponentParameter(5, "Margin", Margin.Dense);
                        row.AddComponentParameter(6, "Disabled", _busy);
                        row.AddComponentParameter(7, "Style", "min-width:280px;");
                        row.AddAttribute(8, "ChildContent", (RenderFragment)(select =>
                        {
                            foreach (var instance in _localDbInstances)
                            {
                                select.OpenComponent<MudSelectItem<string>>(0);
                                // The item value is the instance name. The label adds the running
                                // state as reported at the last refresh.
                                select.AddComponentParameter(1, "Value", instance.Name);
                                select.AddAttribute(2, "ChildContent", (RenderFragment)(option =>
                                    option.AddContent(0, $"{instance.Name} ({(instance.IsRunning ? "Running" : "Stopped")})")));
                                select.CloseComponent();
                            }
                        }));
                        row.CloseComponent();

                        AddButton(row, 10, "Refresh", IconRefresh, Variant.Outlined, Color.Default, _busy,
                            EventCallback.Factory.Create<MouseEventArgs>(this, RefreshLocalDbInstancesAsync));
                        // Start and Stop stay disabled until an instance is selected. Their
                        // handlers check the same thing again.
                        AddButton(row, 20, "Start", IconPlay, Variant.Outlined, Color.Default,
                            _busy || string.IsNullOrWhiteSpace(_selectedLocalDbInstance),
                            EventCallback.Factory.Create<MouseEventArgs>(this, StartLocalDbInstanceAsync));
                        AddButton(row, 30, "Stop", IconStop, Variant.Outlined, Color.Default,
                            _busy || string.IsNullOrWhiteSpace(_selectedLocalDbInstance),
                            EventCallback.Factory.Create<MouseEventArgs>(this, StopLocalDbInstanceAsync));
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudPaper>(40);
                    stack.AddComponentParameter(41, "Outlined", true);
                    stack.AddComponentParameter(42, "Class", "pa-3");
                    stack.AddAttribute(43, "ChildContent", (RenderFragment)(box =>
                    {
                        box.OpenComponent<MudStack>(0);
                        box.AddComponentParameter(1, "Spacing", 1);
                        // RenderInstanceDatabases is passed directly as the stack's child content.
                        box.AddAttribute(2, "ChildContent", RenderInstanceDatabases);
                        box.CloseComponent();
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudDivider>(50);
                    stack.CloseComponent();

                    stack.OpenComponent<MudGrid>(60);
                    stack.AddComponentParameter(61, "Spacing", 2);
                    stack.AddAttribute(62, "ChildContent", (RenderFragment)(grid =>
                    {
                        // The MDF path can be typed in or set through Browse. The 7, 2 and 3
                        // column widths add up to one full row at md.
                        AddGridItem(grid, 0, 7, item =>
                            AddTextField(item, 0, "MDF File", _localDbMdfPath,
                                v => _localDbMdfPath = v ?? string.Empty));
                        AddGridItem(grid, 10, 2, item =>
                            AddButton(item, 0, "Browse", IconFolder, Variant.Outlined, Color.Default, _busy,
                                EventCallback.Factory.Create<MouseEventArgs>(this, PickLocalDbMdfAsync), cssClass: "mt-4"));
                        AddGridItem(grid, 20, 3, item =>
                            AddTextField(item, 0, "Database Name", _localDbDatabaseName,
                                v => _localDbDatabaseName = v ?? string.Empty));
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudCheckBox<bool>>(70);
                    stack.AddComponentParameter(71, "Value", _localDbReplaceIfExists);
                    stack.AddComponentParameter(72, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, (bool v) => _localDbReplaceIfExists = v));
                    stack.AddComponentParameter(73, "Label", "Replace database if already exists");
                    stack.AddComponentParameter(74, "Disabled", _busy);
                    stack.AddComponentParameter(75, "Dense", true);
                    stack.CloseComponent();

                    stack.OpenComponent<MudStack>(80);
                    stack.AddComponentParameter(81, "Row", true);
                    stack.AddComponentParameter(82, "Spacing", 2);
                    // Attach needs an instance, a file path and a database name, the same three
                    // checks AttachLocalDbMdfAsync repeats before calling the service.
                    stack.AddAttribute(83, "ChildContent", (RenderFragment)(actions =>
                        AddButton(actions, 0, "Attach MDF", IconCloudUpload, Variant.Filled, Color.Primary,
                            _busy ||
                            string.IsNullOrWhiteSpace(_selectedLocalDbInstance) ||
                            string.IsNullOrWhiteSpace(_localDbMdfPath) ||
                            string.IsNullOrWhiteSpace(_localDbDatabaseName),
                            EventCallback.Factory.Create<MouseEventArgs>(this, AttachLocalDbMdfAsync))));
                    stack.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            panel.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Three states: no instance selected, an empty list (stopped, or genuinely no databases), or
    /// one chip per database name.
    /// </summary>
    private void RenderInstanceDatabases(RenderTreeBuilder builder)
    {
        AddText(builder, 0, Typo.subtitle2, null, "Current databases in instance");

        if (string.IsNullOrWhiteSpace(_selectedLocalDbInstance))
        {
            AddText(builder, 10, Typo.caption, "mud-text-secondary", "Select an instance to view databases.");
            return;
        }
        if (_instanceDatabases.Count == 0)
        {
            AddText(builder, 20, Typo.caption, "mud-text-secondary", "No databases found (or instance is stopped).");
            return;
        }

        builder.OpenComponent<MudStack>(30);
        builder.AddComponentParameter(31, "Row", true);
        builder.AddComponentParameter(32, "Spacing", 1);
        builder.AddComponentParameter(33, "Class", "flex-wrap");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(chips =>
        {
            foreach (var db in _instanceDatabases)
            {
                chips.OpenComponent<MudChip<string>>(0);
                chips.AddComponentParameter(1, "Size", Size.Small);
                chips.AddComponentParameter(2, "Variant", Variant.Outlined);
                chips.AddAttribute(3, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, db)));
                chips.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence numbers base to base+4. The optional class and style keep their fixed offsets
    /// even when skipped, so numbering stays stable between renders. Callers therefore space calls
    /// at least five apart.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string? cssClass, string? text, string? style = null)
    {
        builder.OpenComponent<MudText>(sequence);
        builder.AddComponentParameter(sequence + 1, "Typo", typo);
        if (cssClass != null)
            builder.AddComponentParameter(sequence + 2, "Class", cssClass);
        if (style != null)
            builder.AddComponentParameter(sequence + 3, "Style", style);
        builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(child => child.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence numbers base to base+9, so consecutive calls in one fragment are placed ten
    /// apart. The optional Class keeps its offset of 8 whether or not it is emitted.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string text, string icon, Variant variant, Color color,
        bool disabled, EventCallback<MouseEventArgs> onClick, Size size = Size.Medium, bool fullWidth = false, string? cssClass = null)
    {
        builder.OpenComponent<MudButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Variant", variant);
        builder.AddComponentParameter(sequence + 2, "Color", color);
        builder.AddComponentParameter(sequence + 3, "Size", size);
        builder.AddComponentParameter(sequence + 4, "FullWidth", fullWidth);
        builder.AddComponentParameter(sequence + 5, "Disabled", disabled);
        builder.AddComponentParameter(sequence + 6, "StartIcon", icon);
        builder.AddComponentParameter(sequence + 7, "OnClick", onClick);
        if (cssClass != null)
            builder.AddComponentParameter(sequence + 8, "Class", cssClass);
        builder.AddAttribute(sequence + 9, "ChildContent", (RenderFragment)(child => child.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a small icon button in a tooltip. The outer builder uses base to base+2, and the inner
    /// fragment numbers its own frames from 0.
    /// </summary>
    private static void AddTooltipIconButton(RenderTreeBuilder builder, int sequence, string tooltip, string icon, Color color,
        bool disabled, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenComponent<MudTooltip>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", tooltip);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenComponent<MudIconButton>(0);
            child.AddComponentParameter(1, "Icon", icon);
            child.AddComponentParameter(2, "Color", color);
            child.AddComponentParameter(3, "Size", Size.Small);
            child.AddComponentParameter(4, "Disabled", disabled);
            child.AddComponentParameter(5, "OnClick", onClick);
            child.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The item is always full width on small screens (12 of 12 columns) and takes md columns at
    /// the md breakpoint. For example, md 4 is a third of the row.
    /// </summary>
    private static void AddGridItem(RenderTreeBuilder builder, int sequence, int md, RenderFragment content)
    {
        builder.OpenComponent<MudItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "xs", 12);
        builder.AddComponentParameter(sequence + 2, "md", md);
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Dense alert using sequence numbers base to base+4. The optional class is skipped without
    /// shifting the other offsets.
    /// </summary>
    private static void AddAlert(RenderTreeBuilder builder, int sequence, Severity severity, string message, string? cssClass = null)
    {
        builder.OpenComponent<MudAlert>(sequence);
        builder.AddComponentParameter(sequence + 1, "Severity", severity);
        if (cssClass != null)
            builder.AddComponentParameter(sequence + 2, "Class", cssClass);
        builder.AddComponentParameter(sequence + 3, "Dense", true);
        builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(child => child.AddContent(0, message)));
        builder.CloseComponent();
    }

    /// <summary>
    /// An instance method, because the field is disabled while _busy and its change callback is
    /// created against this component. Without onChanged no ValueChanged is wired, as for the
    /// read-only image field.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string label, string value, Action<string>? onChanged,
        bool readOnly = false, InputType inputType = InputType.Text)
    {
        builder.OpenComponent<MudTextField<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Label", label);
        builder.AddComponentParameter(sequence + 2, "InputType", inputType);
        builder.AddComponentParameter(sequence + 3, "Value", value);
        if (onChanged != null)
            builder.AddComponentParameter(sequence + 4, "ValueChanged", EventCallback.Factory.Create<string>(this, onChanged));
        builder.AddComponentParameter(sequence + 5, "ReadOnly", readOnly);
        builder.AddComponentParameter(sequence + 6, "Disabled", _busy);
        builder.AddComponentParameter(sequence + 7, "Variant", Variant.Outlined);
        builder.AddComponentParameter(sequence + 8, "Margin", Margin.Dense);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a plain HTML input. Blazor leaves out the disabled attribute when _busy is false, and
    /// type, autocomplete and list are emitted only when given. The marginClass is concatenated
    /// straight onto InputClass.
    /// </summary>
    private void AddInput(RenderTreeBuilder builder, int sequence, string value, EventCallback<ChangeEventArgs> onInput,
        string marginClass, string? type = null, string? autocomplete = null, string? list = null)
    {
        builder.OpenElement(sequence, "input");
        builder.AddAttribute(sequence + 1, "value", value);
        builder.AddAttribute(sequence + 2, "oninput", onInput);
        if (list != null)
            builder.AddAttribute(sequence + 3, "list", list);
        if (type != null)
            builder.AddAttribute(sequence + 4, "type", type);
        builder.AddAttribute(sequence + 5, "disabled", _busy);
        if (autocomplete != null)
            builder.AddAttribute(sequence + 6, "autocomplete", autocomplete);
        builder.AddAttribute(sequence + 7, "class", InputClass + marginClass);
        builder.AddAttribute(sequence + 8, "style", InputStyle);
        builder.CloseElement();
    }

    /// <summary>
    /// Profiles load synchronously, so the first render already has the list and a selected
    /// profile.
    /// </summary>
    protected override void OnInitialized()
    {
        ReloadProfiles();
    }

    /// <summary>
    /// The LocalDB instances load after the first render has started. The list appears once
    /// RefreshLocalDbInstancesAsync requests its re-render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (OperatingSystem.IsWindows())
            await RefreshLocalDbInstancesAsync();
    }

    /// <summary>
    /// Checks installation first and then the running state, stopping at the first failure with a
    /// warning that carries the service's error text. Only a running engine gives the success
    /// message with the version text.
    /// </summary>
    private async Task CheckDockerStatusAsync()
    {
        _busy = true;
        try
        {
            var status = await DockerSetup.GetStatusAsync();
            if (!status.IsInstalled)
            {
                _dockerStatusSeverity = Severity.Warning;
                _dockerStatusMessage = $"Docker not found. {status.ErrorMessage}";
                return;
            }
            if (!status.IsRunning)
            {
                _dockerStatusSeverity = Severity.Warning;
                _dockerStatusMessage = $"Docker installed but not running. {status.ErrorMessage}";
                return;
            }
            _dockerStatusSeverity = Severity.Success;
            _dockerStatusMessage = $"Docker is ready: {status.VersionText}";
        }
        catch (Exception ex)
        {
            _dockerStatusSeverity = Severity.Error;
            _dockerStatusMessage = ex.Message;
        }
        finally
        {
            _busy = false;
            // Runs on every path, including the early returns and the catch, so the cleared busy
            // flag and the new message always reach the screen.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// The selection change also refreshes catalog suggestions, because the new profile may point
    /// at a different server.
    /// </summary>
    private async Task OnSelectedProfileChangedAsync(string profile)
    {
        _selectedProfile = profile;
        await RefreshCatalogSuggestionsForCurrentDataSourceAsync();
    }

    /// <summary>
    /// Writes the typed server into the selected buffer before the debounced lookup reads it
    /// through ActiveDs.
    /// </summary>
    private async Task OnDataSourceInputAsync(ChangeEventArgs e)
    {
        ActiveDs = e.Value?.ToString() ?? "";
        await RefreshCatalogSuggestionsForCurrentDataSourceAsync();
    }

    /// <summary>
    /// Debounces the catalog lookup. Each call cancels the previous token and waits 220 ms, so
    /// typing three characters 100 ms apart queries only once, 220 ms after the last keystroke.
    /// Cancellation during the query itself is handled inside LoadCatalogSuggestionsAsync's own
    /// catch, so only cancellation during the delay ends up here.
    /// </summary>
    private async Task RefreshCatalogSuggestionsForCurrentDataSourceAsync()
    {
        _catalogDebounceCts?.Cancel();
        _catalogDebounceCts?.Dispose();
        _catalogDebounceCts = new CancellationTokenSource();
        var token = _catalogDebounceCts.Token;

        try
        {
            await Task.Delay(220, token);
            await LoadCatalogSuggestionsAsync(token);
        }
        catch (OperationCanceledException)
        {
            // ignore: newer input superseded this request
        }
    }

    /// <summary>
    /// Clears earlier results first, so switching to a non-LocalDB server drops stale suggestions.
    /// It then lists user databases on the selected server through its master database.
    /// </summary>
    private async Task LoadCatalogSuggestionsAsync(CancellationToken cancellationToken = default)
    {
        _catalogSuggestions.Clear();
        _catalogHint = "";

        if (!IsLocalDbDataSource)
            return;

        try
        {
            // Uses the profile's server and credentials but always connects to master, so the
            // lookup works before any catalog has been chosen.
            var masterCs = BuildMasterConnectionStringForCatalogLookup();
            await using var conn = new SqlConnection(masterCs);
            await 
            conn.OpenAsync(cancellationToken);
            // A database_id greater than 4 skips SQL Server's four system databases (master,
            // tempdb, model, msdb). The names come back sorted.
            await using var cmd = new SqlCommand(
                "SELECT [name] FROM sys.databases WHERE database_id > 4 ORDER BY [name]",
                conn);
            await 
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await 
                reader.ReadAsync(cancellationToken))
            {
                // Blank names are skipped, so they never show up as empty datalist options.
                var name = reader.GetString(0);
                if (!string.IsNullOrWhiteSpace(name))
                    _catalogSuggestions.Add(name);
            }

            // For example, three user databases give "Suggested from LocalDB: 3 database(s).".
            _catalogHint = _catalogSuggestions.Count > 0
                ? $"Suggested from LocalDB: {_catalogSuggestions.Count} database(s)."
                : "No databases found in this LocalDB instance.";
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation during the query, is reported as the hint text
            // rather than thrown to the caller.
            _catalogHint = $"Could not load LocalDB databases: {ex.Message}";
        }
    }

    /// <summary>
    /// Follows BuildConnectionString's authentication rule, but the catalog is fixed to master and
    /// a blank server is not rejected here. The caller only gets here for LocalDB data sources,
    /// which are non-blank.
    /// </summary>
    private string BuildMasterConnectionStringForCatalogLookup()
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = ActiveDs.Trim(),
            InitialCatalog = "master",
            TrustServerCertificate = ActiveTrust
        };

        // No user id means integrated security, for example Windows authentication against a
        // LocalDB instance. Otherwise SQL authentication is used with the trimmed user id and the
        // password as typed.
        if (string.IsNullOrWhiteSpace(ActiveUid?.Trim()))
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.IntegratedSecurity = false;
            builder.UserID = ActiveUid.Trim();
            builder.Password = ActivePwd ?? "";
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Tries a silent install first. If that fails, it opens the install page and shows the
    /// combined output in a warning. Thrown exceptions become an error message.
    /// </summary>
    private async Task InstallDockerAsync()
    {
        _busy = true;
        try
        {
            var result = await DockerSetup.TryInstallDockerSilentlyAsync();
            if (result.Success)
            {
                _dockerStatusSeverity = Severity.Success;
                _dockerStatusMessage = "Docker installation started/completed silently. Please open Docker Desktop once after install.";
            }
            else
            {
                await DockerSetup.OpenDockerInstallPageAsync();
                _dockerStatusSeverity = Severity.Warning;
                _dockerStatusMessage = $"Silent install failed, opened Docker installer page. {result.CombinedOutput}";
            }
        }
        catch (Exception ex)
        {
            _dockerStatusSeverity = Severity.Error;
            _dockerStatusMessage = ex.Message;
        }
        finally
        {
            _busy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// A successful start only means the launch was requested, so the message tells the user to
    /// check the status again after a few seconds.
    /// </summary>
    private async Task StartDockerAsync()
    {
        _busy = true;
        try
        {
            var result = await DockerSetup.StartDockerDesktopAsync();
            if (!result.Success)
            {
                _dockerStatusSeverity = Severity.Error;
                _dockerStatusMessage = $"Could not start Docker Desktop. {result.CombinedOutput}";
                return;
            }
            _dockerStatusSeverity = Severity.Info;
            _dockerStatusMessage = "Docker Desktop launch requested. Wait a few seconds, then click Check Docker.";
        }
        catch (Exception ex)
        {
            _dockerStatusSeverity = Severity.Error;
            _dockerStatusMessage = ex.Message;
        }
        finally
        {
            _busy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Exceptions from the pull are not caught here. The finally block still clears _busy and
    /// re-renders before they propagate.
    /// </summary>
    private async Task PullDockerImageAsync()
    {
        _busy = true;
        try
        {
            var result = await DockerSetup.PullSqlServerImageAsync("mcr.microsoft.com/mssql/server:2019-latest");
            if (result.Success)
            {
                _dockerStatusSeverity = Severity.Success;
                _dockerStatusMessage = "Pulled image mcr.microsoft.com/mssql/server:2019-latest.";
            }
            else
            {
                _dockerStatusSeverity = Severity.Error;
                // Failed output goes through BuildDockerEngineFriendlyError, so an engine that is
                // not running is reported in plain words.
                _dockerStatusMessage = BuildDockerEngineFriendlyError("Pull failed", result.CombinedOutput);
            }
        }
        finally
        {
            _busy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Creates or starts the container, then prefills a "LocalDocker" profile with matching
    /// connection fields. Those fields are not persisted until the user presses Save.
    /// </summary>
    private async Task RunDockerContainerAsync()
    {
        _busy = true;
        try
        {
            // Progress<T> raises its handler on the context it was created on. Each message
            // replaces the alert text and requests a re-render without awaiting it, because the
            // handler is synchronous.
            var progress = new Progress<string>(msg =>
            {
                _dockerStatusSeverity = Severity.Info;
                _dockerStatusMessage = msg;
                _ = InvokeAsync(StateHasChanged);
            });

            // The application's databases folder is passed to the container setup together with
            // the name, password and port.
            var databasesRoot = DesktopPaths.GetDatabasesFolder();

            var result = await DockerSetup.EnsureSqlDeveloperContainerAsync(
                _dockerContainerName,
                _dockerSaPassword,
                _dockerHostPort,
                databasesRoot,
                progress);

            if (!result.Success)
            {
                _dockerStatusSeverity = Severity.Error;
                _dockerStatusMessage = BuildDockerEngineFriendlyError("Run container failed", result.CombinedOutput);
                return;
            }

            // Only after success: the Docker profile is created if missing and selected, so the
            // Active* setters below write into it.
            EnsureDockerProfileSelected();
            // SQL Server's "host,port" form. With the default port this gives "localhost,1433".
            // The catalog is set to master and the login to sa with the password entered for the
            // container.
            ActiveDs = $"localhost,{_dockerHostPort}";
            ActiveCat = "master";
            ActiveUid = "sa";
            ActivePwd = _dockerSaPassword;
            ActiveTrust = true;

            _dockerStatusSeverity = Severity.Success;
            _dockerStatusMessage =
                $"Container {_dockerContainerName} is running on localhost:{_dockerHostPort}. Connection fields were prefilled.";
        }
        finally
        {
            _busy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Adds a "LocalDocker" profile only if no profile with that name exists in any casing. An
    /// existing "localdocker" is reused and selected with its stored casing, and its fields are
    /// then overwritten by the caller.
    /// </summary>
    private void EnsureDockerProfileSelected()
    {
        if (!_profileNames.Contains("LocalDocker", StringComparer.OrdinalIgnoreCase))
        {
            _fields["LocalDocker"] = new ProfileFields();
            _profileNames.Add("LocalDocker");
        }
        _selectedProfile = _profileNames.FirstOrDefault(p =>
            string.Equals(p, "LocalDocker", StringComparison.OrdinalIgnoreCase))
            ?? "LocalDocker";
    }

    /// <summary>
    /// Reloads and sorts the instance list, keeps the current selection if it still exists
    /// (otherwise takes the first instance), then loads that instance's databases. Errors from
    /// either step become the status message.
    /// </summary>
    private async Task RefreshLocalDbInstancesAsync()
    {
        _busy = true;
        try
        {
            var instances = await SqlLocalDb.ListInstancesAsync();
            _localDbInstances.Clear();
            _localDbInstances.AddRange(instances.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase));

            // With no instances, the selection is cleared and a warning is shown. The method
            // returns before the database reload.
            if (_localDbInstances.Count == 0)
            {
                _selectedLocalDbInstance = null;
                _localDbStatusSeverity = Severity.Warning;
                _localDbStatusMessage = "No LocalDB instances found. Install SQL Server Express LocalDB first.";
                return;
            }

            // For example, if "v11.0" was selected and is no longer listed, the first instance in
            // sorted order is selected instead.
            if (string.IsNullOrWhiteSpace(_selectedLocalDbInstance) ||
                !_localDbInstances.Any(x => string.Equals(x.Name, _selectedLocalDbInstance, StringComparison.OrdinalIgnoreCase)))
            {
                _selectedLocalDbInstance = _localDbInstances[0].Name;
            }

            await RefreshSelectedLocalDbDatabasesAsync();
            _localDbStatusSeverity = Severity.Info;
            _localDbStatusMessage = $"Found {_localDbInstances.Count} LocalDB instance(s).";
        }
        catch (Exception ex)
        {
            _localDbStatusSeverity = Severity.Error;
            _localDbStatusMessage = ex.Message;
        }
        finally
        {
            _busy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Reports the start result and then refreshes the instance list in finally, so the running or
    /// stopped labels update. The refresh sets _busy again and re-renders.
    /// </summary>
    private async Task StartLocalDbInstanceAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedLocalDbInstance))
            return;

        _busy = true;
        try
        {
            var result = await SqlLocalDb.StartInstanceAsync(_selectedLocalDbInstance);
            _localDbStatusSeverity = result.Success ? Severity.Success : Severity.Error;
            _localDbStatusMessage = result.Success
                ? $"Started LocalDB instance '{_selectedLocalDbInstance}'."
                : $"Start failed: {result.CombinedOutput}";
        }
        finally
        {
            _busy = false;
            await RefreshLocalDbInstancesAsync();
        }
    }

    /// <summary>
    /// Mirrors StartLocalDbInstanceAsync for stopping, including the refresh in finally.
    /// </summary>
    private async Task StopLocalDbInstanceAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedLocalDbInstance))
            return;

        _busy = true;
        try
        {
            var result = await SqlLocalDb.StopInstanceAsync(_selectedLocalDbInstance);
            _localDbStatusSeverity = result.Success ? Severity.Success : Severity.Error;
            _localDbStatusMessage = result.Success
                ? $"Stopped LocalDB instance '{_selectedLocalDbInstance}'."
                : $"Stop failed: {result.CombinedOutput}";
        }
        finally
        {
            _busy = false;
            await RefreshLocalDbInstancesAsync();
        }
    }

    /// <summary>
    /// Opens the MAUI file picker. Cancelling returns null and changes nothing. A picked file sets
    /// the path, and fills the database name only when it is blank: "C:\Data\Sales.mdf" gives
    /// "Sales". Picker errors appear in the LocalDB alert.
    /// </summary>
    private async Task PickLocalDbMdfAsync()
    {
        try
        {
            var file = await Microsoft.Maui.Storage.FilePicker.Default.PickAsync(new Microsoft.Maui.Storage.PickOptions
            {
                PickerTitle = "Select MDF File"
            });
            if (file == null)
                return;

            _localDbMdfPath = file.FullPath;
            if (string.IsNullOrWhiteSpace(_localDbDatabaseName))
                _localDbDatabaseName = Path.GetFileNameWithoutExtension(_localDbMdfPath) ?? "";
        }
        catch (Exception ex)
        {
            _localDbStatusSeverity = Severity.Error;
            _localDbStatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Repeats the button's three checks, then asks the service to attach the file under the chosen
    /// name. On success the service's standard output is shown as the message. On failure its
    /// combined output is shown.
    /// </summary>
    private async Task AttachLocalDbMdfAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedLocalDbInstance) ||
            string.IsNullOrWhiteSpace(_localDbMdfPath) ||
            string.IsNullOrWhiteSpace(_localDbDatabaseName))
            return;

        _busy = true;
        try
        {
            var result = await SqlLocalDb.AttachMdfAsync(
                _selectedLocalDbInstance,
                _localDbMdfPath,
                _localDbDatabaseName,
                _localDbReplaceIfExists);

            _localDbStatusSeverity = result.Success ? Severity.Success : Severity.Error;
            _localDbStatusMessage = result.Success
                ? result.StdOut
                : $"Attach MDF failed: {result.CombinedOutput}";
        }
        finally
        {
            _busy = false;
            // The database chips are reloaded whether or not the attach worked, so they show the
            // instance's actual contents.
            await RefreshSelectedLocalDbDatabasesAsync();
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Reloads the chips for the newly selected instance and re-renders explicitly.
    /// </summary>
    private async Task OnSelectedLocalDbInstanceChangedAsync(string instance)
    {
        _selectedLocalDbInstance = instance;
        await RefreshSelectedLocalDbDatabasesAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clears first, so with no instance selected the box falls back to its "Select an instance"
    /// text instead of showing old names.
    /// </summary>
    private async Task RefreshSelectedLocalDbDatabasesAsync()
    {
        _instanceDatabases.Clear();
        if (string.IsNullOrWhiteSpace(_selectedLocalDbInstance))
            return;

        var databases = await SqlLocalDb.ListDatabasesAsync(_selectedLocalDbInstance);
        _instanceDatabases.AddRange(databases);
    }

    /// <summary>
    /// Turns two recognisable Docker failures into short advice and otherwise passes the raw output
    /// through after the prefix. For example, prefix "Pull failed" with output containing "Cannot
    /// connect to the Docker daemon" gives "Pull failed: Docker daemon is not reachable. Start
    /// Docker Desktop and retry.". Null output becomes an empty string.
    /// </summary>
    private static string BuildDockerEngineFriendlyError(string prefix, string raw)
    {
        var text = raw ?? string.Empty;
        if (text.Contains("dockerDesktopLinuxEngine", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("open //./pipe/dockerDesktopLinuxEngine", StringComparison.OrdinalIgnoreCase))
        {
            return $"{prefix}: Docker Desktop is installed but not running yet. Start Docker Desktop, wait until status shows \"Engine running\", then retry.";
        }
        if (text.Contains("Cannot connect to the Docker daemon", StringComparison.OrdinalIgnoreCase))
        {
            return $"{prefix}: Docker daemon is not reachable. Start Docker Desktop and retry.";
        }
        return $"{prefix}: {text}";
    }

    /// <summary>
    /// Merges persisted and in-memory profiles: persisted names come first, then names that exist
    /// only in _fields. Profiles with a stored connection string get their buffers reloaded from
    /// it, which drops unsaved edits to them. Unsaved profiles keep their buffers, or get an empty
    /// one. The selection is kept if it still exists, and otherwise moves to the first profile or
    /// null.
    /// </summary>
    private void ReloadProfiles()
    {
        _profileNames = DesktopSettings.GetSavedProfileNames().ToList();
        _activeProfileName = DesktopSettings.GetActiveMauiProfileName();
        // This keeps connections that were added in this session but never saved in the list after
        // a save reloads the profiles.
        foreach (var name in _fields.Keys)
            if (!_profileNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                _profileNames.Add(name);

        foreach (var name in _profileNames)
        {
            if (!string.IsNullOrWhiteSpace(DesktopSettings.GetProfileConnectionString(name)))
                _fields[name] = LoadFromConfig(name);
            else if (!_fields.ContainsKey(name))
                _fields[name] = LoadFromConfig(name);
        }

        // A selection that no longer exists, or no selection at all, falls back to the first name.
        // An empty list leaves it null, which shows the empty-state panel.
        if (_selectedProfile == null ||
            !_profileNames.Contains(_selectedProfile, StringComparer.OrdinalIgnoreCase))
            _selectedProfile = _profileNames.FirstOrDefault();
    }

    /// <summary>
    /// Returns the buffer for a name, creating and storing an empty one on first access. Callers
    /// can therefore write through it without checking first.
    /// </summary>
    private ProfileFields GetFields(string profile)
    {
        if (!_fields.TryGetValue(profile, out var f))
        {
            f = new ProfileFields();
            _fields[profile] = f;
        }
        return f;
    }

    /// <summary>
    /// Parses the stored connection string into a fresh buffer. With integrated security, the user
    /// id and password are blanked, so BuildConnectionString rebuilds an integrated-security string
    /// from the buffer. A missing string, or one the builder cannot parse, yields empty fields.
    /// </summary>
    private ProfileFields LoadFromConfig(string profile)
    {
        var f = new ProfileFields();
        var cs = DesktopSettings.GetProfileConnectionString(profile);
        if (string.IsNullOrWhiteSpace(cs)) return f;
        try
        {
            var b = new SqlConnectionStringBuilder(cs);
            f.DataSource      = b.DataSource;
            f.InitialCatalog  = b.InitialCatalog;
            f.UserId          = b.IntegratedSecurity ? "" : b.UserID ?? "";
            f.Password        = b.IntegratedSecurity ? "" : b.Password ?? "";
            f.TrustCert       = b.TrustServerCertificate;
        }
        catch { }
        return f;
    }

    /// <summary>
    /// A profile counts as saved if a connection string is stored, or if its in-memory buffer has
    /// both server and catalog. A filled but unsaved profile therefore already shows the saved icon
    /// and the switch actions.
    /// </summary>
    private bool IsProfileSaved(string profile)
    {
        if (!string.IsNullOrWhiteSpace(DesktopSettings.GetProfileConnectionString(profile)))
            return true;
        return _fields.TryGetValue(profile, out var f) &&
               !string.IsNullOrWhiteSpace(f.DataSource) &&
               !string.IsNullOrWhiteSpace(f.InitialCatalog);
    }

    private bool IsActiveProfile(string profile)
    {
        return !string.IsNullOrWhiteSpace(_activeProfileName) &&
               string.Equals(_activeProfileName, profile, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Short "server/catalog" line under each list entry. A stored string takes precedence over the
    /// buffer. For example "localhost,1433" and "master" give "localhost,1433/master", a server
    /// containing "(localdb)" with catalog "Sales" gives "(local)/Sales", and an unparsable stored
    /// string gives "(invalid)".
    /// </summary>
    private string GetProfileSummary(string profile)
    {
        var cs = DesktopSettings.GetProfileConnectionString(profile);
        if (!string.IsNullOrWhiteSpace(cs))
        {
            try
            {
                var b = new SqlConnectionStringBuilder(cs);
                return b.DataSource != null && b.DataSource.Contains("(localdb)")
                    ? $"(local)/{b.InitialCatalog}"
                    : $"{b.DataSource}/{b.InitialCatalog}";
            }
            catch
            {
                return "(invalid)";
            }
        }
        if (_fields.TryGetValue(profile, out var f) &&
            !string.IsNullOrWhiteSpace(f.DataSource) &&
            !string.IsNullOrWhiteSpace(f.InitialCatalog))
        {
            return f.DataSource.Contains("(localdb)")
                ? $"(local)/{f.InitialCatalog}"
                : $"{f.DataSource}/{f.InitialCatalog}";
        }
        // An empty summary is shown only for profiles that IsProfileSaved rejects, and those
        // render "Not configured" instead.
        return "";
    }

    /// <summary>
    /// Prompts for a name, which is trimmed. A blank name gives a warning. A name that already
    /// exists in any casing just selects that profile. A new name gets an empty buffer, is appended
    /// to the list, becomes selected, and the old test message is cleared.
    /// </summary>
    private async Task AddProfileAsync()
    {
        var p = new DialogParameters<InputDialog>
        {
            { x => x.Label, "Connection name" }
        };
        var d = await DialogService.ShowAsync<InputDialog>("Add Connection", p, new DialogOptions
        {
            MaxWidth  = MaxWidth.Small,
            FullWidth = true
        });
        var r = await d.Result;
        // A closed or cancelled dialog leaves everything unchanged.
        if (r == null || r.Canceled) return;
        var name = r.Data?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            Snackbar.Add("Name cannot be empty.", Severity.Warning);
            return;
        }
        if (_profileNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            _selectedProfile = name;
            return;
        }
        _fields[name] = new ProfileFields();
        _profileNames.Add(name);
        _selectedProfile = name;
        _testMessage     = "";
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// After confirmation, removes the stored settings and the buffer, removes the list entry found
    /// without regard to case, and moves the selection to the first remaining profile if the
    /// removed one was selected.
    /// </summary>
    private async Task RemoveProfileAsync(string profile)
    {
        var ok = await DialogService.ShowMessageBoxAsync(
            "Remove Connection",
            $"Remove \"{profile}\" and its saved configuration?",
            yesText: "Remove", cancelText: "Cancel");
        if (ok != true) return;

        DesktopSettings.RemoveMauiProfile(profile);
        _fields.Remove(profile);
        var idx = _profileNames.FindIndex(p =>
            string.Equals(p, profile, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0) _profileNames.RemoveAt(idx);
        if (_selectedProfile != null &&
            string.Equals(_selectedProfile, profile, StringComparison.OrdinalIgnoreCase))
            _selectedProfile = _profileNames.FirstOrDefault();
        // If the removed profile was the default, the default name is read back from settings
        // rather than assumed to be empty.
        if (string.Equals(_activeProfileName, profile, StringComparison.OrdinalIgnoreCase))
            _activeProfileName = DesktopSettings.GetActiveMauiProfileName();
        _testMessage = "";
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// DesktopSettings refuses profiles it cannot make default, and the warning then asks the user
    /// to save first. Only on acceptance is the local default name updated, which moves the chip
    /// and the star.
    /// </summary>
    private async Task SetDefaultProfileAsync(string profile)
    {
        if (string.IsNullOrWhiteSpace(profile))
            return;

        if (!DesktopSettings.SetActiveMauiProfile(profile))
        {
            Snackbar.Add("Cannot set default profile. Save this connection first.", Severity.Warning);
            return;
        }

        _activeProfileName = profile;
        Snackbar.Add($"{profile} is now default profile.", Severity.Success);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Renames the selected profile in place. The name is trimmed, blank names and duplicates are
    /// refused, the buffer is copied, any stored connection string is saved under the new name
    /// before the old entry is removed, and the list slot is replaced so the position is kept.
    /// </summary>
    private async Task RenameSelectedProfileAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedProfile))
            return;

        var current = _selectedProfile.Trim();
        var p = new DialogParameters<InputDialog>
        {
            { x => x.Label, "Connection name" },
            { x => x.InitialValue, current }
        };
        var d = await DialogService.ShowAsync<InputDialog>("Rename Connection", p, new DialogOptions
        {
            MaxWidth = MaxWidth.Small,
            FullWidth = true
        });
        var r = await d.Result;
        if (r == null || r.Canceled) return;

        var renamed = r.Data?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(renamed))
        {
            Snackbar.Add("Name cannot be empty.", Severity.Warning);
            return;
        }
        // A rename that differs only in case, such as "prod" to "Prod", is ignored, because every
        // lookup here treats those names as the same.
        if (string.Equals(current, renamed, StringComparison.OrdinalIgnoreCase))
            return;
        if (_profileNames.Any(name => string.Equals(name, renamed, StringComparison.OrdinalIgnoreCase)))
        {
            Snackbar.Add("Connection name already exists.", Severity.Warning);
            return;
        }

        // The fields are copied into a new object before the old key is removed, so the new entry
        // does not depend on the removed one.
        var oldFields = GetFields(current);
        var newFields = new ProfileFields
        {
            DataSource = oldFields.DataSource,
            InitialCatalog = oldFields.InitialCatalog,
            UserId = oldFields.UserId,
            Password = oldFields.Password,
            TrustCert = oldFields.TrustCert
        };

        // The stored string has to be read under the old name before RemoveMauiProfile deletes it.
        // An unsaved profile has no stored string and is renamed only in memory.
        var cs = DesktopSettings.GetProfileConnectionString(current);
        if (!string.IsNullOrWhiteSpace(cs))
        {
            DesktopSettings.SaveMauiDatabaseSetup(renamed, cs);
        }

        DesktopSettings.RemoveMauiProfile(current);
        _fields.Remove(current);
        _fields[renamed] = newFields;

        var idx = _profileNames.FindIndex(name => string.Equals(name, current, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0)
            _profileNames[idx] = renamed;
        _selectedProfile = renamed;

        Snackbar.Add("Connection renamed.", Severity.Success);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Builds the connection string from a buffer. A blank server or catalog after trimming returns
    /// an empty string. A blank user id selects integrated security. Otherwise SQL authentication
    /// is used with the trimmed user id and the password as entered. For example "localhost,1433",
    /// "master" and "sa" produce a SQL-login string for that server and database.
    /// </summary>
    private string BuildConnectionString(ProfileFields f)
    {
        var ds  = f.DataSource.Trim();
        var cat = f.InitialCatalog.Trim();
        if (string.IsNullOrWhiteSpace(ds) || string.IsNullOrWhiteSpace(cat))
            return "";

        var b = new SqlConnectionStringBuilder
        {
            DataSource            = ds,
            InitialCatalog        = cat,
            TrustServerCertificate = f.TrustCert
        };
        if (string.IsNullOrWhiteSpace(f.UserId?.Trim()))
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.IntegratedSecurity = false;
            b.UserID             = f.UserId.Trim();
            b.Password           = f.Password ?? "";
        }
        return b.ConnectionString;
    }

    /// <summary>
    /// Tests the selected profile's current buffer, including unsaved edits, with an 8 second
    /// timeout, and shows the success or failure message.
    /// </summary>
    private async Task TestSelectedAsync()
    {
        if (_selectedProfile == null) return;
        _savingSelectedConnection = true;
        _testMessage = "";
        try
        {
            var cs = BuildConnectionString(GetFields(_selectedProfile));
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var (ok, msg) = await DesktopSettings.TestConnectionAsync(cs, timeoutCts.Token);
            _testSeverity = ok ? Severity.Success : Severity.Error;
            _testMessage  = msg;
        }
        finally
        {
            _savingSelectedConnection = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Saves only after a successful test with the same 8 second timeout. Storing runs on a worker
    /// thread, and ReloadProfiles afterwards refreshes the list and replaces the buffer with the
    /// parsed stored string.
    /// </summary>
    private async Task SaveSelectedAsync()
    {
        if (_selectedProfile == null) return;
        _savingSelectedConnection = true;
        _testMessage = "";
        try
        {
            // The profile name is captured before the awaits, so a selection change during the
            // test cannot redirect the save to another profile.
            var profile = _selectedProfile;
            var f  = GetFields(profile);
            var cs = BuildConnectionString(f);
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var (ok, msg) = await DesktopSettings.TestConnectionAsync(cs, timeoutCts.Token);
            if (!ok)
            {
                _testSeverity = Severity.Error;
                _testMessage  = msg;
                Snackbar.Add(L["DesktopSetupSaveFailed"], Severity.Error);
                return;
            }

            try
            {
                await Task.Run(() => DesktopSettings.SaveMauiDatabaseSetup(profile, cs));
            }
            catch (Exception ex)
            {
                _testSeverity = Severity.Error;
                _testMessage  = ex.Message;
                // The localized format receives the generic failure text and the exception message
                // as its two arguments.
                Snackbar.Add(L["DesktopSetup_SaveFailedWithException", L["DesktopSetupSaveFailed"], ex.Message], Severity.Error);
                return;
            }

            ReloadProfiles();
            Snackbar.Add($"{profile} saved", Severity.Success);
        }
        finally
        {
            _savingSelectedConnection = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Takes the stored connection string, or builds one from the in-memory buffer if none is
    /// stored. It then merges this profile's server and catalog into the current user's claims
    /// under an id derived from the profile name, swaps the principal in, and goes to /login.
    /// </summary>
    private async Task SwitchToDatabaseAsync(string profile)
    {
        var cs = DesktopSettings.GetProfileConnectionString(profile);
        if (string.IsNullOrWhiteSpace(cs) && _fields.TryGetValue(profile, out var f))
            cs = BuildConnectionString(f);

        // Neither a stored string nor a buffer with server and catalog is available, so there is
        // nothing to switch to.
        if (string.IsNullOrWhiteSpace(cs))
        {
            Snackbar.Add($"{profile} is not configured.", Severity.Warning);
            return;
        }

        try
        {
            var builder = new SqlConnectionStringBuilder(cs);
            var auth = await AuthStateProvider.GetAuthenticationStateAsync();
            // The synthetic id ties the database selection to this profile name, not to a stored
            // database record.
            var syntheticProfileId = MauiProfileAccessibleDatabaseProvider.SyntheticProfileId(profile);
            var merged = SydaraAuthClaims.WithDatabaseSelection(
                auth.User,
                syntheticProfileId,
                builder.DataSource,
                builder.InitialCatalog);
            AuthPrincipalUpdater.ReplacePrincipal(merged);

            Snackbar.Add($"Switched to {profile}: {builder.InitialCatalog}", Severity.Success);
            // Navigates within the running app without a full reload.
            Nav.NavigateTo("/login", forceLoad: false);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to switch: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Navigates to the login page, the same target SwitchToDatabaseAsync uses, without replacing
    /// the history entry.
    /// </summary>
    private void BackToLogin() =>
        Nav.NavigateTo("/login", forceLoad: false, replace: false);

    /// <summary>
    /// Goes to the application root, listed in the header as Dashboard.
    /// </summary>
    private void BackToDashboard() =>
        Nav.NavigateTo("/", forceLoad: false, replace: false);
}
