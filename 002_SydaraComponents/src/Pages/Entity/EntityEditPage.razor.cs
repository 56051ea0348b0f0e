/*
 * Shows a create-or-edit page for one record of a schema-described entity under the "dm" menu,
 * building its render tree by hand. OnParametersSetAsync resets all state, resolves the schema,
 * and then either seeds a blank row with create defaults or loads the existing row by its trimmed
 * primary key. Rendering then picks one state in order: a spinner, a warning, a not-found notice
 * with a back button, or the form. The form is either the schema's EditViewType hosted in
 * DynamicComponent or the generic EntityEdit, both with the same Schema, Model and IsCreate values
 * and the shared Cancel/Save buttons. SaveAsync inserts or updates the row, queues e-mail rules,
 * writes an audit entry, and then either stays on the page or returns to the list.
 */
using System.Collections.Generic;
using Sydara.Audit;
using Sydara.Email;
using Sydara.Components.Views.EditView;
using Sydara.Resources;
using Sydara.Services;
using Sydara.Schema;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Pages.Entity;

/// <summary>Màn hình sửa hoặc thêm mới một bản ghi; route tĩnh dùng URL theo hồ sơ và khóa chính.</summary>
[Authorize]
[Route("/dm/{EntityKey}/new")]
[Route("/dm/{EntityKey}/edit/{PrimaryKey}")]
public class EntityEditPage : ComponentBase
{
    /// <summary>
    /// Inner SVG markup passed as the StartIcon of the back button on the not-found view.
    /// </summary>
    private const string BackIconSvg =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";

