/*
 * Edits two kinds of stored settings: SMTP sending profiles and email notification rules tied to
 * schema entity keys. On start it waits for the schema provider, caches a sorted list of entity
 * keys for the rule form's autocomplete, and then loads both lists through
 * EmailNotificationsPageRepository. Each kind has one form model. Edit copies a table row into
 * that form. Save inserts the row when the form has no Id, and otherwise updates it, picking an
 * update that keeps the stored password when no new password was typed. Every successful save or
 * delete reloads both lists and may reset the form. The markup is built by hand with
 * RenderTreeBuilder through small helpers, and each helper wraps its output in a region so the
 * sequence numbers inside restart at 0.
 */
using Sydara.Components.Shared;
using Sydara.Email;
using Sydara.Hosting;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Pages.Settings;

/// <summary>
/// Authorize without a policy applies the application's default authorization policy before the
/// page is served.
/// </summary>
[Authorize]
[Route("/settings/email-notifications")]
public class EmailNotificationsPage : ComponentBase
{
    /// <summary>
    /// These are raw SVG path markup strings, not icon names. EmailIcon goes to the PageHeader, and
    /// EditIcon and DeleteIcon go to the row action buttons built in AddActionsCell.
    /// </summary>
    private const string EmailIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM8 9h8v10H8V9zm7.5-5l-1-1h-5l-1 1H5v2h14V4z\"/>";

    /// <summary><see cref="Sydara.Resources.SharedResource"/> için lokalizasyon nesnesi.</summary>
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    /// <summary>
    /// Passed unchanged to every repository call. The page itself never opens a connection or runs
    /// SQL.
    /// </summary>
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    /// <summary>
    /// Used only to encrypt a newly typed password before it is saved. Stored passwords are never
    /// decrypted or shown here.
    /// </summary>
    [Inject] private EncryptionService Encryption { get; set; } = default!;
    /// <summary>
    /// Used only during initialization to get the entity keys offered in the rule form.
    /// </summary>
    [Inject] private SchemaProvider SchemaProvider { get; set; } = default!;
    /// <summary>
    /// Shows the validation, success and error messages for every save and delete.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Provides the confirmation box shown before each delete.
    /// </summary>
    [Inject] private IDialogService DialogService { get; set; } = default!;

    // --- Listeler ---
    private bool _loading = true;
    /// <summary>
    /// ReloadAllAsync replaces these lists wholesale. The tables receive the list references, so
    /// each render after a reload shows the new rows.
    /// </summary>
    private List<EmailSettingsProfile> _profiles = new();
    /// <summary>
    /// Bound to the rules table and refreshed by every profile or rule save or delete, because
    /// ReloadAllAsync loads both lists together.
    /// </summary>
    private List<EmailNotificationRule> _rules = new();
    /// <summary>
    /// Filled once in OnInitializedAsync and never refreshed afterwards. SearchEntityKeysAsync
    /// filters this list for the entity autocomplete.
    /// </summary>
    private List<string> _entityKeys = new();

    // --- Profile formu ---
    private EmailProfileFormModel _profileForm = new();
    /// <summary>
    /// True only while SaveProfileAsync is running. It disables every profile field and both
    /// buttons, and shows a progress bar under the buttons.
    /// </summary>
    private bool _profileSaving = false;

    // --- Rule formu ---
    private EmailRuleFormModel _ruleForm = new();
    /// <summary>
    /// The rule form's version of _profileSaving. It is reset in a finally block, so a failed save
    /// still unlocks the form.
    /// </summary>
    private bool _ruleSaving = false;

