/*
 * Renders a customer picker in one of two ways, chosen by UseQuickCreate. When it is set, the
 * component draws a DropdownEditor with its own item template and add and edit buttons, plus an
 * inline EntityQuickEditDialog. Otherwise it hands the work to EntityDialogDropdownEditor with
 * fixed display and source settings. Both paths send selection through OnSelectedOptionChanged,
 * which fills name, address, phone and birthday into BindColumnsChanged before passing the option
 * on. Editing keeps the loaded schema and row in shared fields until SaveEditAsync writes them
 * back or CloseEditDialogAsync clears them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Sydara.Components.Shared.Dialogs;
using Sydara.Resources;
using Sydara.Schema;

namespace Sydara.Components.Shared;

public class KhachHangDropdownEditor : EntityDialogDropdownEditorBase
{
    private const string EntityKey = "KhachHang";
    /// <summary>
    /// Query assigned to Column.Dropdown.Source in OnParametersSet when the column has none. Code
    /// and Label are aliased for the dropdown, and TenKH, DiaChi, DienThoai and SinhNhat are the
    /// fields OnSelectedOptionChanged reads back. Rows with Huy set are excluded, and a null Huy
    /// counts as 0.
    /// </summary>
    private const string DefaultSourceSql = "select Code = a.MaKH,Label = a.TenKH_V, TenKH=a.TenKH_V,a.MaKH , a.DiaChi, a.DienThoai, a.MaBG, a.SinhNhat  from S00T_KhachHang a where isnull(a.Huy, 0) = 0";
    /// <summary>
    /// Edit state shared by OpenEditDialogAsync, SaveEditAsync, CloseEditDialogAsync and the inline
    /// dialog's Open binding; the schema and model stay null until a record is loaded.
    /// </summary>
    bool _editDialogOpen;
    EntitySchema? _entitySchema;
    EntityRow? _entityModel;

    [Parameter] public bool UseQuickCreate { get; set; }

    [Inject] IDialogService DialogService { get; set; } = default!;
    [Inject] ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] IEntityRepository Repository { get; set; } = default!;
    [Inject] ISnackbar Snackbar { get; set; } = default!;
    [Inject] Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Quick-create mode: the plain DropdownEditor gets add and edit callbacks that are handled
        // in this class rather than inside EntityDialogDropdownEditor.
        if (UseQuickCreate)
        {
            builder.OpenComponent<DropdownEditor>(0);
            builder.AddComponentParameter(1, "Column", Column);
            builder.AddComponentParameter(2, "Label", ResolvedLabel);
            builder.AddComponentParameter(3, "Value", Value);
            builder.AddComponentParameter(4, "IsCreateMode", IsCreateMode);
            builder.AddComponentParameter(5, "ValueChanged", ValueChanged);
            // Selection goes through OnSelectedOptionChanged so the autofill dictionary is raised
            // before the parent's SelectedOptionChanged.
            builder.AddComponentParameter(6, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, OnSelectedOptionChanged));
            builder.AddComponentParameter(7, "ItemTemplate", DefaultItemTemplate);
            builder.AddComponentParameter(8, "OnAddNewClicked", EventCallback.Factory.Create(this, OpenQuickCreateDialogAsync));
            builder.AddComponentParameter(9, "OnEditClicked", EventCallback.Factory.Create<string>(this, OpenEditDialogAsync));
            builder.AddComponentParameter(10, "Clearable", Clearable);
            builder.AddComponentParameter(11, "Disabled", Disabled);
            builder.AddComponentParameter(12, "Class", Class);
            builder.AddComponentParameter(13, "Variant", Variant);
            builder.CloseComponent();

            // A fixed null IMudDialogInstance is cascaded around the inline dialog, shadowing any
            // instance cascaded from an enclosing MudBlazor dialog.
            builder.OpenComponent<CascadingValue<IMudDialogInstance?>>(14);
            builder.AddComponentParameter(15, "Value", (IMudDialogInstance?)null);
            builder.AddComponentParameter(16, "IsFixed", true);
            builder.AddComponentParameter(
                17,
                "ChildContent",
                (RenderFragment)(dialog =>
                {
                    // Rendered on every pass, even while closed; visibility follows
                    // _editDialogOpen, and IsCreate is false because this dialog only edits a
                    // customer loaded by OpenEditDialogAsync.
                    dialog.OpenComponent<EntityQuickEditDialog>(18);
                    dialog.AddComponentParameter(19, "Schema", _entitySchema);
                    dialog.AddComponentParameter(20, "Model", _entityModel);
                    dialog.AddComponentParameter(21, "IsCreate", false);
                    dialog.AddComponentParameter(22, "OnSave", EventCallback.Factory.Create(this, SaveEditAsync));
                    dialog.AddComponentParameter(23, "OnCancel", EventCallback.Factory.Create(this, CloseEditDialogAsync));
                    dialog.AddComponentParameter(24, "Open", _editDialogOpen);
                    // Keeps _editDialogOpen in step when the dialog closes itself, so the next
                    // render does not reopen it.
                    dialog.AddComponentParameter(25, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => _editDialogOpen = value));
                    dialog.CloseComponent();
                }));
            builder.CloseComponent();
            return;
        }

        // Default mode: EntityDialogDropdownEditor does its own lookup by EntityKey, showing
        // TenKH_V with DienThoai as the secondary line.
        builder.OpenComponent<EntityDialogDropdownEditor>(26);
        builder.AddComponentParameter(27, "Column", Column);
        builder.AddComponentParameter(28, "Label", ResolvedLabel);
        builder.AddComponentParameter(29, "EntityKey", EntityKey);
        builder.AddComponentParameter(30, "IsCreateMode", IsCreateMode);
        builder.AddComponentParameter(31, "DisplayField", "TenKH_V");
        builder.AddComponentParameter(32, "DisplayFieldFallback", "TenKH_V");
        builder.AddComponentParameter(33, "SecondaryField1", "DienThoai");
        builder.AddComponentParameter(34, "DefaultSourceSql", "select Code = a.MaKH,Label = a.TenKH_V, TenKH=a.TenKH_V,a.MaKH , a.DiaChi, a.DienThoai, a.MaBG  from S00T_KhachHang a where isnull(a.Huy, 0) = 0");
        builder.AddComponentParameter(35, "Value", Value);
        builder.AddComponentParameter(36, "ValueChanged", ValueChanged);
        builder.AddComponentParameter(37, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, OnSelectedOptionChanged));
        builder.AddComponentParameter(38, "BindColumnsChanged", BindColumnsChanged);
        builder.AddComponentParameter(39, "Clearable", Clearable);
        builder.AddComponentParameter(40, "Disabled", Disabled);
        builder.AddComponentParameter(41, "Class", Class);
        builder.AddComponentParameter(42, "Variant", Variant);
        builder.CloseComponent();
    }

    /// <summary>
    /// Item layout for the quick-create dropdown: the display text sits on the left with the
    /// DienThoai phone below it when present, and the option key sits on the right in a caption
    /// that does not wrap. The min-width:0 styles let the text-ellipsis classes truncate long names
    /// inside the flex row.
    /// </summary>
    RenderFragment<DropdownEditorOption> DefaultItemTemplate => context => builder =>
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddAttribute(1, nameof(MudStack.Row), true);
        builder.AddAttribute(2, nameof(MudStack.AlignItems), AlignItems.Start);
        builder.AddAttribute(3, nameof(MudStack.Justify), Justify.SpaceBetween);
        builder.AddAttribute(4, nameof(MudStack.Spacing), 2);
        builder.AddAttribute(5, nameof(MudStack.Class), "flex-grow-1");
        builder.AddAttribute(6, nameof(MudStack.Style), "width:100%; min-width:0;");
        builder.AddAttribute(
            7,
            "ChildContent",
            (RenderFragment)(child =>
            {
                child.OpenComponent<MudStack>(0);
                child.AddAttribute(1, nameof(MudStack.Spacing), 0);
                child.AddAttribute(2, nameof(MudStack.Class), "flex-grow-1");
                child.AddAttribute(3, nameof(MudStack.Style), "min-width:0;");
                child.AddAttribute(
                    4,
                    "ChildContent",
                    (RenderFragment)(top =>
                    {
                        top.OpenComponent<MudText>(0);
                        top.AddAttribute(1, nameof(MudText.Typo), Typo.body2);
                        top.AddAttribute(2, nameof(MudText.Class), "text-ellipsis");
                        top.AddAttribute(3, "ChildContent", (RenderFragment)(ct => ct.AddContent(0, context.Display)));
                        top.CloseComponent();

                        // The phone line is emitted only when it is non-blank; its sequence
                        // numbers stay fixed whether or not it renders.
                        var phone = context.GetField("DienThoai");
                        if (!string.IsNullOrWhiteSpace(phone))
                        {
                            top.OpenComponent<MudText>(4);
                            top.AddAttribute(5, nameof(MudText.Typo), Typo.caption);
                            top.AddAttribute(6, nameof(MudText.Color), Color.Secondary);
                            top.AddAttribute(7, nameof(MudText.Class), "text-ellipsis");
                            top.AddAttribute(8, "ChildContent", (RenderFragment)(ct => ct.AddContent(0, phone)));
                            top.CloseComponent();
                        }
                    }));
                child.CloseComponent();

                child.AddMarkupContent(7, "\r\n          ");
                child.OpenComponent<MudText>(8);
                child.AddAttribute(9, nameof(MudText.Typo), Typo.caption);
                child.AddAttribute(10, nameof(MudText.Color), Color.Secondary);
                child.AddAttribute(11, nameof(MudText.Class), "text-no-wrap");
                child.AddAttribute(12, "ChildContent", (RenderFragment)(childRow => childRow.AddContent(0, context.Key)));
                child.CloseComponent();
            }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Ensures the column has a dropdown definition with a source before rendering. A source the
    /// column already has is kept; only a null, empty or whitespace source is replaced by
    /// DefaultSourceSql. This changes the Column object passed in by the parent.
    /// </summary>
    protected override void OnParametersSet()
    {
        Column.Dropdown ??= new EntityDropdownDefinition();
        if (string.IsNullOrWhiteSpace(Column.Dropdown.Source))
        {
            Column.Dropdown.Source = DefaultSourceSql;
        }
    }

    /// <summary>
    /// Autofill is built only when a parent listens. TenKH falls back from the TenKH field to the
    /// option's Display and then to an empty string, and the other fields fall back to an empty
    /// string. The same fallbacks apply when option is null. SelectedOptionChanged is raised
    /// afterwards in every case.
    /// </summary>
    private async Task OnSelectedOptionChanged(DropdownEditorOption option)
    {
        if (BindColumnsChanged.HasDelegate)
        {
            var autofill = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["TenKH"] = option?.GetField("TenKH") ?? option?.Display ?? "",
                ["DiaChi"] = option?.GetField("DiaChi") ?? "",
                ["DienThoai"] = option?.GetField("DienThoai") ?? "",
                ["SinhNhat"] = option?.GetField("SinhNhat") ?? "",
            };

            await BindColumnsChanged.InvokeAsync(autofill);
        }

        await SelectedOptionChanged.InvokeAsync(option);
    }

    /// <summary>
    /// Shows KhachHangQuickCreateDialog and applies its result; a null result, a canceled dialog,
    /// or data of another type leaves the current value unchanged.
    /// </summary>
    private async Task OpenQuickCreateDialogAsync()
    {
        var options = new DialogOptions
        {
            CloseButton = true,
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Large,
            FullWidth = true,
        };

        var dialog = await DialogService.ShowAsync<KhachHangQuickCreateDialog>(L["KhachHang_QuickCreate_Title"], options);
        var result = await dialog.Result;
        if (result is null || result.Canceled || result.Data is not KhachHangQuickCreateResult created)
            return;

        await ApplyQuickCreateResultAsync(created);
    }

    /// <summary>
    /// Turns the created customer into a dropdown option keyed by the trimmed MaKH, with the
    /// trimmed name as its label or the code when the name is empty. For example, MaKH " KH01 "
    /// with an empty name gives key and label KH01. Listeners receive autofill first, then the
    /// option, then ValueChanged.
    /// </summary>
    private async Task ApplyQuickCreateResultAsync(KhachHangQuickCreateResult created)
    {
        string maKh = created.MaKH.Trim();
        string tenKh = created.TenKH_V.Trim();
        string label = string.IsNullOrEmpty(tenKh) ? maKh : tenKh;

        var record = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["TenKH"] = tenKh,
            ["DiaChi"] = created.DiaChi,
            ["DienThoai"] = created.DienThoai,
            ["MaKH"] = maKh,
            ["SinhNhat"] = "",
        };

        var option = new DropdownEditorOption(maKh, label, label, null, record);

        if (BindColumnsChanged.HasDelegate)
        {
            var autofill = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["TenKH"] = tenKh,
                ["DiaChi"] = created.DiaChi,
                ["DienThoai"] = created.DienThoai,
                ["SinhNhat"] = "",
            };
            await BindColumnsChanged.InvokeAsync(autofill);
        }

        await SelectedOptionChanged.InvokeAsync(option);
        await ValueChanged.InvokeAsync(maKh);
    }

    /// <summary>
    /// Loads the customer with the given key into the shared edit fields and opens the inline
    /// dialog. A null or blank key does nothing. A missing record shows a warning and leaves the
    /// dialog closed, and any exception from schema resolution or loading appears as an error
    /// snackbar.
    /// </summary>
    private async Task OpenEditDialogAsync(string? pk)
    {
        var pkVal = (pk ?? "").Trim();
        if (string.IsNullOrWhiteSpace(pkVal)) return;
        try
        {
            _entitySchema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey, default);
            _entityModel = await Repository.GetByPrimaryKeyAsync(_entitySchema, pkVal, false, default);
            if (_entityModel is null)
            {
                Snackbar.Add(L["EntityDropdown_RecordNotFound", EntityKey], Severity.Warning);
                return;
            }

            _editDialogOpen = true;
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    private async Task SaveEditAsync()
    {
        // Nothing to save unless OpenEditDialogAsync loaded both the schema and the model.
        if (_entitySchema is null || _entityModel is null) return;
        try
        {
            var pkVal = _entityModel.GetPrimaryKeyValue(_entitySchema)?.Trim();
            // A blank key after editing is thrown so it lands in the error snackbar below, and the
            // dialog stays open.
            if (string.IsNullOrWhiteSpace(pkVal)) throw new InvalidOperationException("Primary key is missing after edit.");
            await Repository.UpdateAsync(_entitySchema, pkVal, _entityModel, default);

            // The label falls back to the key when TenKH_V is blank.
            var label = _entityModel.GetValue("TenKH_V", "").Trim();
            if (string.IsNullOrWhiteSpace(label)) label = pkVal;

            var record = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // The option's record holds every form column of the schema, not only the autofill
            // fields.
            foreach (var c in _entitySchema.GetFormColumns())
            {
                record[c.Name] = _entityModel.GetValue(c.Name, "");
            }

            var option = new DropdownEditorOption(pkVal, label, label, null, record);

            if (BindColumnsChanged.HasDelegate)
            {
                var autofill = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["TenKH"] = _entityModel.GetValue("TenKH_V", "").Trim(),
                    ["DiaChi"] = _entityModel.GetValue("DiaChi", "").Trim(),
                    ["DienThoai"] = _entityModel.GetValue("DienThoai", "").Trim(),
                    ["SinhNhat"] = _entityModel.GetValue("SinhNhat", "").Trim(),
                };
                await BindColumnsChanged.InvokeAsync(autofill);
            }

            // Unlike the quick-create path, the value is raised here before the option.
            await ValueChanged.InvokeAsync(pkVal);
            await SelectedOptionChanged.InvokeAsync(option);
            // The dialog closes only after the update and all callbacks succeed; a failure leaves
            // it open with the edited model intact.
            _editDialogOpen = false;
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Cancel path: closes the dialog and drops the loaded model and schema, so SaveEditAsync does
    /// nothing until a record is loaded again.
    /// </summary>
    private Task CloseEditDialogAsync()
    {
        _editDialogOpen = false;
        _entityModel = null;
        _entitySchema = null;
        return Task.CompletedTask;
    }
}
