using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Components.Shared.Forms;
using Sydara.Components.Views.MasterView;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Sydara.Components.Shared.Dialogs;

public class EntityQuickEditDialog : ComponentBase
{
    [Inject]
    private IEntityRepository Repository { get; set; } = default!;

    [Inject]
    private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Inject]
    private ILogger<EntityQuickEditDialog> Logger { get; set; } = default!;

    [Inject]
    private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;

    [Inject]
    private AppDatabase AppDb { get; set; } = default!;

    [Parameter]
    public bool ApplyCreateHydration { get; set; } = true;

    private static readonly string[] StructuredLocations = { "top", "right", "bottom", "toolbar" };

    private static readonly DialogOptions EditDialogOptions = new()
    {
        FullWidth = true,
        MaxWidth = MaxWidth.ExtraExtraLarge,
        CloseOnEscapeKey = true,
        BackdropClick = false
    };

    private bool _lastOpen;
    private bool _saveBusy;
    private string? _saveError;
    /// <summary>
    /// Tracks whether an async <see cref="OnParametersSetAsync"/> load has started but not finished,
    /// so <see cref="BuildRenderTree"/> can show a loading UI instead of the empty form during schema/row loading.
    /// </summary>
    private bool _loading;
    private bool _schemaLoadedFromKey;
    private bool _modelLoadedFromKey;

    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    [Parameter]
    public EntitySchema? Schema { get; set; }

    [Parameter]
    public EntityRow? Model { get; set; }

    [Parameter]
    public bool IsCreate { get; set; }

    [Parameter]
    public EventCallback OnSave { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>Full <c>EntityKey</c> string used to lazily load schema when only primitive params flow.</summary>
    [Parameter]
    public string? EntityKey { get; set; }

    /// <summary>Primary-key value used to lazily load the row when only primitive params flow.</summary>
    [Parameter]
    public string? PrimaryKey { get; set; }

    /// <summary>
    /// Explicit display column order. When <see langword="null"/>, the schema's natural ordering
    /// (via <c>EntitySchema.Columns</c>) is used.
    /// </summary>
    [Parameter]
    public List<string>? Columns { get; set; }

    /// <summary>
    /// Optional field defaults applied to the fresh create model (must match <see cref="EntitySchema.Columns"/> names).
    /// Values are passed through as entered from query strings; complex types may require extending this mapper.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<string, string>? CreatePrefill { get; set; }

    /// <summary>
    /// When <see langword="true"/>, the content is rendered without the Mud dialog surface (for use inside an existing <see cref="MudDialog"/> / <c>MudDialogContent</c>).
    /// </summary>
    [Parameter]
    public bool InlineContentOnly { get; set; }

    /// <summary>Optional content rendered between the fields panel and dialog actions (e.g. a child grid for detail rows).</summary>
    [Parameter]
    public RenderFragment? AdditionalContent { get; set; }

    /// <summary>
    /// When <see langword="true"/>, the required-fields status line is omitted (inline header still shows entry mode).
    /// Used by <c>MasterGridForm</c> so <c>MasterView</c> can show loaded/detail hints outside the prefab slot only.
    /// </summary>
    [Parameter]
    public bool SuppressMasterOnlyHint { get; set; }

    /// <summary>Vertical scroll container for the fields grid (CSS <c>style</c>), e.g. <c>max-height:calc(100vh - 280px); overflow-y:auto;</c>.</summary>
    [Parameter]
    public string? BodyScrollStyle { get; set; }

    /// <summary>When <see langword="true"/>, skips columns with <see cref="EntityColumn.QuickEdit"/> == <see langword="false"/> for the fields/other/detail tabs.</summary>
    [Parameter]
    public bool ApplyQuickCreateColumnFilter { get; set; }

    /// <summary>
    /// Child schema for a single detail row inside the master panel (e.g. StockVoucherDetails under
    /// <c>sk_ThuTonDauKy_quickcreate</c>). When set, the dialog body shows a detail section.
    /// <see langword="null"/> for regular quick-edit usage.
    /// </summary>
    [Parameter]
    public EntitySchema? DetailSchema { get; set; }

    /// <summary>In-memory detail row bound for the detail section.</summary>
    [Parameter]
    public EntityRow? DetailModel { get; set; }

    /// <summary>Header text shown above the detail form fields (e.g. "Vật tư").</summary>
    [Parameter]
    public string? DetailSectionTitle { get; set; }

    /// <summary>
    /// Optional callback for dropdown selections captured inside the detail form. Receives
    /// <c>(fieldName, selectedOption)</c>; the host can use it to recalculate master totals (e.g. TongTien).
    /// </summary>
    [Parameter]
    public EventCallback<(string fieldName, DropdownEditorOption option)> DetailDropdownOptionChanged { get; set; }

    /// <summary>Optional callback fired after detail form fields change.</summary>
    [Parameter]
    public EventCallback DetailFormChanged { get; set; }

    /// <summary>
    /// Optional callback fired after master <see cref="Model"/> fields change (create flow). Use to refresh
    /// read-only summary labels bound to header fields when detail totals are recalculated.
    /// </summary>
    [Parameter]
    public EventCallback OnModelEdited { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While loading, inline hosts get only the spinner, because they already supply their own
        // dialog surface. Standalone use gets a full shell whose only action is Cancel.
        if (_loading)
        {
            if (InlineContentOnly)
            {
                RenderLoadingIndicator(builder);
                return;
            }

            RenderDialogShell(builder, RenderLoadingTitle, RenderLoadingIndicator, RenderLoadingActions);
            return;
        }

        if (InlineContentOnly)
        {
            RenderBody(builder);
            return;
        }

        RenderDialogShell(builder, RenderTitle, RenderBody, RenderActions);
    }

    private void RenderDialogShell(RenderTreeBuilder builder, RenderFragment title, RenderFragment content, RenderFragment actions)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // When hosted by the dialog service (cascaded MudDialog present), the surface is always
        // visible. Otherwise the Open parameter drives visibility.
        builder.AddComponentParameter(1, "Visible", MudDialog is not null || Open);
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, OnDialogVisibleChanged));
        builder.AddComponentParameter(3, "Options", EditDialogOptions);
        builder.AddComponentParameter(4, "Gutters", true);
        builder.AddComponentParameter(5, "TitleContent", title);
        builder.AddComponentParameter(6, "DialogContent", content);
        builder.AddComponentParameter(7, "DialogActions", actions);
        builder.CloseComponent();
    }

    private void RenderLoadingTitle(RenderTreeBuilder builder)
    {
        RenderTitleText(builder, L["Shared_Title_Loading"].Value);
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        string mode = IsCreate ? L["Shared_Title_Create"].Value : L["Shared_Title_Edit"].Value;
        RenderTitleText(builder, Schema is not null ? mode + " " + Schema.Title : mode);
    }

    private static void RenderTitleText(RenderTreeBuilder builder, string text)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Class", "mb-0");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
    }

    private static void RenderLoadingIndicator(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-center align-center my-8");
        builder.OpenComponent<MudProgressCircular>(2);
        builder.AddComponentParameter(3, "Color", Color.Primary);
        builder.AddComponentParameter(4, "Indeterminate", true);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EntityQuickEditDialogBody>(0);
        builder.AddComponentParameter(1, "Schema", Schema);
        builder.AddComponentParameter(2, "Model", Model);
        builder.AddComponentParameter(3, "IsCreate", IsCreate);
        builder.AddComponentParameter(4, "SaveError", _saveError);
        builder.AddComponentParameter(5, "SuppressMasterOnlyHint", SuppressMasterOnlyHint);
        builder.AddComponentParameter(6, "ApplyQuickCreateColumnFilter", ApplyQuickCreateColumnFilter);
        builder.AddComponentParameter(7, "DisplayColumns", Columns);
        builder.AddComponentParameter(8, "DetailSchema", DetailSchema);
        builder.AddComponentParameter(9, "DetailModel", DetailModel);
        builder.AddComponentParameter(10, "DetailSectionTitle", DetailSectionTitle);
        builder.AddComponentParameter(11, "DetailDropdownOptionChanged", DetailDropdownOptionChanged);
        builder.AddComponentParameter(12, "DetailFormChanged", DetailFormChanged);
        builder.AddComponentParameter(13, "AdditionalContent", AdditionalContent);
        builder.AddComponentParameter(14, "OnModelEdited", OnModelEdited);
        builder.AddComponentParameter(15, "ScrollStyle", BodyScrollStyleResolved);
        builder.CloseComponent();
    }

    private void RenderLoadingActions(RenderTreeBuilder builder)
    {
        RenderCancelButton(builder, false);
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        RenderCancelButton(builder, _saveBusy);

        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Color", Color.Primary);
        builder.AddComponentParameter(2, "Variant", Variant.Filled);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddComponentParameter(4, "Disabled", _saveBusy || Model is null);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
        {
            if (_saveBusy)
            {
                content.OpenComponent<MudProgressCircular>(0);
                content.AddComponentParameter(1, "Class", "mr-2");
                content.AddComponentParameter(2, "Size", Size.Small);
                content.AddComponentParameter(3, "Indeterminate", true);
                content.CloseComponent();
            }

            content.AddContent(4, L["Shared_Button_Save"].Value);
        }));
        builder.CloseComponent();
    }

    private void RenderCancelButton(RenderTreeBuilder builder, bool disabled)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddComponentParameter(3, "Disabled", disabled);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Shared_Button_Cancel"].Value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Location matching is ordinal, so callers must pass the lowercase trimmed form produced by
    /// NormalizeLocation. A blank column location counts as "info". Hidden columns are always
    /// excluded. The quick-create filter drops only columns whose QuickEdit is explicitly false, so
    /// columns with QuickEdit unset still appear.
    /// </summary>
    public static IReadOnlyList<EntityColumn> GetColumnsByLocation(EntitySchema schema, string location, bool quickCreateFilter)
    {
        if (schema is null)
        {
            return Array.Empty<EntityColumn>();
        }

        return schema.Columns
            .Where(c => string.Equals(NormalizeLocation(c.Location), location, StringComparison.Ordinal))
            .Where(c => !c.Hidden)
            .Where(c => !quickCreateFilter || c.QuickEdit != false)
            .ToList();
    }

    /// <summary>Other tab: location not in the structured set (includes unknown / uncommon values).</summary>
    public static IReadOnlyList<EntityColumn> GetOtherColumns(EntitySchema schema, bool quickCreateFilter)
    {
        if (schema is null)
        {
            return Array.Empty<EntityColumn>();
        }

        // Includes "info", blank and unrecognised locations: anything outside StructuredLocations
        // after normalisation.
        return schema.Columns
            .Where(c =>
            {
                var loc = NormalizeLocation(c.Location);
                return !StructuredLocations.Contains(loc);
            })
            .Where(c => !c.Hidden)
            .Where(c => !quickCreateFilter || c.QuickEdit != false)
            .ToList();
    }

    private static string NormalizeLocation(string? location)
    {
        // For example, " Top " becomes "top", and null or whitespace becomes "info".
        return string.IsNullOrWhiteSpace(location) ? "info" : location.Trim().ToLowerInvariant();
    }

    private string BodyScrollStyleResolved =>
        string.IsNullOrWhiteSpace(BodyScrollStyle)
            ? "max-height:calc(100vh - 240px); overflow-y:auto; padding-right:4px;"
            : BodyScrollStyle.Trim();

    /// <summary>
    /// Loads only on the first open pass (tracked by _lastOpen), so later parameter updates while
    /// open keep the user's edits. Closing resets the flag and clears any save error, so the next
    /// open loads and hydrates again.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Prefer the explicit `Open` parameter (set by MasterView / callers) because `MudDialog`
        // is cascading and may not be populated at the first `OnParametersSetAsync` pass even
        // when the dialog is actually open.
        if (!Open && MudDialog is null)
        {
            _lastOpen = false;
            _saveError = null;
            if (_modelLoadedFromKey)
            {
                Model = null;
                _modelLoadedFromKey = false;
            }

            if (_schemaLoadedFromKey)
            {
                Schema = null;
                _schemaLoadedFromKey = false;
            }
        }
        else if (!_lastOpen)
        {
            // Hydrate Schema / Model from primitives when only primitive params were supplied
            // (e.g. from VouchersQuickCreateDialog for MasterView, which renders via DynamicComponent
            // without the framework wiring complex typed parameters across the boundary).
            // The loading state is only shown when async work is actually required to avoid a
            // flicker on every standard (synchronous-only) dialog open.
            bool needsLoad = Schema is null && !string.IsNullOrWhiteSpace(EntityKey)
                             || Model is null && (IsCreate || !string.IsNullOrWhiteSpace(PrimaryKey));
            // The spinner is shown only when async work is really needed. Opening with Schema and
            // Model already supplied renders the form at once, with no loading frame.
            if (needsLoad)
            {
                _loading = true;
                _saveError = null;
                // Renders the loading shell before the awaits below. Without it the previous,
                // possibly empty, form would stay on screen until loading ends.
                await InvokeAsync(StateHasChanged);
            }

            try
            {
                if (Schema is null && !string.IsNullOrWhiteSpace(EntityKey))
                {
                    Schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);
                    _schemaLoadedFromKey = true;
                }

                // A row is fetched only in edit mode with a non-blank PrimaryKey. With neither,
                // Model stays null and the Save button stays disabled.
                if (Model is null && Schema is not null)
                {
                    if (IsCreate)
                    {
                        Model = CreateBlankCreateModel(Schema);
                        _modelLoadedFromKey = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(PrimaryKey))
                    {
                        Model = await Repository.GetByPrimaryKeyAsync(Schema, PrimaryKey);
                        _modelLoadedFromKey = true;
                    }
                }

                if (Model is not null && Schema is not null)
                {
                    if (IsCreate && ApplyCreateHydration)
                    {
                        await ApplyCreateHydrationAsync();
                    }

                    // Marked open only once both schema and model exist. If either load yields
                    // null, the next parameter pass retries the load instead of showing a
                    // half-built form.
                    _lastOpen = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "EntityQuickEditDialog failed to load schema/model dynamically");
                _saveError = ex.Message;
            }
            finally
            {
                // Uses needsLoad rather than re-checking state, so the loading flag is cleared
                // only when this pass set it. A failed load still ends the spinner and shows the
                // message through _saveError.
                if (needsLoad)
                {
                    _loading = false;
                    await InvokeAsync(StateHasChanged);
                }
            }
        }

        await base.OnParametersSetAsync();
    }

    private async Task ApplyCreateHydrationAsync()
    {
        if (Model is null || Schema is null)
        {
            return;
        }

        // Hydration failures are logged as warnings and shown as the save error. The form still
        // opens with whatever prefill and defaults were applied before the failure.
        try
        {
            _saveError = null;
            // Order matters. Prefill runs first, then the claim values overwrite MaNVLap and
            // MaCNBP even when the prefill set them, then the runtime loaders run with the
            // combined values.
            ApplyCreatePrefill();
            await ApplyClaimsDefaultsAsync();

            // Skip runtime column loaders (e.g. sp_CalculateConsumableStockForSingleDetail) when the
            // form will render a prefab MasterForm — its OnAfterMasterDraftRowLoadAsync hooks fire the
            // same loaders and reference control instances that don't exist until after dialog mount,
            // which would otherwise double-fire and trigger "PART_DropDown not found" warnings.
            if (MasterFormTypeResolver.TryResolveInlineMasterFormType(Schema) is null)
            {
                await RuntimeColumnValueLoader.ApplyAllAsync(
                    Schema,
                    Model,
                    isCreate: true,
                    AppDb,
                    Logger);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "EntityQuickEditDialog create hydration failed");
            _saveError = ex.Message;
        }
    }

    private void ApplyCreatePrefill()
    {
        ApplyCreatePrefillToModel(Schema!, Model!, CreatePrefill);
    }

    /// <summary>
    /// Every column bound through EnumerateFormColumns starts as an empty string, so bindings find
    /// a key. Schema create defaults then overwrite those entries.
    /// </summary>
    public static EntityRow CreateBlankCreateModel(EntitySchema schema)
    {
        var row = new EntityRow();

        foreach (var column in EntityFormColumns.EnumerateFormColumns(schema, requirePhysicalBinding: true))
        {
            row[column.Name] = string.Empty;
        }

        EntityFormDefaults.ApplyCreateDefaults(schema, row);
        return row;
    }

    /// <summary>
    /// Keys match columns case-insensitively, but the trimmed key is written as given, not as the
    /// column's own casing. Unknown columns, blank keys and null or empty values are skipped, so a
    /// prefill can never clear a default. Non-empty values are trimmed.
    /// </summary>
    public static void ApplyCreatePrefillToModel(EntitySchema schema, EntityRow model, IReadOnlyDictionary<string, string>? prefill)
    {
        if (model is null || schema is null)
        {
            return;
        }

        if (prefill is null || prefill.Count == 0)
        {
            return;
        }

        foreach (var kv in prefill)
        {
            if (string.IsNullOrWhiteSpace(kv.Key))
            {
                continue;
            }

            var column = schema.Columns.FirstOrDefault(c => c.Name.Equals(kv.Key.Trim(), StringComparison.OrdinalIgnoreCase));
            if (column is null)
            {
                continue;
            }

            var value = kv.Value;
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            model[kv.Key.Trim()] = value.Trim();
        }
    }

    /// <summary>Baseline blank detail row for sequential lines dialogs.</summary>
    public static EntityRow CreateBlankDetailModel(EntitySchema detailSchema)
    {
        // Like the create model, but the primary-key column is added as an empty string even when
        // it is not a form column. This keeps it present for the update-or-insert check in
        // PersistSingleDetailAsync.
        var row = new EntityRow();

        foreach (var column in detailSchema.GetFormColumns())
        {
            row[column.Name] = string.Empty;
        }

        var pkName = detailSchema.GetPrimaryKeyColumn()?.Name;
        if (!string.IsNullOrWhiteSpace(pkName))
        {
            row[pkName] = string.Empty;
        }

        EntityFormDefaults.ApplyCreateDefaults(detailSchema, row);
        return row;
    }

    /// <summary>
    /// Recomputes any master column with a <c>DetailAggregate</c> by evaluating its toolbar metric against the
    /// single detail row managed by this quick-edit dialog, writing the invariant-culture string back into
    /// <paramref name="masterModel"/>.
    /// </summary>
    public static async Task RecalculateMasterTotalsForSingleDetailAsync(
        EntitySchema masterSchema,
        EntityRow masterModel,
        EntityRow detailModel,
        Sydara.Initialize.AppDatabase appDb,
        string evaluationContext)
    {
        // When the schema declares aggregates, only those columns are written. The TienHang and
        // TongTien fallback below is then skipped entirely.
        var columnsWithAggregate = masterSchema.Columns
            .Where(c => c.DetailAggregate is not null)
            .ToList();

        if (columnsWithAggregate.Count > 0)
        {
            // Seeded from the master's current decimal values so a metric can refer to other
            // header fields. Each result is written back under its metric key, so later aggregate
            // columns, in schema order, see earlier results.
            var currentValues = BuildCurrentMasterDecimalValues(masterModel, masterSchema.Columns);
            var detailRows = new List<EntityRow> { detailModel };

            foreach (var col in masterSchema.Columns)
            {
                if (col.DetailAggregate is null)
                {
                    continue;
                }

                var metric = EntityToolbarMetricEvaluator.NormalizeDetailAggregateMetric(col);
                var value = await EntityToolbarMetricEvaluator.EvaluateAsync(
                    metric,
                    detailRows,
                    currentValues,
                    appDb,
                    evaluationContext);

                currentValues[metric.Key] = value;
                // A null result clears the field to an empty string instead of leaving a stale
                // total.
                masterModel[col.Name] = value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            }

            return;
        }

        // Fallback when the master schema defines no DetailAggregate columns.
        var tienHang = detailModel.GetDecimal("TienHang") ?? 0m;
        var thanhTien = detailModel.GetDecimal("ThanhTien") ?? 0m;

        if (masterModel.ContainsKey("TienHang"))
        {
            masterModel["TienHang"] = tienHang.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (masterModel.ContainsKey("TongTien"))
        {
            masterModel["TongTien"] = thanhTien.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Persists a single detail row after the master has been inserted. Updates when
    /// <c>GetPrimaryKeyValue</c> is populated, otherwise inserts only when <paramref name="detailSchema"/>'s
    /// required fields are filled.
    /// </summary>
    public static async Task PersistSingleDetailAsync(
        EntitySchema masterSchema,
        EntitySchema rootSchema,
        EntitySchema detailSchema,
        EntityRow masterModel,
        EntityRow detailModel,
        IEntityRepository repository,
        Sydara.Initialize.AppDatabase appDb,
        string evaluationContext)
    {
        // Order matters. The foreign key and MaKho are filled and the calculated rules run before
        // totals are recomputed, so the totals read the finished detail line. All of this happens
        // before the save decision.
        EnsureDetailForeignKeyValue(rootSchema, masterSchema, detailSchema, masterModel, detailModel);
        EnsureDetailMaKhoFromMaster(masterSchema, detailSchema, masterModel, detailModel);
        ApplySingleDetailCalculatedRules(rootSchema, detailModel);

        await RecalculateMasterTotalsForSingleDetailAsync(
            masterSchema,
            masterModel,
            detailModel,
            appDb,
            evaluationContext);

        // A non-blank detail primary key means an update, which is sent without the required-field
        // check. Only new lines are skipped when incomplete.
        var detailPk = detailModel.GetPrimaryKeyValue(detailSchema)?.Trim();
        if (!string.IsNullOrWhiteSpace(detailPk))
        {
            await repository.UpdateAsync(detailSchema, detailPk, detailModel);
            return;
        }

        // An incomplete new line is silently not inserted. The master totals above have already
        // been recomputed from it.
        if (!DetailRowMeetsRequiredForPersist(detailSchema, detailModel))
        {
            return;
        }

        await repository.InsertAsync(detailSchema, detailModel);
    }

    public static void ApplySingleDetailCalculatedRules(EntitySchema rootSchema, EntityRow detailModel)
    {
        var rules = DetailCalculatedRuleRegistry.GetForEntityKey(rootSchema.EntityKey);
        DetailRowCalculator.Apply(detailModel, rules);
    }

    /// <summary>
    /// Primary-key columns are exempt because they can be blank before insert. A value that is only
    /// whitespace counts as missing.
    /// </summary>
    public static bool DetailRowMeetsRequiredForPersist(EntitySchema schema, EntityRow row)
    {
        foreach (var col in schema.GetFormColumns())
        {
            if (!col.Required || col.Primary)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(row.GetValue(col.Name, "").Trim()))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Copies the master primary-key value onto the detail foreign-key column (the root schema's
    /// <c>DetailForeignKeyColumn</c>, or when not configured the master key's name if the detail has it, else <c>ID1</c>)
    /// when the detail schema has that column.
    /// </summary>
    private static void EnsureDetailForeignKeyValue(
        EntitySchema rootSchema,
        EntitySchema masterSchema,
        EntitySchema detailSchema,
        EntityRow masterModel,
        EntityRow detailRow)
    {
        // Falls back to the master key's name, else "ID1", when the root schema names no foreign-key
        // column. Nothing is written when the detail schema lacks that column or the master has no
        // primary-key value yet.
        var detailFkColumn = string.IsNullOrWhiteSpace(rootSchema.DetailForeignKeyColumn)
            ? masterSchema.GetPrimaryKeyColumn() is { } pkCol && detailSchema.Columns.Any(c => string.Equals(c.Name, pkCol.Name, StringComparison.OrdinalIgnoreCase))
                ? pkCol.Name
                : "ID1"
            : rootSchema.DetailForeignKeyColumn.Trim();

        if (!detailSchema.Columns.Any(c => string.Equals(c.Name, detailFkColumn, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var masterPk = masterModel.GetPrimaryKeyValue(masterSchema)?.Trim();
        if (string.IsNullOrWhiteSpace(masterPk))
        {
            return;
        }

        detailRow[detailFkColumn] = masterPk;
    }

    /// <summary>
    /// <c>sp_CalculateConsumableStockForSingleDetail</c> requires <c>@MaKho</c> on each line. Several
    /// warehouse vouchers keep <c>MaKho</c> only on the master while the same physical header column
    /// exists on detail; when the line is blank, reuse the master value (same pattern as quick-create dialog).
    /// </summary>
    private static void EnsureDetailMaKhoFromMaster(EntitySchema masterSchema, EntitySchema detailSchema, EntityRow masterModel, EntityRow detailRow)
    {
        // If the detail schema doesn't have (or can't bind) the warehouse header column, do nothing.
        // This also keeps the helper compatible with "random" dialogs that reuse this flow.
        if (!detailSchema.Columns.Any(c => string.Equals(c.Name, "MaKho", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        if (!masterSchema.Columns.Any(c => string.Equals(c.Name, "MaKho", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The master MaKho is copied only when it is non-blank and the line's own MaKho is blank.
        // A MaKho already on the line is never overwritten.
        var masterWarehouse = masterModel.GetValue("MaKho", "").Trim();
        if (string.IsNullOrWhiteSpace(masterWarehouse))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(detailRow.GetValue("MaKho", "").Trim()))
        {
            return;
        }

        detailRow["MaKho"] = masterWarehouse;
    }

    private static Dictionary<string, decimal?> BuildCurrentMasterDecimalValues(
        EntityRow model,
        IEnumerable<EntityColumn> columns)
    {
        // Keys are case-insensitive, matching how master columns are looked up elsewhere. Columns
        // whose values are not decimals are left out instead of stored as null.
        var dict = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);
        foreach (var col in columns)
        {
            var v = model.GetDecimal(col.Name);
            if (v.HasValue)
            {
                dict[col.Name] = v.Value;
            }
        }

        return dict;
    }

    private async Task ApplyClaimsDefaultsAsync()
    {
        if (Model is null || Schema is null)
        {
            return;
        }

        // Each claim is written only when it is non-blank and the schema has that column, so a
        // model without the column never gains the key.
        var empId = await AuthStateProvider.GetEmpIdAsync();
        if (!string.IsNullOrWhiteSpace(empId))
        {
            if (Schema.Columns.Any(c => c.Name.Equals("MaNVLap", StringComparison.OrdinalIgnoreCase)))
            {
                Model["MaNVLap"] = empId;
            }
        }

        var branchId = await AuthStateProvider.GetMaCNBPAsync();
        if (!string.IsNullOrWhiteSpace(branchId))
        {
            if (Schema.Columns.Any(c => c.Name.Equals("MaCNBP", StringComparison.OrdinalIgnoreCase)))
            {
                Model["MaCNBP"] = branchId;
            }
        }
    }

    /// <summary>
    /// A close from the MudBlazor surface is reported back through OpenChanged. Closing also resets
    /// the open state, so a reopen hydrates again, and it is treated as a cancel.
    /// </summary>
    private async Task OnDialogVisibleChanged(bool visible)
    {
        if (OpenChanged.HasDelegate)
        {
            await OpenChanged.InvokeAsync(visible);
        }

        if (!visible)
        {
            _lastOpen = false;
            _saveError = null;
            if (OnCancel.HasDelegate)
            {
                await OnCancel.InvokeAsync();
            }
        }
    }

    /// <summary>
    /// Under the dialog service, Cancel lets the service close the dialog. Inline or bound use
    /// tells the host through OpenChanged and OnCancel instead.
    /// </summary>
    private async Task CancelAsync()
    {
        if (MudDialog is not null)
        {
            MudDialog.Cancel();
        }
        else
        {
            await CloseAsync();
        }
    }

    private async Task CloseAsync()
    {
        if (OpenChanged.HasDelegate)
        {
            await OpenChanged.InvokeAsync(false);
        }
        if (OnCancel.HasDelegate)
        {
            await OnCancel.InvokeAsync();
        }
    }

    private async Task SaveAsync()
    {
        // Guards against a second click while a save is still running, since the button's disabled
        // state is updated only on the next render.
        if (_saveBusy)
        {
            return;
        }

        _saveBusy = true;
        _saveError = null;
        await InvokeAsync(StateHasChanged);
        try
        {
            // The claim values are applied again just before saving, so the saved record carries
            // the current user's staff and branch codes even if the fields were edited.
            if (Model is not null && Schema is not null)
            {
                if (Schema.Columns.Any(c => c.Name.Equals("MaNVLap", StringComparison.OrdinalIgnoreCase)))
                {
                    var empId = await AuthStateProvider.GetEmpIdAsync();
                    if (!string.IsNullOrWhiteSpace(empId))
                    {
                        Model["MaNVLap"] = empId;
                    }
                }

                if (Schema.Columns.Any(c => c.Name.Equals("MaCNBP", StringComparison.OrdinalIgnoreCase)))
                {
                    var branchId = await AuthStateProvider.GetMaCNBPAsync();
                    if (!string.IsNullOrWhiteSpace(branchId))
                    {
                        Model["MaCNBP"] = branchId;
                    }
                }
            }

            // A host OnSave handler replaces the built-in persistence completely. The repository
            // is used only when no handler is bound.
            if (OnSave.HasDelegate)
            {
                await OnSave.InvokeAsync();
            }
            else if (Model is not null && Schema is not null)
            {
                var pk = Model.GetPrimaryKeyValue(Schema);
                // Create mode, or a blank primary key, means an insert (a key typed on create is a
                // new record's key); any other value means an update.
                if (!IsCreate && !string.IsNullOrWhiteSpace(pk))
                {
                    await Repository.UpdateAsync(Schema, pk, Model);
                }
                else
                {
                    await Repository.InsertAsync(Schema, Model);
                }
            }

            // The service dialog closes with the model only after a successful save. On failure
            // the error is shown and the dialog stays open, and inline hosts are never closed
            // here.
            if (MudDialog is not null)
            {
                MudDialog.Close(DialogResult.Ok(Model));
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "EntityQuickEditDialog OnSave failed");
            _saveError = ex.Message;
        }
        finally
        {
            // Always re-enables the buttons, including after an exception, so the user can retry.
            _saveBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }
}