    /// <summary>
    /// The order matters. The schema provider must be initialized before its keys are read.
    /// _loading turns false only after both the keys and the lists are loaded, and until then
    /// RenderPaperContent draws just a progress bar.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await SchemaProvider.EnsureInitializedAsync();
        // Drops blank keys, removes duplicates that differ only in case (the first one seen is
        // kept), and sorts without regard to case. For example, ["order", "Order", "", "Customer"]
        // becomes ["Customer", "order"].
        _entityKeys = SchemaProvider.GetAllEntityKeys()
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
        await ReloadAllAsync();
        _loading = false;
    }

    /// <summary>
    /// Loads profiles and rules in one repository call and copies each into a new List owned by the
    /// page. Because saves and deletes in either tab call this, both tables always refresh
    /// together.
    /// </summary>
    private async Task ReloadAllAsync()
    {
        var data = await EmailNotificationsPageRepository.LoadAllAsync(AppDb);
        _profiles = data.Profiles.ToList();
        _rules = data.Rules.ToList();
    }

    // --- Profile işlemleri ---
    private void ClearProfileForm() => _profileForm = new EmailProfileFormModel();

    /// <summary>
    /// Replaces the whole form model, so any unsaved edits in the profile form are discarded. Null
    /// text columns become empty strings so the text fields bind to non-null values. A blank
    /// AuthMode is shown as "Basic", which is one of the two select options.
    /// </summary>
    private void EditProfile(EmailSettingsProfile row)
    {
        _profileForm = new EmailProfileFormModel
        {
            Id = row.Id,
            ProfileKey = row.ProfileKey,
            IsActive = row.IsActive,
            SmtpHost = row.SmtpHost ?? "",
            SmtpPort = row.SmtpPort,
            UseSsl = row.UseSsl,
            AuthMode = string.IsNullOrWhiteSpace(row.AuthMode) ? "Basic" : row.AuthMode!,
            SmtpUser = row.SmtpUser ?? "",
            PlainPassword = "", // her zaman boş — dolu ise "şifreyi değiştir" niyetine çevrilir
            FromAddress = row.FromAddress ?? "",
            FromName = row.FromName ?? ""
        };
    }

    /// <summary>
    /// Only ProfileKey is validated. When it is blank the method returns before _profileSaving is
    /// set, so the form stays enabled and nothing is written.
    /// </summary>
    private async Task SaveProfileAsync()
    {
        if (string.IsNullOrWhiteSpace(_profileForm.ProfileKey))
        {
            Snackbar.Add(L["EmailNotifications_ProfileKeyRequired"], Severity.Warning);
            return;
        }

        _profileSaving = true;
        try
        {
            // A password is encrypted only when one was typed. A whitespace-only entry counts as
            // no password, and the value is trimmed first, so "  secret " is stored as the
            // encryption of "secret".
            string? passwordEnc = null;
            if (!string.IsNullOrWhiteSpace(_profileForm.PlainPassword))
                passwordEnc = Encryption.Encrypt(_profileForm.PlainPassword.Trim());

            // ClearProfileForm leaves Id null, and 0 is treated the same way, so either value
            // means a new row. An insert goes ahead even without a password, in which case
            // SmtpPasswordEnc is null.
            if (_profileForm.Id is null or 0)
            {
                await EmailNotificationsPageRepository.InsertProfileAsync(AppDb, new
                {
                    ProfileKey = _profileForm.ProfileKey.Trim(), IsActive = _profileForm.IsActive,
                    SmtpHost = NullIfEmpty(_profileForm.SmtpHost), SmtpPort = _profileForm.SmtpPort,
                    UseSsl = _profileForm.UseSsl, AuthMode = _profileForm.AuthMode.Trim(),
                    SmtpUser = NullIfEmpty(_profileForm.SmtpUser), SmtpPasswordEnc = passwordEnc,
                    FromAddress = NullIfEmpty(_profileForm.FromAddress), FromName = NullIfEmpty(_profileForm.FromName)
                });
            }
            else if (passwordEnc is null)
            {
                // This parameter object has no SmtpPasswordEnc member, so this update leaves the
                // stored password as it is. That is how an empty password box keeps the existing
                // secret.
                await EmailNotificationsPageRepository.UpdateProfileWithoutPasswordAsync(AppDb, new
                {
                    Id = _profileForm.Id, ProfileKey = _profileForm.ProfileKey.Trim(), IsActive = _profileForm.IsActive,
                    SmtpHost = NullIfEmpty(_profileForm.SmtpHost), SmtpPort = _profileForm.SmtpPort,
                    UseSsl = _profileForm.UseSsl, AuthMode = _profileForm.AuthMode.Trim(),
                    SmtpUser = NullIfEmpty(_profileForm.SmtpUser),
                    FromAddress = NullIfEmpty(_profileForm.FromAddress), FromName = NullIfEmpty(_profileForm.FromName)
                });
            }
            else
            {
                // Reached only for an existing profile that has a newly typed password, which then
                // replaces the stored encrypted value.
                await EmailNotificationsPageRepository.UpdateProfileWithPasswordAsync(AppDb, new
                {
                    Id = _profileForm.Id, ProfileKey = _profileForm.ProfileKey.Trim(), IsActive = _profileForm.IsActive,
                    SmtpHost = NullIfEmpty(_profileForm.SmtpHost), SmtpPort = _profileForm.SmtpPort,
                    UseSsl = _profileForm.UseSsl, AuthMode = _profileForm.AuthMode.Trim(),
                    SmtpUser = NullIfEmpty(_profileForm.SmtpUser), SmtpPasswordEnc = passwordEnc,
                    FromAddress = NullIfEmpty(_profileForm.FromAddress), FromName = NullIfEmpty(_profileForm.FromName)
                });
            }

            // Reloading comes before clearing the form. If the reload throws, the catch block
            // shows the error and the form keeps what the user typed.
            await ReloadAllAsync();
            ClearProfileForm();
            Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
        }
        catch (Exception ex)
        {
            // The localized error text is formatted with the exception message as its argument, so
            // database errors reach the user as text.
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            // Runs on success and on failure alike, so the fields and buttons become usable again.
            _profileSaving = false;
        }
    }

    /// <summary>
    /// Deletes one profile after confirmation. Unlike a save, it sets no saving flag, so the form
    /// stays enabled while the delete runs.
    /// </summary>
    private async Task DeleteProfileAsync(EmailSettingsProfile row)
    {
        var confirm = await DialogService.ShowMessageBoxAsync(
            L["Shared_Button_Delete"],
            L["EmailNotifications_ConfirmDeleteProfile", row.ProfileKey],
            yesText: L["Shared_Button_Delete"], cancelText: L["Shared_Button_Cancel"]);
        // ShowMessageBoxAsync returns a nullable bool. A cancelled or dismissed box gives false or
        // null, and only an explicit true goes on to delete.
        if (confirm != true) return;

        try
        {
            await EmailNotificationsPageRepository.DeleteProfileAsync(AppDb, row.Id);
            await ReloadAllAsync();
            // If the deleted profile is the one in the form, the form is cleared, so a later Save
            // inserts a new row instead of updating the removed Id.
            if (_profileForm.Id == row.Id) ClearProfileForm();
            Snackbar.Add(L["Shared_Msg_DeletedSuccessfully"], Severity.Success);
        }
        catch (Exception ex)
        {
            // Errors from the delete or from the reload end up here. The table then still shows
            // the last successful load.
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    // --- Rule işlemleri ---
    private void ClearRuleForm() => _ruleForm = new EmailRuleFormModel();

    /// <summary>
    /// Maps a stored rule back into form values. Any EmailSettingMode other than "Custom" (in any
    /// case) shows as "System", a null UseSsl shows as on, and a blank AuthMode becomes the
    /// "__default__" option so the select has a matching entry. BuildRuleParameters applies the
    /// reverse mapping on save.
    /// </summary>
    private void EditRule(EmailNotificationRule row)
    {
        _ruleForm = new EmailRuleFormModel
        {
            Id = row.Id,
            RuleName = row.RuleName ?? "",
            EntityKey = row.EntityKey,
            IsActive = row.IsActive,
            FireOnInsert = row.FireOnInsert,
            FireOnUpdate = row.FireOnUpdate,
            Priority = row.Priority,
            ConditionJson = row.ConditionJson ?? "",
            EmailSettingMode = string.Equals(row.EmailSettingMode, "Custom", StringComparison.OrdinalIgnoreCase) ? "Custom" : "System",
            ProfileKey = row.ProfileKey ?? "",
            SmtpHost = row.SmtpHost ?? "",
            SmtpPort = row.SmtpPort,
            UseSsl = row.UseSsl ?? true,
            AuthMode = string.IsNullOrWhiteSpace(row.AuthMode) ? "__default__" : row.AuthMode!.Trim(),
            SmtpUser = row.SmtpUser ?? "",
            PlainPassword = "",
            FromAddress = row.FromAddress ?? "",
            FromName = row.FromName ?? "",
            ToAddresses = row.ToAddresses ?? "",
            CcAddresses = row.CcAddresses ?? "",
            BccAddresses = row.BccAddresses ?? "",
            Subject = row.Subject ?? "",
            Body = row.Body ?? ""
        };
    }

    /// <summary>
    /// Works like SaveProfileAsync but requires EntityKey instead of ProfileKey. All three write
    /// paths share the parameter object built by BuildRuleParameters.
    /// </summary>
    private async Task SaveRuleAsync()
    {
        // Only whitespace is checked here. The autocomplete uses CoerceText, so typed text that
        // matches no schema key can still be saved.
        if (string.IsNullOrWhiteSpace(_ruleForm.EntityKey))
        {
            Snackbar.Add(L["EmailNotifications_EntityKeyRequired"], Severity.Warning);
            return;
        }

        _ruleSaving = true;
        try
        {
            // The same rule as for profiles: the password is trimmed and encrypted only when
            // something other than whitespace was typed.
            string? passwordEnc = null;
            if (!string.IsNullOrWhiteSpace(_ruleForm.PlainPassword))
                passwordEnc = Encryption.Encrypt(_ruleForm.PlainPassword.Trim());

            // A null or 0 Id means a new rule. The insert then carries passwordEnc, which may be
            // null.
            if (_ruleForm.Id is null or 0)
            {
                await EmailNotificationsPageRepository.InsertRuleAsync(AppDb,
                    BuildRuleParameters(passwordEnc));
            }
            else if (passwordEnc is null)
            {
                // Passing null here, not passwordEnc, is harmless because this branch only runs
                // when passwordEnc is already null; the shared parameter object still carries a
                // SmtpPasswordEnc member, set to null, which this update statement is expected to
                // leave out.
                await EmailNotificationsPageRepository.UpdateRuleWithoutPasswordAsync(AppDb,
                    BuildRuleParameters(null));
            }
            else
            {
                // Used only when a new password was typed for an existing rule, so the stored
                // encrypted password is replaced.
                await EmailNotificationsPageRepository.UpdateRuleWithPasswordAsync(AppDb,
                    BuildRuleParameters(passwordEnc));
            }

            // Both lists are reloaded before the form is reset, as in the profile save.
            await ReloadAllAsync();
            ClearRuleForm();
            Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _ruleSaving = false;
        }
    }

    /// <summary>
    /// Builds the anonymous parameter object that the rule repository calls receive. It normalizes
    /// the form so that blank text becomes null, the mode is always exactly "System" or "Custom",
    /// and the "__default__" auth option becomes null. EntityKey is only trimmed, never nulled,
    /// because SaveRuleAsync has already rejected a blank key.
    /// </summary>
    private object BuildRuleParameters(string? passwordEnc)
    {
        var entityKey = _ruleForm.EntityKey.Trim();
        // Examples: "custom" becomes "Custom", while "", "system" or any other text becomes
        // "System".
        var mode = string.Equals(_ruleForm.EmailSettingMode, "Custom", StringComparison.OrdinalIgnoreCase) ? "Custom" : "System";
        var authModeRaw = (_ruleForm.AuthMode ?? "").Trim();
        // Examples: " Basic " becomes "Basic", and "__default__" or "" becomes null, which
        // EditRule later shows again as "__default__".
        string? authMode = authModeRaw is "" or "__default__" ? null : authModeRaw;

        // The cast on UseSsl gives that member a nullable bool type, although the form always
        // supplies true or false.
        return new
        {
            Id = _ruleForm.Id,
            RuleName = NullIfEmpty(_ruleForm.RuleName),
            EntityKey = entityKey,
            IsActive = _ruleForm.IsActive,
            FireOnInsert = _ruleForm.FireOnInsert,
            FireOnUpdate = _ruleForm.FireOnUpdate,
            Priority = _ruleForm.Priority,
            ConditionJson = NullIfEmpty(_ruleForm.ConditionJson),
            EmailSettingMode = mode,
            ProfileKey = NullIfEmpty(_ruleForm.ProfileKey),
            SmtpHost = NullIfEmpty(_ruleForm.SmtpHost),
            SmtpPort = _ruleForm.SmtpPort,
            UseSsl = (bool?)_ruleForm.UseSsl,
            AuthMode = authMode,
            SmtpUser = NullIfEmpty(_ruleForm.SmtpUser),
            SmtpPasswordEnc = passwordEnc,
            FromAddress = NullIfEmpty(_ruleForm.FromAddress),
            FromName = NullIfEmpty(_ruleForm.FromName),
            ToAddresses = NullIfEmpty(_ruleForm.ToAddresses),
            CcAddresses = NullIfEmpty(_ruleForm.CcAddresses),
            BccAddresses = NullIfEmpty(_ruleForm.BccAddresses),
            Subject = NullIfEmpty(_ruleForm.Subject),
            Body = NullIfEmpty(_ruleForm.Body)
        };
    }

    /// <summary>
    /// Follows the same confirm, delete, reload and clear pattern as DeleteProfileAsync. The prompt
    /// is formatted with the rule's entity key and Id.
    /// </summary>
    private async Task DeleteRuleAsync(EmailNotificationRule row)
    {
        var confirm = await DialogService.ShowMessageBoxAsync(
            L["Shared_Button_Delete"],
            L["EmailNotifications_ConfirmDeleteRule", row.EntityKey, row.Id],
            yesText: L["Shared_Button_Delete"], cancelText: L["Shared_Button_Cancel"]);
        if (confirm != true) return;

        try
        {
            await EmailNotificationsPageRepository.DeleteRuleAsync(AppDb, row.Id);
            await ReloadAllAsync();
            // Clears the form only when it holds the deleted rule, so edits to a different rule
            // survive the delete.
            if (_ruleForm.Id == row.Id) ClearRuleForm();
            Snackbar.Add(L["Shared_Msg_DeletedSuccessfully"], Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Filters the cached key list in memory and returns an already completed task. Empty input
    /// returns the first 50 keys in sorted order. Otherwise it matches substrings without regard to
    /// case, so "ord" would match "Order" and "PurchaseOrder". The cap of 50 matches the
    /// autocomplete's MaxItems.
    /// </summary>
    private Task<IEnumerable<string>> SearchEntityKeysAsync(string value, CancellationToken ct)
    {
        // The input is trimmed before matching, so " ord " searches for "ord", and a null input is
        // treated as empty.
        value = value?.Trim() ?? "";
        IEnumerable<string> list = _entityKeys;
        if (!string.IsNullOrWhiteSpace(value))
            list = list.Where(k => k.Contains(value, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(list.Take(50));
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Used only for the To column of the rules table. With max 40, a 45-character list becomes its
    /// first 40 characters plus an ellipsis, while a string of exactly 40 characters is returned
    /// unchanged. Null or empty input gives "".
    /// </summary>
    private static string Truncate(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length > max ? text[..max] + "…" : text;
    }

    // --- Görünüm ---
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals because Blazor's diffing matches output by them.
        // The helpers below open regions so they can reuse numbers from 0 without clashing.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Menu.settings.email-notifications"]);
            title.AddContent(3, " - ");
            title.AddContent(4, L["AppTitle"]);
        }));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(5);
        // Title is passed the plain string from .Value, not the LocalizedString wrapper, because
        // AddComponentParameter does no type conversion.
        builder.AddComponentParameter(6, "Title", L["Menu.settings.email-notifications"].Value);
        builder.AddComponentParameter(7, "Icon", EmailIcon);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(8);
        builder.AddComponentParameter(9, "Class", "pa-4 mt-2");
        builder.AddComponentParameter(10, "Elevation", 1);
        // The method group is cast to RenderFragment, so RenderPaperContent runs inside the
        // MudPaper each time the paper renders its content.
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)RenderPaperContent);
        builder.CloseComponent();
    }

    private void RenderPaperContent(RenderTreeBuilder b)
    {
        // While loading, only the progress bar is emitted and the tabs are skipped. The two
        // branches use different sequence numbers, so switching between them is a clean
        // replacement.
        if (_loading)
        {
            b.OpenComponent<MudProgressLinear>(0);
            b.AddComponentParameter(1, "Indeterminate", true);
            b.AddComponentParameter(2, "Color", Color.Primary);
            b.CloseComponent();
            return;
        }

        b.OpenComponent<MudTabs>(3);
        b.AddComponentParameter(4, "Rounded", true);
        b.AddComponentParameter(5, "Elevation", 0);
        b.AddComponentParameter(6, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<MudTabPanel>(7);
            tabs.AddComponentParameter(8, "Text", L["EmailNotifications_TabProfiles"].Value);
            // Each tab's content is a method group, so it reads the current form and list fields
            // whenever it renders.
            tabs.AddComponentParameter(9, "ChildContent", (RenderFragment)RenderProfilesTab);
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(10);
            tabs.AddComponentParameter(11, "Text", L["EmailNotifications_TabRules"].Value);
            tabs.AddComponentParameter(12, "ChildContent", (RenderFragment)RenderRulesTab);
            tabs.CloseComponent();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Builds, in order, the profile form grid, the buttons, the optional progress bar, a divider
    /// and the profile table. Every field receives _profileSaving as its disabled flag.
    /// </summary>
    private void RenderProfilesTab(RenderTreeBuilder b)
    {
        b.OpenComponent<MudStack>(0);
        b.AddComponentParameter(1, "Spacing", 3);
        b.AddComponentParameter(2, "Class", "mt-3");
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(stack =>
        {
            AddSubtitle(stack, 4, L["EmailNotifications_ProfileFormTitle"]);

            stack.OpenComponent<MudGrid>(5);
            stack.AddComponentParameter(6, "Spacing", 2);
            stack.AddComponentParameter(7, "ChildContent", (RenderFragment)(grid =>
            {
                // Each setter lambda writes to whatever object _profileForm currently holds. After
                // EditProfile or ClearProfileForm swaps the model, the same fields edit the new
                // one. The number after the sequence number is the md column span, and the first
                // row adds up to 12.
                AddItem(grid, 8, 4, TextField(L["EmailNotifications_ProfileKey"], _profileForm.ProfileKey, v => _profileForm.ProfileKey = v, _profileSaving));
                AddItem(grid, 9, 2, SwitchField(L["EmailNotifications_Active"], _profileForm.IsActive, v => _profileForm.IsActive = v, _profileSaving));
                AddItem(grid, 10, 6, TextField(L["EmailNotifications_SmtpHost"], _profileForm.SmtpHost, v => _profileForm.SmtpHost = v, _profileSaving));
                AddItem(grid, 11, 2, NumericField(L["EmailNotifications_SmtpPort"], _profileForm.SmtpPort, v => _profileForm.SmtpPort = v, _profileSaving));
                AddItem(grid, 12, 2, SwitchField("SSL/TLS", _profileForm.UseSsl, v => _profileForm.UseSsl = v, _profileSaving));
                // The option values are the exact strings stored in the AuthMode column, so no
                // mapping is needed on save.
                AddItem(grid, 13, 3, SelectField(L["EmailNotifications_AuthMode"], _profileForm.AuthMode, v => _profileForm.AuthMode = v, _profileSaving,
                    ("Basic", "Basic"), ("None", "None")));
                AddItem(grid, 14, 4, TextField(L["EmailNotifications_SmtpUser"], _profileForm.SmtpUser, v => _profileForm.SmtpUser = v, _profileSaving));
                // Starts empty even when editing, so a non-empty value always means a new password
                // that will replace the stored one.
                AddItem(grid, 15, 6, TextField(L["EmailNotifications_SmtpPasswordNew"], _profileForm.PlainPassword, v => _profileForm.PlainPassword = v, _profileSaving,
                    isPassword: true, helperText: L["EmailNotifications_SmtpPasswordHint"]));
                AddItem(grid, 16, 4, TextField(L["EmailNotifications_FromAddress"], _profileForm.FromAddress, v => _profileForm.FromAddress = v, _profileSaving));
                AddItem(grid, 17, 4, TextField(L["EmailNotifications_FromName"], _profileForm.FromName, v => _profileForm.FromName = v, _profileSaving));
            }));
            stack.CloseComponent();

            AddFormButtons(stack, 18, SaveProfileAsync, ClearProfileForm, L["EmailNotifications_NewProfile"], _profileSaving);
            AddSavingProgress(stack, 19, _profileSaving);
            AddDivider(stack, 20);

            // The row argument is a RenderFragment<TItem>: for each profile it returns a fragment
            // that renders that row's cells.
            AddTable(stack, 21, _profiles,
                header =>
                {
                    AddHeaderCell(header, 0, L["EmailNotifications_ProfileKey"]);
                    AddHeaderCell(header, 1, L["EmailNotifications_SmtpHost"]);
                    AddHeaderCell(header, 2, L["EmailNotifications_FromAddress"]);
                    AddHeaderCell(header, 3, L["EmailNotifications_Active"]);
                    // A null text gives an empty header cell above the edit and delete buttons.
                    AddHeaderCell(header, 4, null);
                },
                row => cells =>
                {
                    // DataLabel is the caption MudTable shows beside each cell in its stacked
                    // small-screen layout.
                    AddCell(cells, 0, "ProfileKey", row.ProfileKey);
                    AddCell(cells, 1, "Host", row.SmtpHost);
                    AddCell(cells, 2, "From", row.FromAddress);
                    AddCell(cells, 3, "Active", row.IsActive ? L["EmailNotifications_StateOn"] : L["EmailNotifications_StateOff"]);
                    // Both lambdas capture this row's item, so each row's buttons edit or delete
                    // their own record.
                    AddActionsCell(cells, 4, () => EditProfile(row), () => DeleteProfileAsync(row));
                });
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Has the same layout as the profile tab but binds to _ruleForm and _ruleSaving. It adds an
    /// entity-key autocomplete, the send options and the optional custom SMTP fields.
    /// </summary>
    private void RenderRulesTab(RenderTreeBuilder b)
    {
        b.OpenComponent<MudStack>(0);
        b.AddComponentParameter(1, "Spacing", 3);
        b.AddComponentParameter(2, "Class", "mt-3");
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(stack =>
        {
            AddSubtitle(stack, 4, L["EmailNotifications_RuleFormTitle"]);

            stack.OpenComponent<MudGrid>(5);
            stack.AddComponentParameter(6, "Spacing", 2);
            stack.AddComponentParameter(7, "ChildContent", (RenderFragment)(grid =>
            {
                AddItem(grid, 8, 4, TextField(L["EmailNotifications_RuleName"], _ruleForm.RuleName, v => _ruleForm.RuleName = v, _ruleSaving));
                // Built inline instead of through a helper because MudAutocomplete needs a search
                // function and an entity-key specific setup.
                AddItem(grid, 9, 4, entity =>
                {
                    entity.OpenComponent<MudAutocomplete<string>>(0);
                    // Wrapped in an explicit Func because AddComponentParameter takes an untyped
                    // object, and a bare method group would not compile.
                    entity.AddComponentParameter(1, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>(SearchEntityKeysAsync));
                    entity.AddComponentParameter(2, "Label", L["EmailNotifications_EntityKey"].Value);
                    entity.AddComponentParameter(3, "Variant", Variant.Outlined);
                    entity.AddComponentParameter(4, "Margin", Margin.Dense);
                    entity.AddComponentParameter(5, "Disabled", _ruleSaving);
                    entity.AddComponentParameter(6, "CoerceText", true);
                    entity.AddComponentParameter(7, "MaxItems", (int?)50);
                    entity.AddComponentParameter(8, "Value", _ruleForm.EntityKey);
                    // Writes the chosen or coerced text into the form. SaveRuleAsync later rejects
                    // it if it is only whitespace.
                    entity.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _ruleForm.EntityKey = v));
                    entity.CloseComponent();
                });
                AddItem(grid, 10, 2, SwitchField(L["EmailNotifications_Active"], _ruleForm.IsActive, v => _ruleForm.IsActive = v, _ruleSaving));
                AddItem(grid, 11, 2, NumericField(L["EmailNotifications_Priority"], _ruleForm.Priority, v => _ruleForm.Priority = v, _ruleSaving));
                AddItem(grid, 12, 3, SwitchField(L["EmailNotifications_FireOnInsert"], _ruleForm.FireOnInsert, v => _ruleForm.FireOnInsert = v, _ruleSaving));
                AddItem(grid, 13, 3, SwitchField(L["EmailNotifications_FireOnUpdate"], _ruleForm.FireOnUpdate, v => _ruleForm.FireOnUpdate = v, _ruleSaving));
                // BuildRuleParameters maps this select's value to exactly "System" or "Custom" on
                // save.
                AddItem(grid, 14, 3, SelectField(L["EmailNotifications_EmailSettingMode"], _ruleForm.EmailSettingMode, v => _ruleForm.EmailSettingMode = v, _ruleSaving,
                    ("System", "System"), ("Custom", "Custom")));
                // Free text, not checked against the profile list. A blank value is saved as null.
                AddItem(grid, 15, 3, TextField(L["EmailNotifications_ProfileKeyOptional"], _ruleForm.ProfileKey, v => _ruleForm.ProfileKey = v, _ruleSaving));
                // Passing null for md leaves out the md parameter, so the item keeps its xs 12
                // width and spans the full row at all sizes.
                AddItem(grid, 16, null, TextField(L["EmailNotifications_ConditionJson"], _ruleForm.ConditionJson, v => _ruleForm.ConditionJson = v, _ruleSaving, lines: 3));
                AddItem(grid, 17, 6, TextField(L["EmailNotifications_ToAddresses"], _ruleForm.ToAddresses, v => _ruleForm.ToAddresses = v, _ruleSaving));
                AddItem(grid, 18, 6, TextField(L["EmailNotifications_CcAddresses"], _ruleForm.CcAddresses, v => _ruleForm.CcAddresses = v, _ruleSaving));
                AddItem(grid, 19, 6, TextField(L["EmailNotifications_BccAddresses"], _ruleForm.BccAddresses, v => _ruleForm.BccAddresses = v, _ruleSaving));
                AddItem(grid, 20, 6, TextField(L["EmailNotifications_Subject"], _ruleForm.Subject, v => _ruleForm.Subject = v, _ruleSaving));
                AddItem(grid, 21, null, TextField(L["EmailNotifications_Body"], _ruleForm.Body, v => _ruleForm.Body = v, _ruleSaving, lines: 4));
                // A caption placed before the SMTP override fields that follow it in the grid.
                AddItem(grid, 22, null, hint =>
                {
                    hint.OpenComponent<MudText>(0);
                    hint.AddComponentParameter(1, "Typo", Typo.caption);
                    hint.AddComponentParameter(2, "Color", Color.Secondary);
                    hint.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(4, L["EmailNotifications_CustomSmtpHint"])));
                    hint.CloseComponent();
                });
                AddItem(grid, 23, 6, TextField(L["EmailNotifications_SmtpHost"], _ruleForm.SmtpHost, v => _ruleForm.SmtpHost = v, _ruleSaving));
                AddItem(grid, 24, 2, NumericField(L["EmailNotifications_SmtpPort"], _ruleForm.SmtpPort, v => _ruleForm.SmtpPort = v, _ruleSaving));
                AddItem(grid, 25, 2, SwitchField("SSL/TLS", _ruleForm.UseSsl, v => _ruleForm.UseSsl = v, _ruleSaving));
                // The first option's value is the "__default__" sentinel and its text is
                // localized. Choosing it saves AuthMode as null.
                AddItem(grid, 26, 2, SelectField(L["EmailNotifications_AuthMode"], _ruleForm.AuthMode, v => _ruleForm.AuthMode = v, _ruleSaving,
                    ("__default__", L["EmailNotifications_AuthDefault"].Value), ("Basic", "Basic"), ("None", "None")));
                AddItem(grid, 27, 4, TextField(L["EmailNotifications_SmtpUser"], _ruleForm.SmtpUser, v => _ruleForm.SmtpUser = v, _ruleSaving));
                // Works like the profile password field, but without helper text. An empty value
                // keeps the rule's stored password on update.
                AddItem(grid, 28, 4, TextField(L["EmailNotifications_SmtpPasswordNew"], _ruleForm.PlainPassword, v => _ruleForm.PlainPassword = v, _ruleSaving,
                    isPassword: true));
                AddItem(grid, 29, 4, TextField(L["EmailNotifications_FromAddress"], _ruleForm.FromAddress, v => _ruleForm.FromAddress = v, _ruleSaving));
                AddItem(grid, 30, 4, TextField(L["EmailNotifications_FromName"], _ruleForm.FromName, v => _ruleForm.FromName = v, _ruleSaving));
            }));
            stack.CloseComponent();

            AddFormButtons(stack, 31, SaveRuleAsync, ClearRuleForm, L["EmailNotifications_NewRule"], _ruleSaving);
            AddSavingProgress(stack, 32, _ruleSaving);
            AddDivider(stack, 33);

            // The rules table reuses the same helpers. Its last column again holds the edit and
            // delete buttons.
            AddTable(stack, 34, _rules,
                header =>
                {
                    AddHeaderCell(header, 0, L["EmailNotifications_EntityKey"]);
                    AddHeaderCell(header, 1, L["EmailNotifications_RuleName"]);
                    AddHeaderCell(header, 2, L["EmailNotifications_EmailSettingMode"]);
                    AddHeaderCell(header, 3, L["EmailNotifications_ToAddresses"]);
                    AddHeaderCell(header, 4, L["EmailNotifications_Active"]);
                    AddHeaderCell(header, 5, null);
                },
                row => cells =>
                {
                    AddCell(cells, 0, "EntityKey", row.EntityKey);
                    AddCell(cells, 1, "Name", row.RuleName);
                    AddCell(cells, 2, "Mode", row.EmailSettingMode);
                    // The address list is cut to 40 characters so long recipient lists do not
                    // widen the table.
                    AddCell(cells, 3, "To", Truncate(row.ToAddresses, 40));
                    AddCell(cells, 4, "Active", row.IsActive ? L["EmailNotifications_StateOn"] : L["EmailNotifications_StateOff"]);
                    AddActionsCell(cells, 5, () => EditRule(row), () => DeleteRuleAsync(row));
                });
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// The region gives the MudText its own sequence scope, which lets callers pass any unique
    /// number as seq.
    /// </summary>
    private static void AddSubtitle(RenderTreeBuilder b, int seq, string text)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.subtitle1);
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(t => t.AddContent(3, text)));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The caller's seq must be unique among the siblings in the grid. The md parameter is added
    /// only when it has a value, and its sequence number 2 is simply skipped otherwise.
    /// </summary>
    private static void AddItem(RenderTreeBuilder b, int seq, int? md, RenderFragment content)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudItem>(0);
        b.AddComponentParameter(1, "xs", 12);
        if (md.HasValue) b.AddComponentParameter(2, "md", md.Value);
        b.AddComponentParameter(3, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment instead of rendering at once. The label, value and flags are captured
    /// when the fragment is created, during the parent render. Optional parameters are added only
    /// when supplied, and each keeps its own fixed sequence number.
    /// </summary>
    private RenderFragment TextField(string label, string value, Action<string> setValue, bool disabled,
        int? lines = null, bool isPassword = false, string? helperText = null) => b =>
    {
        b.OpenComponent<MudTextField<string>>(0);
        if (isPassword) b.AddComponentParameter(1, "InputType", InputType.Password);
        if (lines.HasValue) b.AddComponentParameter(2, "Lines", lines.Value);
        b.AddComponentParameter(3, "Label", label);
        b.AddComponentParameter(4, "Variant", Variant.Outlined);
        b.AddComponentParameter(5, "Margin", Margin.Dense);
        b.AddComponentParameter(6, "Disabled", disabled);
        if (helperText is not null) b.AddComponentParameter(7, "HelperText", helperText);
        b.AddComponentParameter(8, "Value", value);
        // Creating the callback with this as the receiver makes the page re-render after every
        // change to the value.
        b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        b.CloseComponent();
    };

    /// <summary>
    /// Binds a bool to a MudSwitch. Its value and disabled state are captured in the same way as in
    /// TextField.
    /// </summary>
    private RenderFragment SwitchField(string label, bool value, Action<bool> setValue, bool disabled) => b =>
    {
        b.OpenComponent<MudSwitch<bool>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Color", Color.Primary);
        b.AddComponentParameter(3, "Disabled", disabled);
        b.AddComponentParameter(4, "Value", value);
        b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
        b.CloseComponent();
    };

    /// <summary>
    /// T is inferred from the value: int? for SmtpPort, where a null shows an empty field, and int
    /// for Priority.
    /// </summary>
    private RenderFragment NumericField<T>(string label, T value, Action<T> setValue, bool disabled) => b =>
    {
        b.OpenComponent<MudNumericField<T>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", Margin.Dense);
        b.AddComponentParameter(4, "Disabled", disabled);
        b.AddComponentParameter(5, "Value", value);
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<T>(this, setValue));
        b.CloseComponent();
    };

    /// <summary>
    /// Each option is a pair of stored value and shown text. The loop reuses sequence numbers 8 to
    /// 11 for every item, which Blazor allows inside loops, and matches items by their position.
    /// </summary>
    private RenderFragment SelectField(string label, string value, Action<string> setValue, bool disabled,
        params (string Value, string Text)[] options) => b =>
    {
        b.OpenComponent<MudSelect<string>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", Margin.Dense);
        b.AddComponentParameter(4, "Disabled", disabled);
        b.AddComponentParameter(5, "Value", value);
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        b.AddComponentParameter(7, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var option in options)
            {
                items.OpenComponent<MudSelectItem<string>>(8);
                items.AddComponentParameter(9, "Value", option.Value);
                items.AddComponentParameter(10, "ChildContent", (RenderFragment)(t => t.AddContent(11, option.Text)));
                items.CloseComponent();
            }
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// Not static because it needs this for the callbacks and L for the Save text. Both buttons are
    /// disabled while saving, so Clear cannot reset the form in the middle of a save.
    /// </summary>
    private void AddFormButtons(RenderTreeBuilder b, int seq, Func<Task> save, Action clear, string newText, bool saving)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudStack>(0);
        b.AddComponentParameter(1, "Row", true);
        b.AddComponentParameter(2, "Spacing", 2);
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(buttons =>
        {
            buttons.OpenComponent<MudButton>(4);
            buttons.AddComponentParameter(5, "Color", Color.Primary);
            buttons.AddComponentParameter(6, "Variant", Variant.Filled);
            // The Func<Task> overload lets the renderer await the save, and the page re-renders
            // when it finishes.
            buttons.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, save));
            buttons.AddComponentParameter(8, "Disabled", saving);
            buttons.AddComponentParameter(9, "ChildContent", (RenderFragment)(t => t.AddContent(10, L["Shared_Button_Save"])));
            buttons.CloseComponent();

            buttons.OpenComponent<MudButton>(11);
            buttons.AddComponentParameter(12, "Variant", Variant.Text);
            buttons.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, clear));
            buttons.AddComponentParameter(14, "Disabled", saving);
            buttons.AddComponentParameter(15, "ChildContent", (RenderFragment)(t => t.AddContent(16, newText)));
            buttons.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Emits nothing, not even the region, when no save is running. The next sibling's sequence
    /// number stays unique either way.
    /// </summary>
    private static void AddSavingProgress(RenderTreeBuilder b, int seq, bool saving)
    {
        if (!saving) return;
        b.OpenRegion(seq);
        b.OpenComponent<MudProgressLinear>(0);
        b.AddComponentParameter(1, "Indeterminate", true);
        b.AddComponentParameter(2, "Color", Color.Secondary);
        b.CloseComponent();
        b.CloseRegion();
    }

    private static void AddDivider(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudDivider>(0);
        b.AddComponentParameter(1, "Class", "my-2");
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Shared by both tables. Any row type works as long as the caller's header and row fragments
    /// produce matching columns.
    /// </summary>
    private static void AddTable<TItem>(RenderTreeBuilder b, int seq, IEnumerable<TItem> items, RenderFragment header, RenderFragment<TItem> row)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudTable<TItem>>(0);
        // Receives the current list reference. Because ReloadAllAsync assigns new lists, the table
        // sees a new Items value after each reload.
        b.AddComponentParameter(1, "Items", items);
        b.AddComponentParameter(2, "Hover", true);
        b.AddComponentParameter(3, "Dense", true);
        b.AddComponentParameter(4, "Striped", true);
        b.AddComponentParameter(5, "Bordered", true);
        b.AddComponentParameter(6, "HeaderContent", header);
        b.AddComponentParameter(7, "RowTemplate", row);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The ChildContent parameter is left out for a null text, so the header cell renders empty.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder b, int seq, string? text)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudTh>(0);
        if (text is not null)
            b.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, text)));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// A null text is passed to AddContent as it is, which renders nothing in the cell.
    /// </summary>
    private static void AddCell(RenderTreeBuilder b, int seq, string dataLabel, string? text)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudTd>(0);
        b.AddComponentParameter(1, "DataLabel", dataLabel);
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(t => t.AddContent(3, text)));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The edit callback runs synchronously and only fills the form. The delete callback is awaited
    /// and asks for confirmation first.
    /// </summary>
    private void AddActionsCell(RenderTreeBuilder b, int seq, Action edit, Func<Task> delete)
    {
        b.OpenRegion(seq);
        b.OpenComponent<MudTd>(0);
        b.AddComponentParameter(1, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudIconButton>(2);
            cell.AddComponentParameter(3, "Icon", EditIcon);
            cell.AddComponentParameter(4, "aria-label", "edit");
            cell.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, edit));
            cell.CloseComponent();

            cell.OpenComponent<MudIconButton>(6);
            cell.AddComponentParameter(7, "Icon", DeleteIcon);
            cell.AddComponentParameter(8, "aria-label", "delete");
            cell.AddComponentParameter(9, "Color", Color.Error);
            cell.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, delete));
            cell.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>Profil formunun modeli — select alanları <c>string</c> tutulur.</summary>
    private sealed class EmailProfileFormModel
    {
        /// <summary>
        /// Null for a profile that has not been saved yet. SaveProfileAsync also treats 0 as new.
        /// </summary>
        public long? Id { get; set; }

        /// <summary>
        /// These defaults are what a new profile form shows: key "Default", active, port 587, SSL
        /// on and Basic auth.
        /// </summary>
        public string ProfileKey { get; set; } = "Default";
        public bool IsActive { get; set; } = true;
        public string SmtpHost { get; set; } = "";
        public int? SmtpPort { get; set; } = 587;
        public bool UseSsl { get; set; } = true;

        /// <summary>String — select'in Basic/None seçenekleri <c>AuthMode</c> kolonunun zaten
        /// kendi string değerleriyle aynı.</summary>
        public string AuthMode { get; set; } = "Basic";
        /// <summary>
        /// Saved as null when left blank, because of NullIfEmpty.
        /// </summary>
        public string SmtpUser { get; set; } = "";

        /// <summary>Asla DB'den gelmez — her zaman boş açılır. Kullanıcı yeni bir değer yazarsa
        /// şifreyi güncellemek niyetli; yazmazsa mevcut kayıttaki değere dokunulmaz.</summary>
        public string PlainPassword { get; set; } = "";
        public string FromAddress { get; set; } = "";
        public string FromName { get; set; } = "";
    }

    /// <summary>Kural formunun modeli — select alanları string tutulur (bkz. <c>EmailProfileFormModel</c>).</summary>
    private sealed class EmailRuleFormModel
    {
        /// <summary>
        /// Null means a new rule. It is also used to decide whether a delete clears the form.
        /// </summary>
        public long? Id { get; set; }

        public string RuleName { get; set; } = "";
        public string EntityKey { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public bool FireOnInsert { get; set; } = true;
        public bool FireOnUpdate { get; set; } = true;
        /// <summary>
        /// Defaults to 0. It is stored exactly as entered, with no range check on this page.
        /// </summary>
        public int Priority { get; set; }
        public string ConditionJson { get; set; } = "";

        /// <summary>"System" | "Custom".</summary>
        public string EmailSettingMode { get; set; } = "System";

        /// <summary>
        /// Optional. NullIfEmpty turns a blank value into null when the rule is saved.
        /// </summary>
        public string ProfileKey { get; set; } = "";

        // Custom override
        public string SmtpHost { get; set; } = "";
        /// <summary>
        /// Unlike the profile form, this has no default port, so a new rule stores null unless a
        /// port is entered.
        /// </summary>
        public int? SmtpPort { get; set; }
        public bool UseSsl { get; set; } = true;

        /// <summary>String — boş seçenek ("__default__") = <c>AuthMode</c> <c>null</c> kalır,
        /// Basic/None seçilince kolonun kendi string değeriyle aynı.</summary>
        public string AuthMode { get; set; } = "__default__";
        public string SmtpUser { get; set; } = "";

        // Gönderim override
        public string PlainPassword { get; set; } = "";
        public string FromAddress { get; set; } = "";
        public string FromName { get; set; } = "";
        /// <summary>
        /// Stored as entered after trimming. The text is not split or checked here.
        /// </summary>
        public string ToAddresses { get; set; } = "";
        public string CcAddresses { get; set; } = "";
        public string BccAddresses { get; set; } = "";

        // Konu/Gövde
        public string Subject { get; set; } = "";
        /// <summary>
        /// Blank subject or body text is saved as null, like every other optional text field on
        /// this form.
        /// </summary>
        public string Body { get; set; } = "";
    }
}
