/*
 * Renders the desktop sign-in card and decides what it shows: a database start-up progress log, a
 * database error with a retry button, or the sign-in form once the database backend is ready.
 * Start-up runs in order: read the app version, map the Error query code to a message, load saved
 * settings and connection profiles, redirect to demo setup if no app database is configured, wait
 * for database readiness, then try to restore a remembered session. Credential and Google sign-in
 * share a _busy guard and both navigate to the post-login path on success. Background callbacks
 * re-render only through SafeStateHasChangedAsync, which checks _disposed, because Dispose can run
 * while readiness work is still pending.
 */
using Sydara.Application.Services.Auth;
using Sydara.Auth;
using Sydara.Desktop;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System.Linq;
using System.Security.Claims;

namespace Sydara.Components.Auth;

public class LoginDesktop : ComponentBase, IDisposable
{
    [Inject] private IHostRuntimeInfoProvider HostRuntimeInfoProvider { get; set; } = default!;
    [Inject] private IAuthPrincipalUpdater AuthPrincipalUpdater { get; set; } = default!;
    [Inject] private IAuthUserRepository AuthUsers { get; set; } = default!;
    [Inject] private IAuthSessionStore AuthSessionStore { get; set; } = default!;
    /// <summary>
    /// Nullable optional services: when these are null, the component still works and falls back to
    /// a plain sign-in page with no readiness check, migration banner or saved profiles.
    /// </summary>
    [Inject] private IDbBackendReadinessService? DbBackendReadiness { get; set; }
    [Inject] private IStartupMigrationStatus? StartupMigrationStatus { get; set; }
    [Inject] private DesktopSettingsService? DesktopSettings { get; set; }
    [Inject] private ILogger<LoginDesktop> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IExternalLoginHandoffService ExternalLoginHandoff { get; set; } = default!;
    [Inject] private ICredentialSignInHandler CredentialSignIn { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// SVG path markup handed to MudButton StartIcon as a raw string; it is passed through as is
    /// and not parsed here.
    /// </summary>
    private const string RefreshIconSvg =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    private const string GoogleIconSvg =
        "<path d=\"M12.545,10.239v3.821h5.445c-0.712,2.315-2.647,3.972-5.445,3.972c-3.332,0-6.033-2.701-6.033-6.032s2.701-6.032,6.033-6.032c1.498,0,2.866,0.549,3.921,1.453l2.814-2.814C17.503,2.988,15.139,2,12.545,2C7.021,2,2.543,6.477,2.543,12s4.478,10,10.002,10c8.396,0,10.249-7.85,9.426-11.748L12.545,10.239z\"/>";

    /// <summary>
    /// Form state bound two-way to MauiUserPassLogin; each changed callback writes straight into
    /// these fields.
    /// </summary>
    string _username = "";
    string _password = "";
    string? _error;
    bool _rememberMe;
    /// <summary>
    /// Set for the whole duration of a sign-in attempt; it disables the profile select and the
    /// Google button, and makes a second submit return at once.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Cleaned, case-insensitively distinct, sorted profile names; the profile select renders only
    /// when this list has at least one entry.
    /// </summary>
    List<string> _mauiProfileNames = new();
    string? _selectedMauiProfile;

    string _appVersion = "";
    /// <summary>
    /// Local copies of the injected services, nulled together if initialization throws so that
    /// later code takes the no-settings path.
    /// </summary>
    IStartupMigrationStatus? _migrationStatus;
    DesktopSettingsService? _desktopSettings;
    /// <summary>
    /// Progress messages from the readiness check, shown in a scrolling console-style box while
    /// _dbChecking is true and cleared before every run.
    /// </summary>
    readonly List<string> _dbLog = new();
    /// <summary>
    /// Cancelled by Dispose and linked with the readiness timeout, so leaving the page stops
    /// EnsureReadyAsync.
    /// </summary>
    readonly CancellationTokenSource _disposeCts = new();
    bool _dbChecking;
    bool _dbReady;
    string? _dbError;
    /// <summary>
    /// Set first in Dispose; every async continuation checks it before touching state or asking for
    /// a render.
    /// </summary>
    bool _disposed;

    [Parameter]
    public string? ReturnUrl { get; set; }

    [Parameter]
    public string? Error { get; set; }

    /// <summary>
    /// Builds the render tree by hand with literal sequence numbers; the renderer diffs by those
    /// numbers, so each must stay fixed and tied to its own source position when the markup is
    /// edited.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-auth-page");
        builder.OpenComponent<MudContainer>(2);
        builder.AddComponentParameter(3, "MaxWidth", MaxWidth.Medium);
        builder.AddComponentParameter(4, "Class", "login-auth-container");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudPaper>(6);
            container.AddComponentParameter(7, "Elevation", 2);
            container.AddComponentParameter(8, "Class", "pa-6 login-auth-card");
            container.AddComponentParameter(9, "ChildContent", (RenderFragment)BuildCardContent);
            container.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Brand row and subtitle always render. Progress and error are exclusive because _dbChecking
    /// is tested first. The form is tested apart, and RunDbReadinessAsync sets _dbReady false while
    /// checking and leaves it false on error, so the form stays hidden in both cases.
    /// </summary>
    private void BuildCardContent(RenderTreeBuilder card)
    {
        card.OpenElement(10, "div");
        card.AddAttribute(11, "class", "login-auth-brand");
        card.AddMarkupContent(12, "<span class=\"login-auth-brand__mark\">A</span>");
        card.AddMarkupContent(13, "<span class=\"login-auth-brand__text\">Sydara</span>");
        // The version span is left out when the host snapshot failed or gave a blank version.
        if (!string.IsNullOrWhiteSpace(_appVersion))
        {
            card.OpenElement(14, "span");
            card.AddAttribute(15, "class", "login-auth-brand__version");
            card.AddContent(16, _appVersion);
            card.CloseElement();
        }
        card.CloseElement();

        card.OpenComponent<MudText>(17);
        card.AddComponentParameter(18, "Typo", Typo.body2);
        card.AddComponentParameter(19, "Class", "login-auth-subtitle mb-4");
        card.AddComponentParameter(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, L["Login_WelcomeSubtitle"].Value)));
        card.CloseComponent();

