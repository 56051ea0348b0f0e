/*
 * Renders a DropdownEditor for records of the entity named by EntityKey, together with an inline
 * quick-edit dialog for adding or changing one of those records. The dropdown's add and edit
 * buttons call OpenCreateDialogAsync and OpenEditDialogAsync. These resolve the entity schema,
 * fill _entityModel and set _dialogOpen, and the next render passes those fields to
 * EntityQuickEditDialog. SaveAsync inserts or updates through the repository, then selects the
 * saved record by raising ValueChanged and SelectedOptionChanged; CloseDialogAsync discards the
 * dialog state. Failures in opening or saving are logged and shown as a snackbar instead of being
 * thrown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Sydara.Components.Shared.Dialogs;
using Sydara.Resources;
using Sydara.Schema;
using StringComparer = System.StringComparer;

namespace Sydara.Components.Shared;

/// <summary>
/// DropdownEditor cho danh mục theo <see cref="EntityKey"/> (vd: KhoI, NhaCungCap), có dialog thêm mới / sửa nhanh bản ghi.
/// Default ItemTemplate: Display bên trái (Typo Body2), Key bên phải (Typo Caption Color.Secondary). Có thể override bằng cách tự truyền
/// <see cref="ItemTemplate"/>.
/// </summary>
public class EntityDialogDropdownEditor : EntityDialogDropdownEditorBase
{
    /// <summary>Key của entity dùng để lấy schema, vd: KhoI, NhaCungCap, IdCuaHang.</summary>
    [Parameter, EditorRequired]
    public string EntityKey { get; set; } = "";

    /// <summary>Field hiển thị chính, vd: TenKho, TenNCC, TenDpt.</summary>
    [Parameter, EditorRequired]
    public string DisplayField { get; set; } = "";

    /// <summary>
    /// Field dự phòng khi <see cref="DisplayField"/> rỗng sau khi lưu; nếu vẫn rỗng thì dùng khóa chính.
    /// </summary>
    [Parameter]
    public string? DisplayFieldFallback { get; set; }

    /// <summary>Field phụ 1 trong popup ItemTemplate (vd TenNhom của Kho, DiaChi của NCC, TenQuay của Cửa hàng).</summary>
    [Parameter]
    public string? SecondaryField1 { get; set; }

    /// <summary>Field phụ 2 trong popup ItemTemplate (vd DienThoai của NCC).</summary>
    [Parameter]
    public string? SecondaryField2 { get; set; }

    /// <summary>
    /// This SQL is used only when the column's dropdown has no Source or a blank one, as applied in
    /// OnParametersSet.
    /// </summary>
    [Parameter]
    public string? DefaultSourceSql { get; set; }

    /// <summary>
    /// A non-blank value both names the field passed to the inner editor and switches on its
    /// AutoSelectDefaultOnCreate flag.
    /// </summary>
    [Parameter]
    public string? DefaultSelectField { get; set; }

    /// <summary>
    /// Passed through unchanged to the inner editor's AutoSelectDefaultWhenEmpty parameter.
    /// </summary>
    [Parameter]
    public bool AutoSelectDefaultWhenEmpty { get; set; }

    /// <summary>
    /// When null, DefaultItemTemplate is rendered instead.
    /// </summary>
    [Parameter]
    public RenderFragment<DropdownEditorOption>? ItemTemplate { get; set; }

    /// <summary>
    /// Used to resolve the EntitySchema for EntityKey afresh each time a dialog opens.
    /// </summary>
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = null!;
    /// <summary>
    /// Reads the record for editing and performs the insert or update in SaveAsync.
    /// </summary>
    [Inject] private IEntityRepository Repository { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ILogger<EntityDialogDropdownEditor> Logger { get; set; } = null!;
    /// <summary>
    /// Supplies the error and not-found messages; the arguments given with each key fill that
    /// resource's placeholders.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DropdownEditor>(0);
        __builder.AddComponentParameter(1, "Column", Column);
        __builder.AddComponentParameter(2, "Label", ResolvedLabel);
        __builder.AddComponentParameter(3, "Value", Value);
        __builder.AddComponentParameter(4, "IsCreateMode", IsCreateMode);
        // Auto-select on create is derived rather than set directly: it is on exactly when
        // DefaultSelectField is non-blank.
        __builder.AddComponentParameter(5, "AutoSelectDefaultOnCreate", !string.IsNullOrWhiteSpace(DefaultSelectField));
        __builder.AddComponentParameter(6, "AutoSelectDefaultWhenEmpty", AutoSelectDefaultWhenEmpty);
        __builder.AddComponentParameter(7, "DefaultSelectField", DefaultSelectField);
        __builder.AddComponentParameter(8, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, ValueChanged));
        __builder.AddComponentParameter(9, "SelectedOptionChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
        __builder.AddComponentParameter(10, "ItemTemplate", ItemTemplate ?? DefaultItemTemplate);
        // The inner editor's add and edit buttons open the quick dialog here instead of being
        // forwarded to a parent. The edit button's string argument is treated as the primary key
        // by OpenEditDialogAsync.
        __builder.AddComponentParameter(11, "OnAddNewClicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OpenCreateDialogAsync));
        __builder.AddComponentParameter(12, "OnEditClicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OpenEditDialogAsync));
        __builder.AddComponentParameter(13, "Clearable", Clearable);
        __builder.AddComponentParameter(14, "Disabled", Disabled);
        __builder.AddComponentParameter(15, "Class", Class);
        __builder.AddComponentParameter(16, "Variant", Variant);
        __builder.CloseComponent();
        __builder.AddMarkupContent(17, "\r\n\r\n");
        // The dialog sits in this component's own render tree. Cascading a null IMudDialogInstance
        // shadows any instance cascaded from an enclosing dialog, and IsFixed means the value is
        // never re-propagated.
        __builder.OpenComponent<CascadingValue<IMudDialogInstance>>(18);
        __builder.AddComponentParameter(19, "Value", (IMudDialogInstance?)null);
        __builder.AddComponentParameter(20, "IsFixed", true);
        __builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(dialogBuilder =>
        {
            // Schema, model, mode and open state are read from the private fields at render time,
            // so the open and close methods only change fields and the following render shows or
            // hides the dialog. OpenChanged writes back into _dialogOpen whenever the dialog
            // reports a new open state.
            dialogBuilder.OpenComponent<EntityQuickEditDialog>(22);
            dialogBuilder.AddComponentParameter(23, "Schema", _entitySchema);
            dialogBuilder.AddComponentParameter(24, "Model", _entityModel);
            dialogBuilder.AddComponentParameter(25, "IsCreate", _isCreate);
            dialogBuilder.AddComponentParameter(26, "OnSave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, SaveAsync));
            dialogBuilder.AddComponentParameter(27, "OnCancel", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, CloseDialogAsync));
            dialogBuilder.AddComponentParameter(28, "Open", _dialogOpen);
            dialogBuilder.AddComponentParameter(29, "OpenChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, value => _dialogOpen = value));
            dialogBuilder.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Default ItemTemplate: Display bên trái (Typo Body2), Key bên phải (Typo Caption Color.Secondary).
    /// Ngoài ra có thể truyền trực tiếp <see cref="SecondaryField1"/> / <see cref="SecondaryField2"/> để hiển thị dạng 2 dòng phụ.
    /// </summary>
    private RenderFragment<DropdownEditorOption> DefaultItemTemplate
        => context => builder =>
        {
            // Each option is a row: a left column with the display text and up to two secondary
            // lines, and the key pushed to the right. The min-width:0 lets the left column shrink,
            // so text-ellipsis cuts long names instead of widening the row.
            builder.OpenComponent<MudBlazor.MudStack>(30);
            builder.AddComponentParameter(31, "Row", true);
            builder.AddComponentParameter(32, "AlignItems", (MudBlazor.AlignItems?)MudBlazor.AlignItems.Start);
            builder.AddComponentParameter(33, "Justify", (MudBlazor.Justify?)MudBlazor.Justify.SpaceBetween);
            builder.AddComponentParameter(34, "Spacing", 2);
            builder.AddComponentParameter(35, "Class", "flex-grow-1");
            builder.AddComponentParameter(36, "Style", "width:100%; min-width:0;");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.OpenComponent<MudBlazor.MudStack>(38);
                childBuilder.AddComponentParameter(39, "Spacing", 0);
                childBuilder.AddComponentParameter(40, "Class", "flex-grow-1");
                childBuilder.AddComponentParameter(41, "Style", "min-width:0;");
                childBuilder.AddAttribute(42, "ChildContent", (RenderFragment)(colBuilder =>
                {
                    colBuilder.OpenComponent<MudText>(43);
                    colBuilder.AddComponentParameter(44, "Typo", Typo.body2);
                    colBuilder.AddComponentParameter(45, "Class", "text-ellipsis");
                    colBuilder.AddAttribute(46, "ChildContent", (RenderFragment)(t => t.AddContent(47, context.Display)));
                    colBuilder.CloseComponent();
                    
                    // A secondary line is rendered only when its field name is set and that
                    // field's value on the option is non-blank. An option without that data
                    // therefore takes no extra line.
                    if (!string.IsNullOrWhiteSpace(SecondaryField1))
                    {
                        var val = context.GetField(SecondaryField1);
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            colBuilder.OpenComponent<MudText>(48);
                            colBuilder.AddComponentParameter(49, "Typo", Typo.caption);
                            colBuilder.AddComponentParameter(50, "Color", Color.Secondary);
                            colBuilder.AddComponentParameter(51, "Class", "text-ellipsis");
                            colBuilder.AddAttribute(52, "ChildContent", (RenderFragment)(t => t.AddContent(53, val)));
                            colBuilder.CloseComponent();
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(SecondaryField2))
                    {
                        var val = context.GetField(SecondaryField2);
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            colBuilder.OpenComponent<MudText>(54);
                            colBuilder.AddComponentParameter(55, "Typo", Typo.caption);
                            colBuilder.AddComponentParameter(56, "Color", Color.Secondary);
                            colBuilder.AddComponentParameter(57, "Class", "text-ellipsis");
                            colBuilder.AddAttribute(58, "ChildContent", (RenderFragment)(t => t.AddContent(59, val)));
                            colBuilder.CloseComponent();
                        }
                    }
                }));
                childBuilder.CloseComponent();
                
                childBuilder.AddMarkupContent(60, "\r\n            ");
                
                // margin-left:auto keeps the key at the right edge even when the left column is
                // short, and text-no-wrap stops the key from breaking across lines.
                childBuilder.OpenElement(61, "div");
                childBuilder.AddAttribute(62, "class", "d-flex justify-end");
                childBuilder.AddAttribute(63, "style", "margin-left:auto;");
                childBuilder.OpenComponent<MudText>(64);
                childBuilder.AddComponentParameter(65, "Typo", Typo.caption);
                childBuilder.AddComponentParameter(66, "Color", Color.Secondary);
                childBuilder.AddComponentParameter(67, "Class", "text-no-wrap");
                childBuilder.AddAttribute(68, "ChildContent", (RenderFragment)(t => t.AddContent(69, context.Key)));
                childBuilder.CloseComponent();
                childBuilder.CloseElement();
            }));
            builder.CloseComponent();
        };

    protected override void OnParametersSet()
    {
        // Gắn DefaultSourceSql khi Column chưa có Source.
        Column.Dropdown ??= new EntityDropdownDefinition();

        // Whitespace counts as missing here, so a Source made of spaces is replaced, while a
        // Source with content always takes precedence over DefaultSourceSql. The check runs on
        // every parameter set, but once assigned the Source is no longer blank.
        if (string.IsNullOrWhiteSpace(Column.Dropdown.Source) && !string.IsNullOrWhiteSpace(DefaultSourceSql))
        {
            Column.Dropdown.Source = DefaultSourceSql;
        }
    }

    private async Task OpenCreateDialogAsync()
    {
        try
        {
            // A failure resolving the schema is caught below, and since _dialogOpen is not set on
            // that path, the dialog is not opened.
            _entitySchema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);
            _isCreate = true;

            // Build empty entity row matching form columns
            _entityModel = new EntityRow();
            // Each form column gets an empty string, so the dialog starts with a value for every
            // field rather than missing keys.
            foreach (var c in EntityFormColumns.EnumerateFormColumns(_entitySchema, true))
            {
                _entityModel[c.Name] = "";
            }

            // Set last, so the dialog opens only once the schema and the empty model are both in
            // place.
            _dialogOpen = true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to open create dialog for {EntityKey}", EntityKey);
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    private async Task OpenEditDialogAsync(string? pk)
    {
        // A null, empty or blank key returns without any message or dialog; otherwise the trimmed
        // key is used for the lookup and in the log.
        var pkVal = (pk ?? "").Trim();
        if (string.IsNullOrWhiteSpace(pkVal)) return;

        try
        {
            _entitySchema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);
            _isCreate = false;

            _entityModel = await Repository.GetByPrimaryKeyAsync(_entitySchema, pkVal, false);
            // A missing record shows a warning and leaves the dialog closed, although
            // _entitySchema and _isCreate have already been replaced at this point.
            if (_entityModel is null)
            {
                Snackbar.Add(L["EntityDropdown_RecordNotFound", EntityKey], Severity.Warning);
                return;
            }

            _dialogOpen = true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to open edit dialog for {EntityKey} pk {Pk}.", EntityKey, pkVal);
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    private async Task SaveAsync()
    {
        // Without both a schema and a model, for instance after CloseDialogAsync has cleared them,
        // the method returns with nothing saved.
        if (_entitySchema is null || _entityModel is null) return;

        try
        {
            if (_isCreate)
            {
                await Repository.InsertAsync(_entitySchema, _entityModel);
            }
            else
            {
                // The update is keyed by the primary key as it stands in the edited model. A blank
                // key throws, and the catch below turns that into an error snackbar.
                var pkValNew = _entityModel.GetPrimaryKeyValue(_entitySchema)?.Trim();
                if (string.IsNullOrWhiteSpace(pkValNew))
                {
                    throw new InvalidOperationException("Primary key is missing after edit.");
                }

                await Repository.UpdateAsync(
                    _entitySchema,
                    pkValNew,
                    _entityModel);
            }

            // After save: set the saved record as selected value
            var savedPk = _entityModel.GetPrimaryKeyValue(_entitySchema)?.Trim();
            // A saved record with no primary key is not selected, and the method returns before
            // _dialogOpen is cleared.
            if (string.IsNullOrWhiteSpace(savedPk)) return;

            // The display text falls back in three steps. For example, if DisplayField TenKho is
            // blank and DisplayFieldFallback is unset, a record with key K01 is shown as K01.
            var displayName = _entityModel.GetValue(DisplayField, "").Trim();
            if (string.IsNullOrWhiteSpace(displayName) &&
                !string.IsNullOrWhiteSpace(DisplayFieldFallback))
            {
                displayName = _entityModel.GetValue(DisplayFieldFallback, "").Trim();
            }
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = savedPk;

            // Every form column's value is copied under a case-insensitive key, so the option
            // carries the saved record's form fields to whoever handles SelectedOptionChanged.
            var bagData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in _entitySchema.GetFormColumns())
            {
                bagData[c.Name] = _entityModel.GetValue(c.Name, "");
            }

            var option = new DropdownEditorOption(
                savedPk,
                displayName,
                displayName,
                null,
                bagData);

            // ValueChanged is raised first and unconditionally; SelectedOptionChanged follows only
            // when a handler is bound.
            await ValueChanged.InvokeAsync(savedPk);
            if (SelectedOptionChanged.HasDelegate)
                await SelectedOptionChanged.InvokeAsync(option);

            // Reached only after a successful save and selection. If anything above throws, the
            // dialog stays open with the edited model intact.
            _dialogOpen = false;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to save dialog for {EntityKey}", EntityKey);
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Clearing the schema and model makes any later SaveAsync return at its guard, and the next
    /// open rebuilds both from scratch.
    /// </summary>
    private Task CloseDialogAsync()
    {
        _dialogOpen = false;
        _entityModel = null;
        _entitySchema = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dialog state written by the open, save and close methods and read by BuildRenderTree on each
    /// render.
    /// </summary>
    private bool _dialogOpen;
    private bool _isCreate;
    private EntitySchema? _entitySchema;
    private EntityRow? _entityModel;
}