    [Parameter] public string EntityKey { get; set; } = "";
    [Parameter] public string? PrimaryKey { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    // Các dịch vụ điều hướng, dữ liệu và localization.
    [Inject] private EntityNavigation Navigation { get; set; } = null!;
    [Inject] private IEntityRepository Repository { get; set; } = null!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private IEmailNotificationQueue EmailNotificationQueue { get; set; } = null!;
    [Inject] private IAuditLogWriter AuditLogWriter { get; set; } = null!;
    /// <summary>
    /// Null until OnParametersSetAsync resolves the schema; rendering reads it together with _error
    /// to choose between the spinner and the warning.
    /// </summary>
    private EntitySchema? _schema;
    /// <summary>
    /// Row bound to the form; it stays null when the primary key matches no row, which selects the
    /// info alert with a back button.
    /// </summary>
    private EntityRow? _model;
    /// <summary>
    /// True when PrimaryKey is null, empty or whitespace only, which is the case on the "/new"
    /// route.
    /// </summary>
    private bool _isCreate;
    private string? _error;
    /// <summary>
    /// Taken from the schema's EditViewType; when it is non-null, the custom form replaces
    /// EntityEdit.
    /// </summary>
    private Type? _customFormType = null;
    /// <summary>
    /// Parameter names handed to DynamicComponent, matched without regard to case; rebuilt on every
    /// parameter set.
    /// </summary>
    private Dictionary<string, object?> _formParameters = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>HangHoa giữ nguyên trang sau lưu; các thực thể khác quay về danh sách.</summary>
    private bool StayOnEditAfterSave =>
        string.Equals(EntityKey?.Trim(), "HangHoa", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Before the schema loads this is just EntityKey; afterwards it is the localized create or
    /// edit label, " - ", and the schema title.
    /// </summary>
    private string PageHeading
    {
        get
        {
            if (_schema is null) return EntityKey;
            var prefix = _isCreate ? $"{L["Shared_Title_Create"]} - " : $"{L["Shared_Title_Edit"]} - ";
            return prefix + _schema.Title;
        }
    }

    /// <summary>
    /// The checks run in a fixed order: no schema and no error means loading, no schema with an
    /// error means resolution failed, schema without a model means the row is missing, and anything
    /// else shows the form.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, PageHeading);
            title.AddMarkupContent(3, " – ");
            title.AddContent(4, L["AppTitle"].Value);
        }));
        builder.CloseComponent();

        // OnParametersSetAsync clears _error and _schema before its first await, so this spinner
        // shows while the schema is being resolved.
        if (_schema is null && string.IsNullOrEmpty(_error))
        {
            builder.OpenComponent<MudProgressCircular>(5);
            builder.AddComponentParameter(6, "Indeterminate", true);
            builder.AddComponentParameter(7, "Class", "ma-4");
            builder.CloseComponent();
            return;
        }

        // A null schema here means _error was set by a catch block in OnParametersSetAsync.
        if (_schema is null)
        {
            builder.OpenComponent<MudAlert>(8);
            builder.AddComponentParameter(9, "Severity", Severity.Warning);
            builder.AddComponentParameter(10, "Class", "ma-4");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(alert => alert.AddContent(12, _error)));
            builder.CloseComponent();
            return;
        }

        if (_model is null)
        {
            builder.OpenComponent<MudAlert>(13);
            builder.AddComponentParameter(14, "Severity", Severity.Info);
            builder.AddComponentParameter(15, "Class", "ma-4");
            // The not-found message is normally in _error; the schema title is only a fallback.
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(alert => alert.AddContent(17, _error ?? _schema?.Title ?? "")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(19);
            builder.AddComponentParameter(20, "Class", "ma-4");
            builder.AddComponentParameter(21, "Variant", Variant.Text);
            builder.AddComponentParameter(22, "StartIcon", BackIconSvg);
            builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(button => button.AddContent(25, L["Shared_Button_BackToList"].Value)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(26);
        builder.AddComponentParameter(27, "Elevation", 0);
        builder.AddComponentParameter(28, "Class", "entity-datatable-card pa-12 ma-6");
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(30);
            paper.AddComponentParameter(31, "Spacing", 3);
            paper.AddAttribute(32, "ChildContent", (RenderFragment)(stack =>
            {
                // Save failures show here above the form, because a failed SaveAsync leaves
                // _schema and _model set.
                if (!string.IsNullOrEmpty(_error))
                {
                    stack.OpenComponent<MudAlert>(33);
                    stack.AddComponentParameter(34, "Severity", Severity.Error);
                    stack.AddComponentParameter(35, "Dense", true);
                    stack.AddAttribute(36, "ChildContent", (RenderFragment)(alert => alert.AddContent(37, _error)));
                    stack.CloseComponent();
                }

                if (_customFormType != null)
                {
                    // DynamicComponent passes every entry of _formParameters, so the custom type
                    // must accept Schema, Model and IsCreate.
                    stack.OpenComponent<DynamicComponent>(38);
                    stack.AddComponentParameter(39, "Type", _customFormType);
                    stack.AddComponentParameter(40, "Parameters", _formParameters);
                    stack.CloseComponent();

                    stack.OpenComponent<MudStack>(42);
                    stack.AddComponentParameter(43, "Row", true);
                    stack.AddComponentParameter(44, "Justify", Justify.FlexEnd);
                    stack.AddComponentParameter(45, "Spacing", 2);
                    stack.AddAttribute(46, "ChildContent", (RenderFragment)BuildFormActions);
                    stack.CloseComponent();
                    // Returning here keeps EntityEdit from rendering as well, so only one form
                    // appears.
                    return;
                }

                // EntityEdit receives the buttons as ActionsContent and places them inside its own
                // layout.
                stack.OpenComponent<EntityEdit>(59);
                stack.AddComponentParameter(60, "Schema", _schema);
                stack.AddComponentParameter(61, "Model", _model);
                stack.AddComponentParameter(62, "IsCreate", _isCreate);
                stack.AddAttribute(63, "ActionsContent", (RenderFragment)BuildFormActions);
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared by both form kinds: Cancel goes to the list without saving, and Save runs SaveAsync.
    /// </summary>
    private void BuildFormActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(button => button.AddContent(4, L["Shared_Button_Cancel"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(5);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.AddComponentParameter(7, "Variant", Variant.Filled);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(button => button.AddContent(10, L["Shared_Button_Save"].Value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// This runs again on every parameter change, for example after a create navigates to the new
    /// key's edit URL. Every field is reset first so the previous record never shows while the next
    /// one loads.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _error = null;
        _model = null;
        _schema = null;
        _customFormType = null;
        _formParameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        _isCreate = string.IsNullOrWhiteSpace(PrimaryKey);

        try
        {
             var schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);
            _schema = schema;

            if (_isCreate)
            {
                _model = new EntityRow();
                // Each column from EnumerateFormColumns gets an empty-string entry first, and
                // ApplyCreateDefaults runs afterwards, so the defaults are not overwritten by
                // those blanks.
                foreach (var c in EntityFormColumns.EnumerateFormColumns(_schema, true))
                    _model[c.Name] = "";
                EntityFormDefaults.ApplyCreateDefaults(_schema, _model);
            }
            else
            {
                // _isCreate is false here, so PrimaryKey is non-blank. It is trimmed for both the
                // lookup and the not-found message.
                var pk = PrimaryKey!.Trim();
                var loaded = await Repository.GetByPrimaryKeyAsync(_schema, pk);
                if (loaded is null)
                {
                    // Returning leaves _model null and _customFormType unset, so the page renders
                    // the info alert with the back button.
                    _error = L["MasterDetailEdit_NoRowFoundForPrimaryKey", pk];
                    return;
                }

                _model = new EntityRow(loaded);
            }

            _customFormType = _schema?.EditViewType;
            if (_customFormType != null && _schema != null && _model != null)
            {
                _formParameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Schema"] = _schema,
                    ["Model"] = _model,
                    ["IsCreate"] = _isCreate
                };
            }
        }
        catch (KeyNotFoundException)
        {
            // Any KeyNotFoundException raised in the try block is reported as an unknown entity
            // named by EntityKey.
            _error = L["EntityList_UnknownEntity", EntityKey];
        }
        catch (Exception ex)
        {
            // Where the failure occurred decides the view: before _schema is set the warning alert
            // shows; after it, either the info alert (no model yet) or the form's error alert.
            _error = ex.Message;
        }
    }

    private void BackToList()
    {
        Navigation.NavigateToList("dm", EntityKey);
    }

    private async Task SaveAsync()
    {
        // Does nothing until both the schema and the row have loaded.
        if (_schema is null || _model is null) return;
        try
        {
            string? pkVal;
            if (_isCreate)
            {
                await Repository.InsertAsync(_schema, _model);
                // On create, the key is read from the model after InsertAsync and may be blank. A
                // blank key only skips the redirect to the edit page below.
                pkVal = _model.GetPrimaryKeyValue(_schema)?.Trim();
            }
            else
            {
                pkVal = _model.GetPrimaryKeyValue(_schema)?.Trim();
                // An update with a blank key stops here with a message, before reaching the
                // repository.
                if (string.IsNullOrWhiteSpace(pkVal))
                {
                    _error = L["MasterDetailEdit_MissingPrimaryKeyShort"];
                    return;
                }

                await Repository.UpdateAsync(_schema, pkVal, _model);
            }

            // Earlier save errors are cleared only after the database write has succeeded.
            _error = null;

            // As the document editors do after a save: the e-mail rules, then the history and its notification.
            var action = _isCreate ? "insert" : "update";
            // If the e-mail queue or the audit writer throws, the catch shows that message even
            // though the row is already saved, and no navigation happens.
            await EmailNotificationQueue.TryEnqueueAfterMasterSaveAsync(new MasterEntitySaveContext
            {
                MasterSchema = _schema, Model = new EntityRow(_model), IsCreate = _isCreate, PrimaryKeyValue = pkVal, MenuId = "dm", Action = action
            });
            await EntitySaveAudit.WriteMasterDetailAsync(EntityKey, _schema, null, _model, null, action, AuditLogWriter);

            // For the entity key matched by StayOnEditAfterSave, a snackbar confirms the save.
            // After a create with a known key the page moves to that key's edit URL, which re-runs
            // OnParametersSetAsync and reloads the row; after an update the page stays as it is.
            if (StayOnEditAfterSave)
            {
                Snackbar.Configuration.PositionClass = "mud-snackbar-location-bottom-right";
                Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);

                if (_isCreate && !string.IsNullOrWhiteSpace(pkVal))
                    Navigation.NavigateToEdit("dm", EntityKey, pkVal, true);

                return;
            }

            // Every other entity goes back to its list after a successful save.
            BackToList();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }
}