        if (_dbChecking)
        {
            BuildDbProgress(card);
        }
        else if (_dbError != null)
        {
            BuildDbError(card);
        }

        if (_dbReady)
        {
            BuildLoginForm(card);
        }
    }

    private void BuildDbProgress(RenderTreeBuilder card)
    {
        card.OpenComponent<MudStack>(30);
        card.AddComponentParameter(31, "Spacing", 2);
        card.AddComponentParameter(32, "Class", "mb-4");
        card.AddComponentParameter(33, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudStack>(34);
            stack.AddComponentParameter(35, "Row", true);
            stack.AddComponentParameter(36, "AlignItems", (AlignItems?)AlignItems.Center);
            stack.AddComponentParameter(37, "Spacing", 2);
            stack.AddComponentParameter(38, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudProgressCircular>(39);
                row.AddComponentParameter(40, "Indeterminate", true);
                row.AddComponentParameter(41, "Size", Size.Small);
                row.AddComponentParameter(42, "Color", Color.Primary);
                row.CloseComponent();

                row.OpenComponent<MudText>(43);
                row.AddComponentParameter(44, "Typo", Typo.body2);
                row.AddComponentParameter(45, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(46, "Starting database…")));
                row.CloseComponent();
            }));
            stack.CloseComponent();

            // The log box appears only after the first progress message; until then just the
            // spinner row shows.
            if (_dbLog.Count > 0)
            {
                stack.OpenComponent<MudPaper>(47);
                stack.AddComponentParameter(48, "Class", "pa-3");
                stack.AddComponentParameter(49, "Style", "background:#1e1e1e;border-radius:4px;max-height:120px;overflow-y:auto;");
                stack.AddComponentParameter(50, "ChildContent", (RenderFragment)(log =>
                {
                    // Each message becomes its own block-level caption line; the loop reuses
                    // sequence numbers 51–56 for every item, which the renderer accepts for
                    // repeated content.
                    foreach (var msg in _dbLog)
                    {
                        log.OpenComponent<MudText>(51);
                        log.AddComponentParameter(52, "Typo", Typo.caption);
                        log.AddComponentParameter(53, "Class", "d-block");
                        log.AddComponentParameter(54, "Style", "font-family:monospace;color:#d4d4d4;");
                        log.AddComponentParameter(55, "ChildContent", (RenderFragment)(line => line.AddContent(56, msg)));
                        log.CloseComponent();
                    }
                }));
                stack.CloseComponent();
            }
        }));
        card.CloseComponent();
    }

    private void BuildDbError(RenderTreeBuilder card)
    {
        card.OpenComponent<MudAlert>(60);
        card.AddComponentParameter(61, "Severity", Severity.Error);
        card.AddComponentParameter(62, "Dense", true);
        card.AddComponentParameter(63, "Class", "mb-3");
        card.AddComponentParameter(64, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<MudText>(65);
            alert.AddComponentParameter(66, "Typo", Typo.body2);
            alert.AddComponentParameter(67, "ChildContent", (RenderFragment)(text => text.AddContent(68, _dbError)));
            alert.CloseComponent();

            alert.OpenComponent<MudButton>(69);
            alert.AddComponentParameter(70, "Size", Size.Small);
            alert.AddComponentParameter(71, "Variant", Variant.Text);
            alert.AddComponentParameter(72, "Color", Color.Error);
            alert.AddComponentParameter(73, "StartIcon", RefreshIconSvg);
            // Retry clears the log and error and runs the full readiness check again through
            // RetryDbReadinessAsync.
            alert.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryDbReadinessAsync));
            alert.AddComponentParameter(75, "Class", "mt-1");
            alert.AddComponentParameter(76, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(77, "Retry")));
            alert.CloseComponent();
        }));
        card.CloseComponent();
    }

    private void BuildLoginForm(RenderTreeBuilder card)
    {
        if (_error != null)
        {
            card.OpenComponent<MudAlert>(80);
            card.AddComponentParameter(81, "Severity", Severity.Error);
            card.AddComponentParameter(82, "Class", "mb-4");
            card.AddComponentParameter(83, "Dense", true);
            card.AddComponentParameter(84, "ChildContent", (RenderFragment)(alert => alert.AddContent(85, _error)));
            card.CloseComponent();
        }

        // The migration banner shows only when the status reports errors. Its message list is
        // redrawn on each StatusChanged event through OnMigrationStatusChanged.
        if (_migrationStatus != null && _migrationStatus.HasErrors)
        {
            card.OpenComponent<MudAlert>(86);
            card.AddComponentParameter(87, "Severity", GetMigrationSeverity());
            card.AddComponentParameter(88, "Dense", true);
            card.AddComponentParameter(89, "Class", "mb-3");
            card.AddComponentParameter(90, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(91, _migrationStatus.StatusMessage);
                if (_migrationStatus.HasErrors && _migrationStatus.ErrorMessages.Count > 0)
                {
                    alert.OpenElement(92, "ul");
                    alert.AddAttribute(93, "class", "mt-2 mb-0 pl-4");
                    foreach (string message in _migrationStatus.ErrorMessages)
                    {
                        alert.OpenElement(94, "li");
                        alert.AddContent(95, message);
                        alert.CloseElement();
                    }
                    alert.CloseElement();
                }
            }));
            card.CloseComponent();
        }

        if (_mauiProfileNames.Count > 0)
        {
            // Profile picker: choosing an entry saves it at once as the active profile through
            // OnSelectedProfileChangedAsync, before any sign-in.
            card.OpenComponent<MudSelect<string>>(96);
            card.AddComponentParameter(97, "Label", L["DesktopSetupProfileLabel"].Value);
            card.AddComponentParameter(98, "Value", _selectedMauiProfile);
            card.AddComponentParameter(99, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSelectedProfileChangedAsync));
            card.AddComponentParameter(100, "Disabled", _busy);
            card.AddComponentParameter(101, "Dense", true);
            card.AddComponentParameter(102, "Class", "mb-3");
            card.AddComponentParameter(103, "ChildContent", (RenderFragment)(select =>
            {
                foreach (var profile in _mauiProfileNames)
                {
                    select.OpenComponent<MudSelectItem<string>>(104);
                    select.AddComponentParameter(105, "Value", profile);
                    select.AddComponentParameter(106, "ChildContent", (RenderFragment)(item => item.AddContent(107, profile)));
                    select.CloseComponent();
                }
            }));
            card.CloseComponent();
        }

        // Credential fields are owned by the child component; this component keeps the values and
        // runs SubmitMauiLoginAsync when the child submits.
        card.OpenComponent<MauiUserPassLogin>(108);
        card.AddComponentParameter(109, "Busy", _busy);
        card.AddComponentParameter(110, "OnSubmit", EventCallback.Factory.Create(this, SubmitMauiLoginAsync));
        card.AddComponentParameter(111, "Username", _username);
        card.AddComponentParameter(112, "UsernameChanged", EventCallback.Factory.Create<string>(this, value => _username = value));
        card.AddComponentParameter(113, "Password", _password);
        card.AddComponentParameter(114, "PasswordChanged", EventCallback.Factory.Create<string>(this, value => _password = value));
        card.AddComponentParameter(115, "RememberMe", _rememberMe);
        card.AddComponentParameter(116, "RememberMeChanged", EventCallback.Factory.Create<bool>(this, value => _rememberMe = value));
        card.CloseComponent();

        card.OpenComponent<MudDivider>(117);
        card.AddComponentParameter(118, "Class", "my-4");
        card.CloseComponent();

        card.OpenComponent<MudButton>(119);
        card.AddComponentParameter(120, "Variant", Variant.Outlined);
        card.AddComponentParameter(121, "Color", Color.Default);
        card.AddComponentParameter(122, "FullWidth", true);
        card.AddComponentParameter(123, "Disabled", _busy);
        card.AddComponentParameter(124, "StartIcon", GoogleIconSvg);
        card.AddComponentParameter(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitMauiGoogleLoginAsync));
        card.AddComponentParameter(126, "ChildContent", (RenderFragment)(text => text.AddContent(127, L["Login_Button_ContinueWithGoogle"].Value)));
        card.CloseComponent();

        card.OpenComponent<MudText>(128);
        card.AddComponentParameter(129, "Typo", Typo.caption);
        card.AddComponentParameter(130, "Color", Color.Secondary);
        card.AddComponentParameter(131, "Class", "mt-2");
        card.AddComponentParameter(132, "ChildContent", (RenderFragment)(text => text.AddContent(133, L["Login_GoogleDesktopHint"].Value)));
        card.CloseComponent();

        card.OpenComponent<MudLink>(134);
        card.AddComponentParameter(135, "Href", "/desktop/setup");
        card.AddComponentParameter(136, "Class", "d-block mt-4");
        card.AddComponentParameter(137, "Typo", Typo.body2);
        card.AddComponentParameter(138, "Color", Color.Primary);
        card.AddComponentParameter(139, "ChildContent", (RenderFragment)(text => text.AddContent(140, L["LoginDatabaseSetupLink"].Value)));
        card.CloseComponent();
    }

    /// <summary>
    /// Blazor calls this once before the first render completes; the navigation and readiness steps
    /// below run in this order each time the page is created.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A failed version lookup is not fatal; the brand row simply omits the version.
        try
        {
            var snapshot = await HostRuntimeInfoProvider.GetSnapshotAsync();
            _appVersion = snapshot.AppVersion;
        }
        catch
        {
            _appVersion = "";
        }

        // Example: Error "credentials" shows the invalid-credentials message, while Error null or
        // "other" leaves _error null and shows no alert.
        _error = Error switch
        {
            "credentials" => L["Login_Error_InvalidCredentials"].Value,
            "missing" => L["Login_Error_MissingCredentials"].Value,
            "invalid" => L["Login_Error_InvalidSecurityToken"].Value,
            "noemail" => L["Login_Error_GoogleNoEmail"].Value,
            "notprovisioned" => L["Login_Error_GoogleNotProvisioned"].Value,
            _ => null
        };

        try
        {
            // Reading injected services can throw ObjectDisposedException if the scope is already
            // torn down; that case returns at once without setting up anything more.
            _desktopSettings = DesktopSettings;
            _migrationStatus = StartupMigrationStatus;
            if (_migrationStatus != null)
            {
                _migrationStatus.StatusChanged += OnMigrationStatusChanged;
            }

            if (_desktopSettings != null)
            {
                _rememberMe = _desktopSettings.GetRememberDesktopLoginEnabled();
                // Blank names are dropped, duplicates removed ignoring case (the first spelling
                // wins), then sorted. Example: ["b", " ", "B", "a"] becomes ["a", "b"].
                _mauiProfileNames = _desktopSettings.GetSavedProfileNames()
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Any other failure falls back to plain login: no migration banner, no profile picker,
            // no remembered login.
            Logger.LogWarning(ex, "LoginDesktop: initialization failed; continuing with basic desktop login.");
            _migrationStatus = null;
            _desktopSettings = null;
            _mauiProfileNames = new List<string>();
        }

        _selectedMauiProfile = ResolveInitialMauiProfileSelection(_mauiProfileNames);

        // An unconfigured app database sends the user to demo setup before any readiness check or
        // restore attempt runs.
        if (_desktopSettings != null && !_desktopSettings.IsAppDbConfigured())
        {
            Nav.NavigateTo("/desktop/demo-setup", forceLoad: false);
            return;
        }

        await RunDbReadinessAsync();
        // Dispose may have run during the readiness wait; continuing could navigate from a page
        // that is gone.
        if (_disposed)
        {
            return;
        }

        // Restore is tried only after the database is ready, since it queries sessions and users;
        // on success the user skips the form.
        if (_dbReady && await TryAutoRestoreRememberedLoginAsync())
        {
            Nav.NavigateTo(LoginRedirect.GetPostLoginPath(ReturnUrl), forceLoad: false);
        }
    }

    /// <summary>
    /// Runs the backend start-up check and drives _dbChecking, _dbReady, _dbError and _dbLog. With
    /// no readiness service, or mode None, it marks the database ready without any check or render.
    /// </summary>
    private async Task RunDbReadinessAsync()
    {
        if (_disposed)
        {
            return;
        }

        IDbBackendReadinessService? readiness;
        try
        {
            readiness = DbBackendReadiness;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        if (readiness == null || readiness.DetectMode() == DbBackendMode.None)
        {
            _dbReady = true;
            return;
        }

        // State is reset and a render is requested before the wait, so the spinner shows at once
        // instead of after EnsureReadyAsync returns.
        _dbChecking = true;
        _dbReady = false;
        _dbError = null;
        _dbLog.Clear();
        await SafeStateHasChangedAsync();

        // Progress<T> raises its handler through the context captured here, and
        // SafeStateHasChangedAsync still sends the render through InvokeAsync. The render task is
        // discarded so reporting never blocks the backend.
        var reporter = new Progress<string>(msg =>
        {
            if (_disposed)
            {
                return;
            }

            _dbLog.Add(msg);
            _ = SafeStateHasChangedAsync();
        });

        try
        {
            // Three-minute cap. A timeout is not matched by the first catch filter below, because
            // neither disposal flag is set, so it falls to the general catch and shows the
            // cancellation message as _dbError.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, _disposeCts.Token);

            await readiness.EnsureReadyAsync(reporter, linkedCts.Token);
            if (_disposed)
            {
                return;
            }

            _dbReady = true;
        }
        catch (OperationCanceledException) when (_disposed || _disposeCts.IsCancellationRequested)
        {
            // Shutdown in progress; do not update UI state.
        }
        catch (ObjectDisposedException)
        {
            // Shutdown in progress; do not update UI state.
        }
        catch (Exception ex)
        {
            // On failure _dbReady stays false, so the form stays hidden and the error alert with
            // Retry is shown.
            if (_disposed)
            {
                return;
            }

            Logger.LogWarning(ex, "DB backend readiness check failed.");
            _dbError = ex.Message;
        }
        finally
        {
            // Ends the spinner on every path except disposal, including success, failure and
            // timeout.
            if (!_disposed)
            {
                _dbChecking = false;
                await SafeStateHasChangedAsync();
            }
        }
    }

    /// <summary>
    /// Clears log and error first so a failed run's alert goes away even before RunDbReadinessAsync
    /// resets its own state.
    /// </summary>
    private Task RetryDbReadinessAsync()
    {
        _dbLog.Clear();
        _dbError = null;
        return RunDbReadinessAsync();
    }

    /// <summary>
    /// Credential sign-in. The _busy check and set happen before the first await, so a second click
    /// during the attempt is ignored. EventCallback renders again once the task ends, so _error and
    /// _busy appear without an explicit StateHasChanged.
    /// </summary>
    private async Task SubmitMauiLoginAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        _error = null;

        try
        {
            // The selected profile is saved before signing in, so it stays active even if the
            // sign-in fails.
            PersistSelectedMauiProfile();
            var result = await CredentialSignIn.SignInAsync(_username, _password, _rememberMe);
            if (!result.Success)
            {
                // Failure kinds map to localized messages; any kind not listed gets the generic
                // sign-in-failed text.
                _error = result.Failure switch
                {
                    CredentialSignInFailureKind.MissingCredentials => L["Login_Error_MissingCredentials"],
                    CredentialSignInFailureKind.InvalidCredentials => L["Login_Error_InvalidCredentials"],
                    _ => L["Login_Error_SignInFailed"]
                };
                return;
            }

            Nav.NavigateTo(LoginRedirect.GetPostLoginPath(ReturnUrl), forceLoad: false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "MAUI login failed.");
            // Thrown errors are logged and shown with the exception message inserted into the
            // localized template.
            _error = L["Login_Error_SignInFailedWithDetail", ex.Message];
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Google sign-in through the external handoff service, with the same busy guard and profile
    /// saving as the credential path.
    /// </summary>
    private async Task SubmitMauiGoogleLoginAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        _error = null;

        try
        {
            PersistSelectedMauiProfile();
            var result = await ExternalLoginHandoff.SignInWithGoogleAsync();
            if (!result.Success)
            {
                // A handoff error text is shown as given; only a null error falls back to the
                // localized generic message.
                _error = result.Error ?? L["Login_Error_GoogleSignInFailed"];
                return;
            }

            // A non-blank redirect from the handoff wins over the ReturnUrl-based path.
            var redirect = !string.IsNullOrWhiteSpace(result.RedirectUrl)
                ? result.RedirectUrl!
                : LoginRedirect.GetPostLoginPath(ReturnUrl);
            Nav.NavigateTo(redirect, forceLoad: false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "MAUI Google handoff sign-in failed.");
            _error = L["Login_Error_GoogleSignInFailedWithDetail", ex.Message];
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Called only when HasErrors is true, so in practice it gives Info while migration is still
    /// running and Warning once it has completed.
    /// </summary>
    private Severity GetMigrationSeverity()
    {
        if (_migrationStatus == null)
        {
            return Severity.Info;
        }

        if (!_migrationStatus.IsCompleted)
        {
            return Severity.Info;
        }

        return _migrationStatus.HasErrors ? Severity.Warning : Severity.Success;
    }

    /// <summary>
    /// Raised by the migration status service, possibly off the render thread; the render is queued
    /// through the guarded helper and not awaited.
    /// </summary>
    private void OnMigrationStatusChanged()
    {
        _ = SafeStateHasChangedAsync();
    }

    /// <summary>
    /// Picks the saved active profile when it matches a listed name ignoring case, and otherwise
    /// the first name. It returns the active name in its stored spelling: with list ["Alpha",
    /// "beta"] and active "BETA" it returns "BETA".
    /// </summary>
    private string? ResolveInitialMauiProfileSelection(IReadOnlyList<string> profileNames)
    {
        if (profileNames.Count == 0)
        {
            return null;
        }

        if (_desktopSettings == null)
        {
            return profileNames[0];
        }

        var active = _desktopSettings.GetActiveMauiProfileName();
        if (!string.IsNullOrWhiteSpace(active) &&
            profileNames.Any(x => string.Equals(x, active, StringComparison.OrdinalIgnoreCase)))
        {
            return active;
        }

        return profileNames[0];
    }

    /// <summary>
    /// No-op without settings or with a blank selection, so clearing the picker never overwrites
    /// the stored active profile.
    /// </summary>
    private void PersistSelectedMauiProfile()
    {
        if (_desktopSettings == null || string.IsNullOrWhiteSpace(_selectedMauiProfile))
        {
            return;
        }

        _desktopSettings.SetActiveMauiProfile(_selectedMauiProfile);
    }

    private Task OnSelectedProfileChangedAsync(string? value)
    {
        _selectedMauiProfile = value;
        PersistSelectedMauiProfile();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Restores the signed-in principal from the desktop-stored remember-me session. Returns false
    /// (and clears the stored session) when the server-side session is no longer active or the user
    /// is not found, so the login page is shown instead.
    /// </summary>
    private async Task<bool> TryAutoRestoreRememberedLoginAsync()
    {
        // Needs both a remembered username and session id from desktop settings; without them the
        // normal form is shown.
        if (_desktopSettings == null ||
            !_desktopSettings.TryGetRememberedDesktopLogin(out var username, out var sessionId))
        {
            return false;
        }

        try
        {
            if (_disposed)
            {
                return false;
            }

            // The stored session must still be active on the server; a stale one is cleared so the
            // next visit does not retry it.
            var sessionActive = await AuthSessionStore.IsActiveAsync(sessionId);
            if (!sessionActive)
            {
                _desktopSettings.ClearDesktopRememberedLoginSession();
                return false;
            }

            var user = await AuthUsers.GetByUsernameAsync(username);
            if (user == null)
            {
                _desktopSettings.ClearDesktopRememberedLoginSession();
                return false;
            }

            // The principal is built in layers: cookie claims for the user, then the remembered
            // session id, then database selection claims from the active profile.
            var principal = SydaraAuthClaims.CreateCookiePrincipal(user);
            principal = SydaraAuthSessionPrincipal.WithSessionId(principal, sessionId);
            principal = ApplyDefaultProfileSelectionClaims(principal);

            // Swaps the current authentication principal; the caller then navigates to the
            // post-login path.
            AuthPrincipalUpdater.ReplacePrincipal(principal);

            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "LoginDesktop: auto-restore remembered login failed.");
            return false;
        }
    }

    /// <summary>
    /// Adds database selection claims from the active profile, or from the first saved profile when
    /// none is active. It returns the principal unchanged when there is no name, no connection
    /// string, or no server or database, and also when the connection string cannot be parsed.
    /// </summary>
    private ClaimsPrincipal ApplyDefaultProfileSelectionClaims(ClaimsPrincipal principal)
    {
        if (_desktopSettings == null)
        {
            return principal;
        }

        var profileName =
            _desktopSettings.GetActiveMauiProfileName() ??
            _desktopSettings.GetSavedProfileNames().FirstOrDefault();

        if (string.IsNullOrWhiteSpace(profileName))
        {
            return principal;
        }

        var connectionString = _desktopSettings.GetProfileConnectionString(profileName);
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return principal;
        }

        try
        {
            // SqlConnectionStringBuilder throws on malformed strings; the catch below turns that
            // into no database claims rather than a failed restore.
            var builder = new SqlConnectionStringBuilder(connectionString);
            if (string.IsNullOrWhiteSpace(builder.DataSource) || string.IsNullOrWhiteSpace(builder.InitialCatalog))
            {
                return principal;
            }

            var profileId = SyntheticProfileId(profileName);
            return SydaraAuthClaims.WithDatabaseSelection(
                principal,
                profileId,
                builder.DataSource,
                builder.InitialCatalog);
        }
        catch
        {
            return principal;
        }
    }

    /// <summary>
    /// Maps a profile name to a negative id: the case-insensitive hash is read as unsigned,
    /// negated, and 1 is subtracted. Hash 0 gives -1, and hash -1 gives -4294967296, so results
    /// always fall in that range. String hashes are randomized per process in .NET, so the id can
    /// differ between runs.
    /// </summary>
    private static long SyntheticProfileId(string profileName)
    {
        return -((uint)profileName.GetHashCode(StringComparison.OrdinalIgnoreCase)) - 1L;
    }

    /// <summary>
    /// Render request safe to call from any thread and after teardown: _disposed is checked before
    /// and inside the dispatched call, and exceptions from a disposed renderer are swallowed.
    /// </summary>
    private async Task SafeStateHasChangedAsync()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            await InvokeAsync(() =>
            {
                if (!_disposed)
                {
                    StateHasChanged();
                }
            });
        }
        catch (ObjectDisposedException)
        {
            // Subscriber already disposed; UI updates are no longer possible.
        }
        catch (InvalidOperationException)
        {
            // Renderer is disposing/disposed during shutdown.
        }
    }

    /// <summary>
    /// Marks disposal first so pending continuations stop, then cancels readiness work through the
    /// linked token and unsubscribes from migration status so the service does not keep this
    /// component alive.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _disposeCts.Cancel();
        _disposeCts.Dispose();

        if (_migrationStatus != null)
        {
            _migrationStatus.StatusChanged -= OnMigrationStatusChanged;
        }
    }
}
