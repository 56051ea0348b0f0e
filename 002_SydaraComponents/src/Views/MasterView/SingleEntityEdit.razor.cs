/*
 * Drives an edit page for one master record and a single detail row. When parameters change, it
 * resolves the schema, then either builds a blank master with create defaults or loads the master
 * by primary key, and it loads the first matching detail row or builds a blank one. Change
 * handlers mark the form dirty, recompute detail and master totals in memory and raise
 * OnMasterInteractionAsync. A location-changing handler, registered after the first render, blocks
 * navigation while the form is dirty and offers save, discard or stay. SaveAsync writes the
 * master, then the detail, optionally calls GhiSo, queues email and raises OnAfterSaveAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Forms;
using Sydara.Email;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Services;
using Sydara.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Sydara.Components.Views.MasterView
{
    /// <summary>Một master per trang + một detail theo <see cref="EntitySchema.Detail"/>.</summary>
    public partial class SingleEntityEdit : ComponentBase, IDisposable
    {
        #region Properties
        [Inject]
        private IStringLocalizer<SharedResource> L { get; set; } = default!;

        [Inject]
        private IEmailNotificationQueue EmailNotificationQueue { get; set; } = default!;

        [Inject]
        private IDialogService DialogService { get; set; } = default!;

        [Inject]
        private ISnackbar Snackbar { get; set; } = default!;

        [Inject]
        private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;

        [Inject]
        private ILogger<SingleEntityEdit> Logger { get; set; } = default!;

        [Inject]
        private AppDatabase AppDb { get; set; } = default!;

        [Inject]
        private EntityNavigation Navigation { get; set; } = default!;

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        [Inject]
        private IEntityRepository Repository { get; set; } = default!;

        [Inject]
        private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;

        [Inject]
        private IFormProvider FormProvider { get; set; } = default!;

        /// <summary>Khóa entity (cùng <c>entityKey</c> trên route luồng Master/Detail).</summary>
        [Parameter]
        public string? EntityKey { get; set; } = "";

        /// <summary>Tiền tố route dự phòng khi không lấy được tiền tố từ URI hiện tại.</summary>
        [Parameter]
        public string MasterDetailRoutePrefix { get; set; } = "bh";

        [Parameter]
        public string? PrimaryKey { get; set; }

        [Parameter]
        public string? MenuId { get; set; }

        [Parameter]
        public EventCallback<EntityEditContext> OnMasterInteractionAsync { get; set; }

        [Parameter]
        public EventCallback<MasterEntitySaveContext> OnAfterSaveAsync { get; set; }

        [Parameter]
        public EventCallback<MasterExportContext> OnMasterExportAsync { get; set; }

        [Parameter]
        public IReadOnlyList<EntityMenuAction>? ExtraMenuActions { get; set; }

        [Parameter]
        public IReadOnlyList<EntityMenuAction>? NewMenuActions { get; set; }

        /// <summary>
        /// Prefers the prefix parsed from the current URI, otherwise the trimmed parameter, and
        /// "bh" when the parameter is blank. Because it reads Nav.Uri on every access and feeds
        /// BuildLoadSignature, a change of route prefix alone forces a reload.
        /// </summary>
        private string RoutePrefix =>
            MasterDetailNav.TryGetPrefixFromUri(Nav.Uri) is { } uriPrefix
                ? uriPrefix
                : string.IsNullOrWhiteSpace(MasterDetailRoutePrefix) ? "bh" : MasterDetailRoutePrefix.Trim();

        /// <summary>
        /// Needs both master schema and model; the detail side is optional.
        /// </summary>
        private bool IsReady => _masterSchema != null && _masterModel != null;

        /// <summary>
        /// Returns null until both master schema and model are loaded; unlike the context built in
        /// NotifyMasterInteractionAsync, this one also carries DetailSchema.
        /// </summary>
        private EntityEditContext? CurrentEditContext =>
            _masterModel == null || _masterSchema == null
                ? null
                : new EntityEditContext
                {
                    Model = _masterModel,
                    MasterSchema = _masterSchema,
                    DetailSchema = _detailSchema,
                    IsCreate = _isCreate
                };

        /// <summary>
        /// These locations have their own layout regions; every other location, including the
        /// "info" value given to blank locations, falls into the Other lists.
        /// </summary>
        private static readonly string[] StructuredLocations = ["top", "right", "bottom", "toolbar"];

        /// <summary>
        /// Each of these properties re-filters the schema columns on every read, keeping visible
        /// columns whose normalized Location matches exactly; the detail side has no toolbar group.
        /// </summary>
        private IReadOnlyList<EntityColumn> MasterBottomColumns => GetColumnsByLocation(_masterSchema, "bottom");
        private IReadOnlyList<EntityColumn> MasterTopColumns => GetColumnsByLocation(_masterSchema, "top");
        private IReadOnlyList<EntityColumn> MasterRightColumns => GetColumnsByLocation(_masterSchema, "right");
        private IReadOnlyList<EntityColumn> MasterToolbarColumns => GetColumnsByLocation(_masterSchema, "toolbar");
        private IReadOnlyList<EntityColumn> MasterOtherColumns => GetOtherColumns(_masterSchema);

        private IReadOnlyList<EntityColumn> DetailBottomColumns => GetColumnsByLocation(_detailSchema, "bottom");
        private IReadOnlyList<EntityColumn> DetailTopColumns => GetColumnsByLocation(_detailSchema, "top");
        private IReadOnlyList<EntityColumn> DetailRightColumns => GetColumnsByLocation(_detailSchema, "right");
        private IReadOnlyList<EntityColumn> DetailOtherColumns => GetOtherColumns(_detailSchema);

        private IReadOnlyList<DetailCalculatedRule> DetailCalculatedRules { get; set; } = [];

        /// <summary>
        /// A null schema yields an empty list. The comparison is ordinal, so callers must pass
        /// lowercase names to match what NormalizeLocation produces; e.g. a column with Location "
        /// Top " matches "top".
        /// </summary>
        private static IReadOnlyList<EntityColumn> GetColumnsByLocation(EntitySchema? schema, string location)
        {
            if (schema == null)
                return [];
            return schema.Columns
                .Where(c => string.Equals(NormalizeLocation(c.Location), location, StringComparison.Ordinal))
                .Where(c => !c.Hidden)
                .ToList();
        }

        /// <summary>
        /// Complement of GetColumnsByLocation: keeps visible columns whose normalized location is
        /// not in StructuredLocations, such as blank, "info" or any unrecognized value.
        /// </summary>
        private static IReadOnlyList<EntityColumn> GetOtherColumns(EntitySchema? schema)
        {
            if (schema == null) return [];
            return schema.Columns.Where(c =>
            {
                var location = NormalizeLocation(c.Location);
                return !StructuredLocations.Contains(location);
            })
            .Where(c => !c.Hidden)
            .ToList();
        }

        /// <summary>
        /// Blank or null becomes "info"; any other value is trimmed and lowercased with the
        /// invariant culture.
        /// </summary>
        private static string NormalizeLocation(string? location) =>
            string.IsNullOrWhiteSpace(location) ? "info" : location.Trim().ToLowerInvariant();
        #endregion Properties

        #region State Initialization
        /// <summary>
        /// Blazor calls this on every parameter set. The signature check keeps a re-render with the
        /// same entity, key and prefix from discarding unsaved edits. A reload happens only when
        /// the signature differs, or when the previous load ended with an error or without a model.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            string sig = BuildLoadSignature();
            if (_loadedParameterSignature != null
                && string.Equals(sig, _loadedParameterSignature, StringComparison.Ordinal)
                && _masterModel != null && _masterSchema != null && string.IsNullOrEmpty(_error))
            {
                return;
            }

            // Clear dữ liệu từ properties cũ
            _error = null;
            _schema = null;
            _masterSchema = null;
            _masterModel = null;
            _detailSchema = null;
            _detailModel = null;
            _detailPkName = null;
            DetailCalculatedRules = [];
            _isDirty = false;
            // Create mode depends only on PrimaryKey being null, empty or whitespace.
            _isCreate = string.IsNullOrWhiteSpace(PrimaryKey);
            // Reset so that a fresh load never skips the master insert on its first save.
            _masterInserted = false;

            try
            {
                // Định nghĩa schema dữ liệu EntityKey root (Master) và check xem có EntityKey Detail không
                _schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);
                // Rules are looked up by the resolved schema's EntityKey rather than by the raw
                // parameter.
                DetailCalculatedRules = DetailCalculatedRuleRegistry.GetForEntityKey(_schema.EntityKey);
                _masterSchema = _schema;
                _detailSchema = _schema.Detail;
                // Stays null when there is no detail schema or it has no primary key column;
                // PersistDetailAsync then writes no detail.
                _detailPkName = _detailSchema?.GetPrimaryKeyColumn()?.Name;
                if (_masterSchema == null)
                {
                    _error = L["MasterDetailEdit_MasterSchemaMissing"];
                    return;
                }
                // Display metadata is loaded before the create/edit branch, so both paths have it.
                _masterFormI18n = await FormI18nLoader.LoadAsync(FormProvider, _masterSchema, EntityKey, CancellationToken.None);

                // Nếu đang tạo mới thì chỉ cần initialize EntityRow với default value
                if (_isCreate)
                {
                    // EntityRow properties init value
                    _masterModel = [];
                    // Seeds every master form column except the master checkbox with an empty
                    // string, before ApplyCreateDefaults runs on the seeded row.
                    foreach (var col in EntityFormColumns.EnumerateFormColumns(_masterSchema, skipMasterCheckbox: true))
                        _masterModel[col.Name] = "";

                    EntityFormDefaults.ApplyCreateDefaults(_masterSchema, _masterModel);
                    // A null key makes the detail helper skip the query and build a blank detail
                    // row.
                    await EnsureDetailModelForCurrentMasterAsync(null);
                    // Only the create path raises the master interaction callback during load; the
                    // edit path returns without it.
                    await NotifyMasterInteractionAsync();
                    return;
                }

                // Lấy EntityRow của row (theo PK param) của Master
                var pk = PrimaryKey?.Trim();
                // A null result becomes a localized error naming the trimmed key. The method then
                // returns with _masterModel still null, so the signature is not stored.
                var row = await Repository.GetByPrimaryKeyAsync(_masterSchema, pk!, false);
                if (row == null)
                {
                    _error = L["MasterDetailEdit_NoRowFoundForPrimaryKey", pk!];
                    return;
                }
                // Wraps the fetched row in a new EntityRow before it becomes the form model.
                _masterModel = new EntityRow(row);

                await EnsureDetailModelForCurrentMasterAsync(pk);
            }
            catch (KeyNotFoundException)
            {
                // A KeyNotFoundException thrown by any step in the try, not only by schema
                // resolution, is shown as an unknown-entity error.
                _error = L["MasterDetailEdit_UnknownMasterDetailEntity", EntityKey!];
            }
            catch (Exception ex)
            {
                // Any other failure shows the raw exception message.
                _error = ex.Message;
            }
            finally
            {
                // The signature is kept only after a complete, error-free load; clearing it
                // otherwise makes the next parameter set retry the load.
                if (_masterSchema != null && _masterModel != null && string.IsNullOrEmpty(_error))
                {
                    _loadedParameterSignature = sig;
                }
                else
                {
                    _loadedParameterSignature = null;
                }
            }
        }

        /// <summary>
        /// Does nothing without a detail schema. For an existing master it uses the first fetched
        /// detail row. Otherwise, including when the fetch fails and the error is only logged, it
        /// builds a blank row with every form column and the primary key set to an empty string, so
        /// the page still opens for editing.
        /// </summary>
        private async Task EnsureDetailModelForCurrentMasterAsync(string? masterPk)
        {
            if (_detailSchema == null) return;

            if (!string.IsNullOrWhiteSpace(masterPk))
            {
                // Load dòng Detail theo khóa Master (nếu có dòng đầu tiên)
                var (rows, detailLoadError) = await FetchDetailRowsInternalAsync(masterPk.Trim());
                if (!string.IsNullOrWhiteSpace(detailLoadError))
                    Logger.LogWarning("Failed to load detail row: {Error}", detailLoadError);
                var first = rows.FirstOrDefault();
                if (first != null)
                {
                    _detailModel = first;
                    return;
                }
            }

            // Tạo dòng Detail như trước (rỗng), để user thêm dòng đầu tiên
            _detailModel = [];
            // An empty primary key on this blank row later sends PersistDetailAsync down the
            // insert path.
            foreach (var col in _detailSchema.GetFormColumns())
                _detailModel[col.Name] = "";
            if (!string.IsNullOrWhiteSpace(_detailPkName))
                _detailModel[_detailPkName!] = "";
        }

        /// <summary>Lấy các dòng Detail (trang đầu) theo <see cref="EntitySchema.DetailMasterPkParamName"/>. Trả về lỗi khi truy vấn thất bại.</summary>
        private async Task<(List<EntityRow> Rows, string? Error)> FetchDetailRowsInternalAsync(string masterPk)
        {
            // Without a detail schema or root schema, returns no rows and no error.
            if (_detailSchema == null || _schema == null)
                return ([], null);
            try
            {
                // Requests only the first page of five rows; the caller uses just the first one.
                const int pageSize = 5;
                // The master key is passed as the SQL parameter named by the root schema's
                // DetailMasterPkParamName.
                Dictionary<string, object?> detailParams = new()
                {
                    [_schema.DetailMasterPkParamName] = masterPk
                };
                var page = await Repository.ListPagedAsync(new EntityListRequest(
                        Schema: _detailSchema,
                        Page: 1,
                        PageSize: pageSize,
                        Search: null,
                        SortColumn: null,
                        SortDescending: false,
                        IncludeSoftDeleted: false)
                {
                    SqlParameters = detailParams,
                });
                return (page.Items.ToList(), null);
            }
            catch (Exception ex)
            {
                // Failures come back as a message with an empty list instead of being thrown,
                // leaving the caller to decide.
                return ([], ex.Message);
            }
        }
        #endregion State Initialization

        #region Lifecycle Methods
        /// <summary>
        /// Registers the navigation guard once, after the first render, and keeps the registration
        /// so Dispose can remove it.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                _locationChangingRegistration = Nav.RegisterLocationChangingHandler(OnLocationChanging);
            }
        }

        /// <summary>
        /// Removes the location-changing handler so that a disposed page no longer intercepts
        /// navigation.
        /// </summary>
        public void Dispose()
        {
            _locationChangingRegistration?.Dispose();
        }

        /// <summary>
        /// Lets navigation through when nothing changed or no master is loaded. Otherwise it
        /// cancels this navigation and shows the save/discard/stay prompt, which navigates to the
        /// same target itself once the user saves or discards. Discard clears _isDirty first, so
        /// that second navigation passes through this handler.
        /// </summary>
        private async ValueTask OnLocationChanging(LocationChangingContext context)
        {
            if (!_isDirty || _masterModel == null) { return; }

            context.PreventNavigation();
            await ConfirmLeaveNavigateAsync(context.TargetLocation);
        }
        #endregion Lifecycle Methods

        #region State
        /// <summary>
        /// _schema is the resolved root schema; _masterSchema is set from it, and its Detail
        /// becomes _detailSchema.
        /// </summary>
        private EntitySchema? _schema;
        private EntitySchema? _masterSchema;
        private EntityRow? _masterModel;
        private bool _isCreate;
        /// <summary>
        /// Set once the master insert succeeds during a create save; cleared when a save completes
        /// and on reload.
        /// </summary>
        private bool _masterInserted;
        /// <summary>
        /// Besides holding the page's message, a non-empty value stops the load signature from
        /// being kept and stops ConfirmLeaveNavigateAsync from navigating after a save.
        /// </summary>
        private string? _error;

        private EntitySchema? _detailSchema;
        private EntityRow? _detailModel;
        private string? _detailPkName;
        private string? _detailError;
        /// <summary>
        /// Case-insensitive map, replaced by FormI18nLoader on each load.
        /// </summary>
        private IReadOnlyDictionary<string, ColumnDisplayMetadata> _masterFormI18n = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by every change handler and by detail import; cleared by a successful save, by a
        /// discard and on reload.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// True for the duration of SaveAsync and reset in its finally block.
        /// </summary>
        private bool _saveBusy;
        private bool _detailImportOpen;
        private IDisposable? _locationChangingRegistration;
        /// <summary>
        /// Signature of the last successful load; null forces OnParametersSetAsync to reload.
        /// </summary>
        private string? _loadedParameterSignature;
        #endregion State

        #region Utils
        /// <summary>
        /// Joins the trimmed entity key, the trimmed primary key and the route prefix with the
        /// ASCII unit separator, so the parts cannot run together; e.g. "A"+"BC" and "AB"+"C" give
        /// different signatures. EntityKey is dereferenced with the null-forgiving operator, so it
        /// must not be null here.
        /// </summary>
        private string BuildLoadSignature()
        {
            var pk = string.IsNullOrWhiteSpace(PrimaryKey) ? "" : PrimaryKey.Trim();
            return string.Join((char)31, EntityKey!.Trim(), pk, RoutePrefix);
        }
        #endregion Utils

        #region Navigation
        private string ResolveListPath() => EntityNavigation.GetListPath(RoutePrefix, EntityKey);

        private string ResolveEditBasePath() => EntityNavigation.GetEditPath(RoutePrefix, EntityKey);

        /// <summary>
        /// Leaves directly when the form is clean; otherwise goes through the same confirmation the
        /// navigation guard uses.
        /// </summary>
        private async Task BackToListAsync()
        {
            var target = ResolveListPath();
            if (!_isDirty)
            {
                Nav.NavigateTo(target, forceLoad: false, replace: false);
                return;
            }

            await ConfirmLeaveNavigateAsync(target);
        }

        /// <summary>
        /// Handles a three-way prompt. True (Save) saves and navigates only if the save succeeded
        /// with no error. False (Discard) clears the dirty flag before navigating, so the location
        /// guard lets it pass. Null (Stay, or the dialog dismissed) does nothing.
        /// </summary>
        private async Task ConfirmLeaveNavigateAsync(string target)
        {
            bool? result = await DialogService.ShowMessageBoxAsync(
                L["Shared_Dialog_UnsavedChanges_Title"],
                L["Shared_Dialog_UnsavedChanges_Message"],
                L["Shared_Button_Save"],
                L["Shared_Button_Discard"],
                L["Shared_Button_Stay"]);

            if (result == true)
            {
                // A create save already navigates to the new edit route inside SaveAsync; the
                // NavigateTo below then sends the user on to the requested target.
                var saved = await SaveAsync();
                if (saved && string.IsNullOrEmpty(_error))
                {
                    Nav.NavigateTo(target, forceLoad: false, replace: false);
                }
            }
            else if (result == false)
            {
                _isDirty = false;
                Nav.NavigateTo(target, forceLoad: false, replace: false);
            }
        }
        #endregion Navigation

        #region Change Handlers
        /// <summary>
        /// The changed field name is ignored; any toolbar edit marks the form dirty and notifies.
        /// </summary>
        private async Task OnMasterToolbarFieldChangedAsync(string _)
        {
            _isDirty = true;
            await NotifyMasterInteractionAsync();
        }

        private async Task OnMasterFormChangedAsync()
        {
            _isDirty = true;
            await NotifyMasterInteractionAsync();
        }

        /// <summary>
        /// Recomputes the detail row's calculated fields and then the master totals, before marking
        /// the form dirty.
        /// </summary>
        private async Task OnDetailFormChangedAsync()
        {
            if (_detailModel != null)
            {
                DetailRowCalculator.Apply(_detailModel, DetailCalculatedRules);
                await RecalculateMasterTotalsLocalAsync();
            }
            _isDirty = true;
        }

        /// <summary>
        /// The toolbar, top and right dropdown handlers all forward to the same logic.
        /// </summary>
        private Task OnMasterToolbarDropdownChangedAsync((string ColumnName, DropdownEditorOption? Option) args) =>
            OnMasterDropdownChangedAsync(args.ColumnName, args.Option);

        private Task OnMasterTopDropdownChangedAsync((string ColumnName, DropdownEditorOption? Option) args) =>
            OnMasterDropdownChangedAsync(args.ColumnName, args.Option);

        private Task OnMasterRightDropdownChangedAsync((string ColumnName, DropdownEditorOption? Option) args) =>
            OnMasterDropdownChangedAsync(args.ColumnName, args.Option);

        private async Task OnMasterDropdownChangedAsync(string columnName, DropdownEditorOption? option)
        {
            if (_masterModel == null)
                return;

            // Choosing a MaKH value copies the option's Display text into TenKH; a null option
            // clears TenKH to an empty string.
            if (string.Equals(columnName, "MaKH", StringComparison.OrdinalIgnoreCase))
                _masterModel["TenKH"] = option?.Display ?? "";

            _isDirty = true;
            await NotifyMasterInteractionAsync();
        }

        /// <summary>
        /// Unlike OnDetailFormChangedAsync, this recomputes master totals without calling
        /// DetailRowCalculator first.
        /// </summary>
        private async Task OnDetailDropdownChangedAsync((string ColumnName, DropdownEditorOption? Option) a)
        {
            await RecalculateMasterTotalsLocalAsync();
            _isDirty = true;
        }

        /// <summary>
        /// The callback receives a context without DetailSchema. StateHasChanged is then queued
        /// through InvokeAsync, so the render runs on the renderer's dispatcher whether or not the
        /// callback ran.
        /// </summary>
        private async Task NotifyMasterInteractionAsync()
        {
            if (OnMasterInteractionAsync.HasDelegate && _masterModel != null && _masterSchema != null)
            {
                await OnMasterInteractionAsync.InvokeAsync(
                    new EntityEditContext
                    {
                        Model = _masterModel,
                        MasterSchema = _masterSchema,
                        IsCreate = _isCreate
                    });
            }
            await InvokeAsync(StateHasChanged);
        }

        private void OnDetailImportOpenChanged(bool open) => _detailImportOpen = open;

        /// <summary>
        /// The import is applied synchronously, and the returned task is already completed.
        /// </summary>
        private Task OnDetailImportRowsAsync(ImportListDialog.ImportRowsBatch batch)
        {
            ApplyDetailImport(batch);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the first imported row is used, and it is merged into the single detail row.
        /// Missing form columns are added as empty strings. Each non-primary form column then takes
        /// the trimmed imported value when that value is non-empty, so blank cells keep existing
        /// values; e.g. Qty " 3 " with a blank Price sets Qty to "3" and leaves Price unchanged.
        /// </summary>
        private void ApplyDetailImport(ImportListDialog.ImportRowsBatch batch)
        {
            if (_detailSchema == null)
                return;

            var row = batch.Rows.FirstOrDefault();
            if (row == null)
                return;

            _detailModel ??= [];

            foreach (var col in _detailSchema.GetFormColumns())
            {
                if (!_detailModel.ContainsKey(col.Name))
                    _detailModel[col.Name] = "";
            }

            foreach (var col in _detailSchema.GetFormColumns())
            {
                if (col.Primary || !row.TryGetValue(col.Name, out var raw) || raw == null)
                    continue;
                var cell = raw.ToString()?.Trim();
                if (!string.IsNullOrEmpty(cell))
                    _detailModel[col.Name] = cell;
            }

            // The foreign key and MaKho are filled from the master before the calculated rules
            // run.
            EnsureDetailForeignKeyValue(_detailModel);
            EnsureDetailMaKhoFromMaster(_detailModel);
            DetailRowCalculator.Apply(_detailModel, DetailCalculatedRules);
            // Reports one inserted row and none updated back through the batch, regardless of how
            // many rows the batch held.
            batch.Inserted = 1;
            batch.Updated = 0;
            _isDirty = true;
            _detailError = null;

            _ = RecalculateMasterTotalsLocalAsync();
        }
        #endregion Change Handlers

        #region Calculations
        /// <summary>
        /// Tính lại tổng Master trong bộ nhớ: theo <c>DetailAggregate</c> của cột nếu có,
        /// ngược lại chép <c>TienHang</c> và <c>ThanhTien</c> của dòng Detail sang <c>TienHang</c>/<c>TongTien</c> của Master.
        /// </summary>
        private async Task RecalculateMasterTotalsLocalAsync()
        {
            // Needs the master model, the root schema and the detail row; otherwise nothing is
            // computed.
            if (_masterModel == null || _schema == null || _detailModel == null)
                return;

            // If any column has a DetailAggregate, the metric path runs and the fixed
            // TienHang/ThanhTien copy below is skipped entirely.
            if (_schema.Columns.Any(c => c.DetailAggregate != null))
            {
                // Current master decimal values seed the evaluator, and each computed metric is
                // written back under metric.Key, so columns later in schema order can use earlier
                // results.
                var currentValues = BuildCurrentMasterDecimalValues(_masterModel, _schema.Columns);
                var detailRows = new List<EntityRow> { _detailModel };
                foreach (var col in _schema.Columns)
                {
                    if (col.DetailAggregate == null)
                        continue;
                    var metric = EntityToolbarMetricEvaluator.NormalizeDetailAggregateMetric(col);
                    var computed = await EntityToolbarMetricEvaluator.EvaluateAsync(
                        metric,
                        detailRows,
                        currentValues,
                        AppDb,
                        "MasterSingleTotals");
                    currentValues[metric.Key] = computed;
                    // Stored in invariant culture, e.g. 1234.5 becomes "1234.5"; a null result
                    // clears the field to an empty string.
                    _masterModel[col.Name] =
                        computed.HasValue ? computed.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                }

                return;
            }

            // A null GetDecimal result counts as 0m and is written to the master as "0".
            var thanhTien = _detailModel.GetDecimal("TienHang") ?? 0m;
            var lineTotal = _detailModel.GetDecimal("ThanhTien") ?? 0m;
            _masterModel["TienHang"] = thanhTien.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _masterModel["TongTien"] = lineTotal.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Adds only columns that yield a decimal value, keyed case-insensitively by column name.
        /// </summary>
        private static Dictionary<string, decimal?> BuildCurrentMasterDecimalValues(EntityRow model, IEnumerable<EntityColumn> columns)
        {
            var values = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in columns)
            {
                var raw = model.GetDecimal(column.Name);
                if (raw != null)
                    values[column.Name] = raw.Value;
            }

            return values;
        }
        #endregion Calculations

        #region Save
        /// <summary>
        /// Returns true only when the master and detail writes and the after-save steps finish
        /// without throwing. Returns false for a missing model, a declined stock warning, a missing
        /// update key or an exception; the last two also set _error.
        /// </summary>
        private async Task<bool> SaveAsync()
        {
            if (_masterSchema == null || _masterModel == null)
                return false;

            _saveBusy = true;
            try
            {
                try
                {
                    // When the master has a MaNVLap column, it is overwritten with the signed-in
                    // employee id, unless that id is blank.
                    if (_masterSchema.Columns.Any(c =>
                            c.Name.Equals("MaNVLap", StringComparison.OrdinalIgnoreCase)))
                    {
                        var empId = await AuthStateProvider.GetEmpIdAsync();
                        if (!string.IsNullOrWhiteSpace(empId))
                            _masterModel["MaNVLap"] = empId;
                    }

                    // Stock warnings are checked only when the detail schema sets CheckWarning.
                    // Any answer other than the continue button cancels the save without setting
                    // an error.
                    if (_detailSchema != null && _detailSchema.CheckWarning && _detailModel != null)
                    {
                        var warns = await DetailSaleStockGuard.CollectOverStockWarningsAsync(
                            AppDb,
                            _masterSchema,
                            _detailSchema,
                            _masterModel,
                            new[] { _detailModel },
                            Logger,
                            CancellationToken.None);
                        if (warns.Count > 0)
                        {
                            var msg = L["SaleStockGuard_Body", string.Join("\n", warns)];
                            var ok = await DialogService.ShowMessageBoxAsync(
                                L["SaleStockGuard_Title"],
                                msg,
                                yesText: L["SaleStockGuard_ContinueAnyway"],
                                cancelText: L["Shared_Button_Cancel"]);
                            if (ok != true)
                                return false;
                        }
                    }

                    // A retry after a failed create save updates the master row the first attempt inserted.
                    if (_isCreate && !_masterInserted)
                    {
                        await Repository.InsertAsync(_masterSchema, _masterModel);
                        _masterInserted = true;
                    }
                    else
                    {
                        // An update needs a non-blank primary key from the model; otherwise a
                        // short localized error is set and the save stops before any write.
                        var pk = _masterModel.GetPrimaryKeyValue(_masterSchema)?.Trim();
                        if (string.IsNullOrWhiteSpace(pk))
                        {
                            _error = L["MasterDetailEdit_MissingPrimaryKeyShort"];
                            return false;
                        }
                        await Repository.UpdateAsync(_masterSchema, pk, _masterModel);
                    }

                    // The detail is persisted after the master write and takes the master key from
                    // the model into its foreign key column.
                    await PersistDetailAsync();
                    // GhiSo runs only when the schema allows it, and gets a null key when the
                    // model has none.
                    if (_masterSchema.GhiSo?.Allow == true)
                    {
                        var gsPk = _masterModel.GetPrimaryKeyValue(_masterSchema)?.Trim();
                        await Repository.InvokeGhiSoAsync(_masterSchema, _masterModel, string.IsNullOrWhiteSpace(gsPk) ? null : gsPk);
                    }

                    // Email queueing and the OnAfterSaveAsync callback share one context, built
                    // with new EntityRow instances for the master and detail rows.
                    var saveContext = BuildSaveContext();
                    if (saveContext != null)
                    {
                        await EmailNotificationQueue.TryEnqueueAfterMasterSaveAsync(saveContext);
                        if (OnAfterSaveAsync.HasDelegate)
                            await OnAfterSaveAsync.InvokeAsync(saveContext);
                    }

                    // These resets happen only after every step above has succeeded.
                    _isDirty = false;
                    _masterInserted = false;
                    _error = null;
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.BottomRight;
                    Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);

                    // After a create, navigates to the edit route for the new key; both branches
                    // return true.
                    if (_isCreate)
                    {
                        var pk = _masterModel.GetPrimaryKeyValue(_masterSchema)?.Trim();
                        if (!string.IsNullOrWhiteSpace(pk))
                        {
                            Navigation.NavigateToEdit(RoutePrefix, EntityKey!, pk, replace: false);
                            return true;
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Errors from any step, including the stock check and the callbacks, are
                    // logged with the entity key and route key and surfaced through _error.
                    Logger.LogError(ex, "Save entity failed. EntityKey={EntityKey}, PrimaryKey={PrimaryKey}", EntityKey, PrimaryKey);
                    _error = ex.Message;
                    return false;
                }
            }
            finally
            {
                // Runs on every exit, including the early returns, so the busy flag is always
                // reset.
                _saveBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Writes the single detail row. Skipped without a detail schema, a detail row or a detail
        /// primary key column name. A blank detail key means insert, but only when every required
        /// non-primary form column has a value; otherwise the row is left unsaved. A non-blank key
        /// means update.
        /// </summary>
        private async Task PersistDetailAsync()
        {
            if (_detailSchema == null || _detailModel == null || string.IsNullOrWhiteSpace(_detailPkName))
                return;

            EnsureDetailForeignKeyValue(_detailModel);
            EnsureDetailMaKhoFromMaster(_detailModel);
            DetailRowCalculator.Apply(_detailModel, DetailCalculatedRules);

            var detailPk = _detailModel.GetPrimaryKeyValue(_detailSchema)?.Trim();
            if (string.IsNullOrWhiteSpace(detailPk))
            {
                if (!DetailRowMeetsRequiredForPersist(_detailSchema, _detailModel))
                    return;

                await Repository.InsertAsync(_detailSchema, _detailModel);
                return;
            }

            await Repository.UpdateAsync(_detailSchema, detailPk, _detailModel);
        }

        /// <summary>
        /// Sets the detail's foreign key column to the master key when the two differ in a
        /// case-insensitive compare. Skips when the column is absent or the master key is blank.
        /// </summary>
        private void EnsureDetailForeignKeyValue(EntityRow row)
        {
            if (_detailSchema == null || _masterSchema == null || _masterModel == null || _schema == null)
                return;

            // Falls back to the master key's name when the detail has it, else the column named ID1,
            // when the schema names no detail foreign key. If the detail schema lacks the column,
            // nothing is set.
            var detailFkColumn = EntityRepository.ResolveDetailForeignKeyColumn(_masterSchema, _detailSchema)?.Name;

            if (!_detailSchema.Columns.Any(c =>
                    string.Equals(c.Name, detailFkColumn, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var masterPk = _masterModel.GetPrimaryKeyValue(_masterSchema)?.Trim();
            if (string.IsNullOrWhiteSpace(masterPk))
                return;

            var current = row.GetValue(detailFkColumn, "").Trim();
            if (!string.IsNullOrWhiteSpace(current)
                && string.Equals(current, masterPk, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            row[detailFkColumn] = masterPk;
        }

        /// <summary>
        /// Copies the master's MaKho into the detail row only when both schemas have the column,
        /// the master value is set and the detail value is blank; an existing detail value is kept.
        /// </summary>
        private void EnsureDetailMaKhoFromMaster(EntityRow row)
        {
            if (_detailSchema == null || _masterSchema == null || _masterModel == null)
                return;

            if (!_detailSchema.Columns.Any(c => string.Equals(c.Name, "MaKho", StringComparison.OrdinalIgnoreCase)))
                return;
            if (!_masterSchema.Columns.Any(c => string.Equals(c.Name, "MaKho", StringComparison.OrdinalIgnoreCase)))
                return;

            var warehouse = _masterModel.GetValue("MaKho", "").Trim();
            if (string.IsNullOrWhiteSpace(warehouse))
                return;

            var detailWh = row.GetValue("MaKho", "").Trim();
            if (!string.IsNullOrWhiteSpace(detailWh))
                return;

            row["MaKho"] = warehouse;
        }

        /// <summary>
        /// Required primary columns are exempt because the key is blank at insert time; e.g. a
        /// required column holding "  " fails the check.
        /// </summary>
        private static bool DetailRowMeetsRequiredForPersist(EntitySchema schema, EntityRow row)
        {
            foreach (var col in schema.GetFormColumns())
            {
                if (!col.Required || col.Primary)
                    continue;
                var v = row.GetValue(col.Name, "").Trim();
                if (string.IsNullOrWhiteSpace(v))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The key comes from the model, else from the PrimaryKey parameter, and a key that is
        /// still blank becomes null. MenuId defaults to an empty string, and Action is "insert" or
        /// "update" according to _isCreate.
        /// </summary>
        private MasterEntitySaveContext? BuildSaveContext()
        {
            if (_masterSchema == null || _masterModel == null)
                return null;

            var pk = _masterModel.GetPrimaryKeyValue(_masterSchema)?.Trim();
            if (string.IsNullOrWhiteSpace(pk) && !string.IsNullOrWhiteSpace(PrimaryKey))
                pk = PrimaryKey.Trim();

            var detailRows = new List<EntityRow>();
            if (_detailModel != null)
                detailRows.Add(new EntityRow(_detailModel));

            return new MasterEntitySaveContext
            {
                Model = new EntityRow(_masterModel),
                MasterSchema = _masterSchema,
                DetailSchema = _detailSchema,
                DetailRows = detailRows,
                IsCreate = _isCreate,
                MenuId = MenuId ?? "",
                PrimaryKeyValue = string.IsNullOrWhiteSpace(pk) ? null : pk,
                Action = _isCreate ? "insert" : "update"
            };
        }
        #endregion Save
    }
}
