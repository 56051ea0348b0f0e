/*
 * Renders an entity edit form and, when the schema declares related tabs, wraps it in a tab strip.
 * The first panel holds the form, and each other panel lists rows of a related entity filtered by
 * values from the edited record. On each parameter set the model is hydrated first: create
 * defaults plus runtime column loads, once per model instance and mode. Related-tab state is then
 * rebuilt only if a signature of the tab definitions and the model values they read has changed.
 * Field and dropdown edits re-run the runtime loads and the signature check, so changing a source
 * value resets the dependent tabs. A related tab's rows are fetched the first time its panel is
 * active in edit mode, and kept in a per-key state object until the signature changes again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Components.Shared;
using Sydara.Schema;
using Sydara.Initialize;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Sydara.Components.Views.EditView
{
    public class EntityEdit : ComponentBase
    {
        /// <summary>
        /// SVG markup passed to MudTabPanel as the Icon of the form panel; RelatedTabIcon below
        /// plays the same role for every related panel.
        /// </summary>
        private const string InfoTabIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-5 14H7v-2h7v2zm3-4H7v-2h10v2zm0-4H7V7h10v2z\"/>";
        private const string RelatedTabIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M19,5v3H5V5H19z M19,10v4H5v-4H19z M5,19v-3h14v3H5z\"/>";

        /// <summary>
        /// Marked required, yet the hydration and runtime-load helpers still return early when
        /// Schema or Model is null.
        /// </summary>
        [Parameter, EditorRequired] public EntitySchema Schema { get; set; } = null!;
        [Parameter, EditorRequired] public EntityRow Model { get; set; } = null!;
        /// <summary>
        /// Create mode applies defaults at hydration, and related panels show a save-first notice
        /// instead of loading.
        /// </summary>
        [Parameter] public bool IsCreate { get; set; }
        /// <summary>
        /// Raised with the edited column name before runtime loads and the related-tab refresh run.
        /// </summary>
        [Parameter] public EventCallback<string> OnFieldChanged { get; set; }
        /// <summary>
        /// Both fragments are passed through unchanged to EntityDefaultFields.
        /// </summary>
        [Parameter] public RenderFragment? RightHeaderContent { get; set; }
        [Parameter] public RenderFragment? ActionsContent { get; set; }

        [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
        [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = null!;
        [Inject] private IEntityRepository Repository { get; set; } = null!;
        [Inject] private AppDatabase AppDb { get; set; } = null!;
        [Inject] private ILogger<EntityEdit> Logger { get; set; } = null!;
        /// <summary>
        /// Load state per tab key, matched ignoring case; if two tabs share a key ignoring case,
        /// the later tab's state replaces the earlier one and both panels read it.
        /// </summary>
        private readonly Dictionary<string, RelatedTabState> _relatedTabStates = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 0 is the form panel; a value k from 1 to RelatedTabs.Count means RelatedTabs[k - 1].
        /// </summary>
        private int _activeTabIndex;
        /// <summary>
        /// Empty when there are no related tabs; a signature built with tabs always starts with a
        /// mode word, so the first such signature always triggers a build.
        /// </summary>
        private string _relatedStateSignature = "";
        /// <summary>
        /// Compared by reference with Model, so the same instance is hydrated only once per mode.
        /// </summary>
        private EntityRow? _hydratedModel;
        private bool _hydratedIsCreate;

        private bool HasRelatedTabs => RelatedTabs.Count > 0;

        /// <summary>
        /// Re-evaluated on every access, dropping definitions with a blank Key or Schema; positions
        /// in this list match the panels rendered after the form panel.
        /// </summary>
        private IReadOnlyList<EntityRelatedTabDefinition> RelatedTabs => Schema.RelatedTabs
            .Where(t => !string.IsNullOrWhiteSpace(t.Key))
            .Where(t => !string.IsNullOrWhiteSpace(t.Schema))
            .ToList();

        protected override async Task OnParametersSetAsync()
        {
            // Hydration must come first because the signature and missing-filter checks read model
            // values that defaults or runtime loads may fill in.
            await EnsureModelHydratedAsync();
            await RefreshRelatedTabsIfNeededAsync();
        }

        private async Task EnsureModelHydratedAsync()
        {
            if (Schema == null || Model == null)
            {
                return;
            }

            // Re-renders that pass the same Model object and mode skip this; a new instance or a
            // switch between create and edit hydrates again.
            if (ReferenceEquals(_hydratedModel, Model) && _hydratedIsCreate == IsCreate)
            {
                return;
            }

            _hydratedModel = Model;
            _hydratedIsCreate = IsCreate;

            if (IsCreate)
            {
                // Defaults are applied only at hydration, so later parameter sets for the same
                // instance do not overwrite the user's edits.
                EntityFormDefaults.ApplyCreateDefaults(Schema!, Model!);
            }

            await ApplyRuntimeColumnLoadsAsync();
        }

        private async Task RefreshRelatedTabsIfNeededAsync()
        {
            if (!HasRelatedTabs)
            {
                // With no usable tabs all state is reset, so tabs appearing later start unloaded
                // and on the form panel.
                _relatedTabStates.Clear();
                _activeTabIndex = 0;
                _relatedStateSignature = "";
                return;
            }

            var signature = BuildRelatedStateSignature();
            // An unchanged signature keeps cached rows; any change in tab definitions, mode or a
            // referenced model value discards every tab's loaded data.
            if (string.Equals(signature, _relatedStateSignature, StringComparison.Ordinal))
            {
                return;
            }

            _relatedStateSignature = signature;
            BuildRelatedTabStates();

            // Valid indices run from 0 to RelatedTabs.Count inclusive because the form panel takes
            // index 0; with 2 related tabs, 0 to 2 are kept and 3 falls back to 0.
            if (_activeTabIndex < 0 || _activeTabIndex > RelatedTabs.Count)
            {
                _activeTabIndex = 0;
            }

            // Reloads at once if the user is already viewing a related tab whose state was just
            // reset.
            await EnsureActiveRelatedTabLoadedAsync();
        }

        /// <summary>
        /// The parent is notified first, so its own reaction to the edit runs before runtime loads
        /// recompute dependent columns.
        /// </summary>
        private async Task OnEditorFieldChangedAsync(string columnName)
        {
            if (OnFieldChanged.HasDelegate)
            {
                await OnFieldChanged.InvokeAsync(columnName);
            }

            await ApplyRuntimeColumnLoadsAsync();
            await RefreshRelatedTabsIfNeededAsync();
            // The re-render is queued through InvokeAsync so it runs on the component's dispatcher
            // after the awaited steps.
            await InvokeAsync(StateHasChanged);
        }

        private async Task OnEditorDropdownChangedAsync((string ColumnName, DropdownEditorOption? Option) args)
        {
            // Choosing a MaKH option copies its Display into TenKH; a cleared selection (null
            // option) empties TenKH.
            if (string.Equals(args.ColumnName, "MaKH", StringComparison.OrdinalIgnoreCase))
            {
                Model["TenKH"] = args.Option?.Display ?? "";
            }

            if (OnFieldChanged.HasDelegate)
            {
                await OnFieldChanged.InvokeAsync(args.ColumnName);
            }

            await ApplyRuntimeColumnLoadsAsync();
            await RefreshRelatedTabsIfNeededAsync();
            await InvokeAsync(StateHasChanged);
        }

        private async Task ApplyRuntimeColumnLoadsAsync()
        {
            if (Schema == null || Model == null)
            {
                return;
            }

            try
            {
                // Any exception is logged as a warning and swallowed, so the form stays usable
                // with the values the model already holds.
                await RuntimeColumnValueLoader.ApplyAllAsync(Schema, Model, IsCreate, AppDb, Logger);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "EntityEdit runtime column hydration failed for {EntityKey}", Schema.EntityKey);
            }
        }

        private void BuildRelatedTabStates()
        {
            // Every tab restarts unloaded with empty columns and rows; HasMissingFilterValue is
            // evaluated now and stays fixed until the signature next changes.
            _relatedTabStates.Clear();
            foreach (var tab in RelatedTabs)
            {
                var state = new RelatedTabState
                {
                    Columns = Array.Empty<EntityColumn>(),
                    Rows = Array.Empty<EntityRow>(),
                    Loaded = false,
                    Loading = false,
                    Error = null,
                    HasMissingFilterValue = HasMissingFilterValue(tab)
                };

                _relatedTabStates[tab.Key] = state;
            }
        }

        /// <summary>
        /// Joins the mode, each tab's definition and the model values its filters read, separated
        /// by the unit-separator control character. In edit mode, a tab with Key "orders", Schema
        /// "Order", no Sql or columns, and FilterBy {CustomerId: "Id"} with Id = 5 gives "edit",
        /// "orders", "Order", "", "CustomerId", "Id", "5". Changing Id to 6 alters the last part
        /// and so the signature.
        /// </summary>
        private string BuildRelatedStateSignature()
        {
            if (!HasRelatedTabs)
            {
                return "";
            }

            var parts = new List<string>(RelatedTabs.Count + 1)
            {
                IsCreate ? "new" : "edit"
            };

            foreach (var tab in RelatedTabs)
            {
                parts.Add(tab.Key.Trim());
                parts.Add(tab.Schema.Trim());
                parts.Add(tab.Sql?.Trim() ?? "");
                foreach (var column in tab.Columns)
                {
                    parts.Add(column?.Trim() ?? "");
                }

                // Pairs are sorted by key so the same mapping enumerated in a different order
                // yields the same signature.
                foreach (var filterByPair in tab.FilterBy.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var sourceCol = filterByPair.Value?.Trim() ?? "";
                    parts.Add(filterByPair.Key.Trim());
                    parts.Add(sourceCol);
                    parts.Add(Model.GetValue(sourceCol).Trim());
                }

                foreach (var filterPair in tab.Filters.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    parts.Add(filterPair.Key.Trim());
                    var raw = filterPair.Value?.Trim() ?? "";
                    parts.Add(raw);

                    // Only a "$name" value reads the model; including that value means editing the
                    // source column resets the tab, while a bare "$" stays a literal.
                    if (raw.StartsWith("$", StringComparison.Ordinal) && raw.Length > 1)
                    {
                        parts.Add(Model.GetValue(raw.Substring(1).Trim()).Trim());
                    }
                }
            }

            return string.Join('\u001f', parts);
        }

        /// <summary>
        /// A tab is blocked when a FilterBy source column is blank or holds a blank value, or when
        /// a "$name" filter names a blank column or one holding a blank value. Literal filters
        /// never block. A blocked tab is never fetched and shows an info alert instead.
        /// </summary>
        private bool HasMissingFilterValue(EntityRelatedTabDefinition tab)
        {
            foreach (var filterByPair in tab.FilterBy)
            {
                var sourceColumn = filterByPair.Value?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(sourceColumn))
                {
                    return true;
                }

                var sourceValue = Model.GetValue(sourceColumn).Trim();
                if (string.IsNullOrWhiteSpace(sourceValue))
                {
                    return true;
                }
            }

            foreach (var filterPair in tab.Filters)
            {
                var raw = filterPair.Value?.Trim() ?? "";
                if (!raw.StartsWith("$", StringComparison.Ordinal) || raw.Length <= 1)
                {
                    continue;
                }

                var columnName = raw.Substring(1).Trim();
                if (string.IsNullOrWhiteSpace(columnName))
                {
                    return true;
                }

                var value = Model.GetValue(columnName).Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Bound to the tabs' ActivePanelIndexChanged; the selection is recorded first because the
        /// load routine reads it.
        /// </summary>
        private async Task OnActiveTabChangedAsync(int index)
        {
            _activeTabIndex = index;
            await EnsureActiveRelatedTabLoadedAsync();
        }

        private async Task EnsureActiveRelatedTabLoadedAsync()
        {
            if (!HasRelatedTabs)
            {
                return;
            }

            // Index 0 is the form panel, which has nothing to load; out-of-range values are
            // ignored.
            if (_activeTabIndex <= 0 || _activeTabIndex > RelatedTabs.Count)
            {
                return;
            }

            // No rows are fetched for a record being created; its panel shows a save-first notice
            // instead.
            if (IsCreate)
            {
                return;
            }

            var relatedTab = RelatedTabs[_activeTabIndex - 1];
            if (!_relatedTabStates.TryGetValue(relatedTab.Key, out var state))
            {
                return;
            }

            // The Loading flag stops a second fetch while one is in flight; a failed load leaves
            // Loaded false, so reactivating the panel retries.
            if (state.Loaded || state.Loading || state.HasMissingFilterValue)
            {
                return;
            }

            state.Loading = true;
            state.Error = null;
            // Renders before the awaits so the progress bar appears during the fetch.
            await InvokeAsync(StateHasChanged);

            try
            {
                var relatedSchema = await SchemaMenuRepository.ResolveEntitySchemaAsync(relatedTab.Schema.Trim());
                var listSchema = BuildRelatedListSchema(relatedSchema, relatedTab);
                var fixedFilters = BuildFixedFilters(relatedTab);
                // The fixed filters built from this record restrict the list to related rows.
                var request = new EntityListRequest(listSchema, 1, 50, null, null, false, false)
                {
                    FixedListFilters = fixedFilters
                };

                var page = await Repository.ListPagedAsync(request);
                // Columns come from the derived list schema, so the headers match the tab's chosen
                // columns.
                state.Columns = listSchema.GetListColumns();
                state.Rows = page.Items;
                state.Loaded = true;
            }
            catch (Exception ex)
            {
                // Only the message is kept; the panel shows it in an error alert.
                state.Error = ex.Message;
            }
            finally
            {
                state.Loading = false;
                // Runs after success and failure alike, so the panel never stays on the progress
                // bar.
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Filters are added first, with "$name" values replaced by the model's value. FilterBy
        /// pairs are added after and overwrite a Filters entry for the same column, ignoring case.
        /// Filters {Status: "Open", Owner: "$UserId"} and FilterBy {Owner: "CreatedBy"}, with
        /// UserId = 3 and CreatedBy = 7, yield {Status: "Open", Owner: "7"}. Entries with a blank
        /// column name are skipped.
        /// </summary>
        private IReadOnlyDictionary<string, object?> BuildFixedFilters(EntityRelatedTabDefinition relatedTab)
        {
            var filters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            foreach (var filterPair in relatedTab.Filters)
            {
                var columnName = filterPair.Key?.Trim() ?? "";
                var rawValue = filterPair.Value?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(columnName))
                {
                    continue;
                }

                if (rawValue.StartsWith("$", StringComparison.Ordinal) && rawValue.Length > 1)
                {
                    var sourceColumn = rawValue.Substring(1).Trim();
                    filters[columnName] = Model.GetValue(sourceColumn).Trim();
                    continue;
                }

                filters[columnName] = rawValue;
            }

            foreach (var filterByPair in relatedTab.FilterBy)
            {
                var columnName = filterByPair.Key?.Trim() ?? "";
                var sourceColumn = filterByPair.Value?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(columnName) || string.IsNullOrWhiteSpace(sourceColumn))
                {
                    continue;
                }

                filters[columnName] = Model.GetValue(sourceColumn).Trim();
            }

            return filters;
        }

        /// <summary>
        /// Tab columns and SQL win where given; otherwise the schema's own list values are used. If
        /// either is still empty, the original schema is returned unchanged.
        /// </summary>
        private static EntitySchema BuildRelatedListSchema(EntitySchema schema, EntityRelatedTabDefinition relatedTab)
        {
            var selectedColumns = relatedTab.Columns
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .ToList();

            var columns = selectedColumns.Count > 0 ? selectedColumns : (schema.List?.Columns?.ToList() ?? new List<string>());
            var listSql = !string.IsNullOrWhiteSpace(relatedTab.Sql)
                ? relatedTab.Sql.Trim()
                : schema.List?.Sql;

            if (columns.Count == 0 || string.IsNullOrWhiteSpace(listSql))
            {
                return schema;
            }

            // FieldStores, including its inner dictionaries, and Parameters are copied into new
            // case-insensitive dictionaries, so adding or removing entries here leaves the source
            // schema's dictionaries untouched.
            var listDef = new EntityListDefinition
            {
                Sql = listSql!,
                Store = schema.List?.Store,
                FieldStores = schema.List?.FieldStores == null
                    ? new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
                    : schema.List.FieldStores.ToDictionary(
                        kv => kv.Key,
                        kv => new Dictionary<string, string>(kv.Value, StringComparer.OrdinalIgnoreCase),
                        StringComparer.OrdinalIgnoreCase),
                Parameters = schema.List?.Parameters == null
                    ? new Dictionary<string, EntityListParameterBinding>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, EntityListParameterBinding>(schema.List.Parameters, StringComparer.OrdinalIgnoreCase),
                OrderBy = schema.List?.OrderBy,
                Columns = columns,
                FixedFilter = schema.List?.FixedFilter
            };

            // Properties not listed here keep their EntitySchema defaults in the copy.
            return new EntitySchema
            {
                EntityKey = schema.EntityKey,
                Title = schema.Title,
                TableName = schema.TableName,
                PrimaryKey = schema.PrimaryKey,
                Columns = schema.Columns.ToList(),
                List = listDef,
                LangKey = schema.LangKey,
                SoftDelete = schema.SoftDelete,
                EditDetail = schema.EditDetail,
                EditType = schema.EditType
            };
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Without related tabs the form is rendered on its own, with no tab strip.
            if (!HasRelatedTabs)
            {
                AddDefaultFields(builder);
                return;
            }

            builder.OpenComponent<MudTabs>(8);
            builder.AddComponentParameter(9, "Rounded", true);
            builder.AddComponentParameter(10, "ApplyEffectsToContainer", true);
            builder.AddComponentParameter(11, "Class", "entity-edit-related-tabs mud-width-full");
            // Two-way binding: the index goes in here, and changes come back through
            // OnActiveTabChangedAsync.
            builder.AddComponentParameter(12, "ActivePanelIndex", _activeTabIndex);
            builder.AddComponentParameter(13, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, OnActiveTabChangedAsync));
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(tabsBuilder =>
            {
                tabsBuilder.OpenComponent<MudTabPanel>(15);
                // The form panel is always first, which is why related tab k sits at panel index
                // k.
                tabsBuilder.AddComponentParameter(16, "Text", (string)L["MasterDetailEdit_Tab_Info"]);
                tabsBuilder.AddComponentParameter(17, "Icon", InfoTabIcon);
                tabsBuilder.AddAttribute(18, "ChildContent", (RenderFragment)AddDefaultFields);
                tabsBuilder.CloseComponent();

                foreach (var tab in RelatedTabs)
                {
                    // The same sequence numbers repeat for every tab in the loop; tab is a fresh
                    // variable per iteration, so each panel's fragment renders its own tab.
                    tabsBuilder.OpenComponent<MudTabPanel>(27);
                    tabsBuilder.AddComponentParameter(28, "Text", tab.Title);
                    tabsBuilder.AddComponentParameter(29, "Icon", RelatedTabIcon);
                    tabsBuilder.AddAttribute(30, "ChildContent", (RenderFragment)(panelBuilder => AddRelatedTabContent(panelBuilder, tab)));
                    tabsBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Used both as the whole output and as the form panel's content, each time writing into a
        /// builder where numbering starts at 0.
        /// </summary>
        private void AddDefaultFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EntityDefaultFields>(0);
            builder.AddComponentParameter(1, "Schema", Schema);
            builder.AddComponentParameter(2, "Model", Model);
            builder.AddComponentParameter(3, "IsCreate", IsCreate);
            builder.AddComponentParameter(4, "OnFieldChanged", EventCallback.Factory.Create<string>(this, OnEditorFieldChangedAsync));
            builder.AddComponentParameter(5, "OnDropdownOptionChanged", EventCallback.Factory.Create<(string, DropdownEditorOption?)>(this, OnEditorDropdownChangedAsync));
            builder.AddComponentParameter(6, "RightHeaderContent", RightHeaderContent);
            builder.AddComponentParameter(7, "ActionsContent", ActionsContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Checks run in priority order: missing state, create mode, missing filter values,
        /// loading, error, empty result, then the table. Alert sequence numbers are spaced five
        /// apart because AddAlert uses sequence through sequence + 4.
        /// </summary>
        private void AddRelatedTabContent(RenderTreeBuilder builder, EntityRelatedTabDefinition tab)
        {
            if (!_relatedTabStates.TryGetValue(tab.Key, out var state))
            {
                AddAlert(builder, 31, Severity.Warning, "Tab is not initialized.");
                return;
            }

            if (IsCreate)
            {
                AddAlert(builder, 36, Severity.Info, "Save this record first to view related data.");
                return;
            }

            if (state.HasMissingFilterValue)
            {
                AddAlert(builder, 41, Severity.Info, "Missing filter value(s) for this related tab.");
                return;
            }

            if (state.Loading)
            {
                builder.OpenComponent<MudProgressLinear>(46);
                builder.AddComponentParameter(47, "Indeterminate", true);
                builder.AddComponentParameter(48, "Color", Color.Primary);
                builder.CloseComponent();
                return;
            }

            if (!string.IsNullOrWhiteSpace(state.Error))
            {
                AddAlert(builder, 49, Severity.Error, state.Error);
                return;
            }

            if (state.Rows.Count == 0)
            {
                AddAlert(builder, 54, Severity.Info, "No related records found.");
                return;
            }

            builder.OpenComponent<MudTable<EntityRow>>(59);
            builder.AddComponentParameter(60, "Dense", true);
            builder.AddComponentParameter(61, "Hover", true);
            builder.AddComponentParameter(62, "Elevation", 0);
            builder.AddComponentParameter(63, "Items", state.Rows);
            builder.AddComponentParameter(64, "Breakpoint", Breakpoint.Sm);
            builder.AddComponentParameter(65, "HeaderContent", (RenderFragment)(headerBuilder =>
            {
                // Headers and cells walk the same Columns list, so each cell lines up with its
                // header and shows row.GetValue of that column's Name.
                foreach (var column in state.Columns)
                {
                    headerBuilder.OpenComponent<MudTh>(66);
                    headerBuilder.AddAttribute(67, "ChildContent", (RenderFragment)(cellBuilder => cellBuilder.AddContent(68, column.Name)));
                    headerBuilder.CloseComponent();
                }
            }));
            builder.AddComponentParameter(69, "RowTemplate", (RenderFragment<EntityRow>)(row => rowBuilder =>
            {
                foreach (var column in state.Columns)
                {
                    rowBuilder.OpenComponent<MudTd>(70);
                    rowBuilder.AddComponentParameter(71, "DataLabel", column.Name);
                    rowBuilder.AddAttribute(72, "ChildContent", (RenderFragment)(cellBuilder => cellBuilder.AddContent(73, row.GetValue(column.Name))));
                    rowBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Occupies sequence numbers sequence through sequence + 4; callers must leave that range
        /// free.
        /// </summary>
        private static void AddAlert(RenderTreeBuilder builder, int sequence, Severity severity, string? text)
        {
            builder.OpenComponent<MudAlert>(sequence);
            builder.AddComponentParameter(sequence + 1, "Severity", severity);
            builder.AddComponentParameter(sequence + 2, "Dense", true);
            builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(sequence + 4, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Mutable per-tab holder: the load routine updates it in place, and each re-render reads
        /// the current values.
        /// </summary>
        private sealed class RelatedTabState
        {
            public bool Loading { get; set; }
            public bool Loaded { get; set; }
            public bool HasMissingFilterValue { get; set; }
            public string? Error { get; set; }
            public IReadOnlyList<EntityColumn> Columns { get; set; } = Array.Empty<EntityColumn>();
            public IReadOnlyList<EntityRow> Rows { get; set; } = Array.Empty<EntityRow>();
        }
    }
}
