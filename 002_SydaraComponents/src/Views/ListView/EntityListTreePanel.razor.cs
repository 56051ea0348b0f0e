/*
 * Loads hierarchical rows for an entity, links them into a parent/child tree, filters the tree by
 * a search term, and renders it as MudBlazor tree items. OnParametersSetAsync builds a signature
 * from the tree definition and fixed filter, and reloads only when that signature changes.
 * LoadTreeAsync resolves the entity schema, fetches rows through the repository, links nodes by
 * code and publishes the roots. Rendering reads FilteredRoots, which builds a pruned copy of the
 * tree on each access while a search term is set. Selection and clear actions are passed on to the
 * parent's callbacks.
 */
using System.Globalization;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Views.ListView
{

    public partial class EntityListTreePanel
    {
        /// <summary>
        /// Signature of the last definition and filter for which a load was started; it starts as
        /// null, so the first parameter set always triggers a load, and LoadTreeAsync compares
        /// against it to drop results from an outdated load.
        /// </summary>
        private string? _treeSignature;

        [Inject] private IEntityRepository Repository { get; set; } = default!;
        [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
        [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

        [Parameter]
        public string Title { get; set; } = "Tree";

        [Parameter]
        public bool Disabled { get; set; }

        [Parameter]
        public EntityListTreeDefinition? TreeDefinition { get; set; }

        /// <summary>
        /// Fixed filters of the list, passed on when the tree rows are loaded.
        /// </summary>
        [Parameter]
        public IReadOnlyDictionary<string, object?>? FixedFilter { get; set; }

        [Parameter]
        public string? SelectedValue { get; set; }

        [Parameter]
        public EventCallback<string?> SelectedValueChanged { get; set; }

        [Parameter]
        public EventCallback OnClearClicked { get; set; }

        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        /// <summary>
        /// Top-level nodes of the latest completed load; reset to empty at the start of each load.
        /// </summary>
        private IReadOnlyList<EntityListTreeNode> _roots = [];
        /// <summary>
        /// Raw search text; it is trimmed where it is used.
        /// </summary>
        private string _search = "";

        private bool CanClearSelected => !string.IsNullOrWhiteSpace(SelectedValue);

        /// <summary>
        /// An ordinal comparison of signatures means parent re-renders with the same definition and
        /// equal filter values do not query the repository again.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            var masterFixedSignature = BuildTreeSignature(TreeDefinition, FixedFilter);
            if (!string.Equals(_treeSignature, masterFixedSignature, StringComparison.Ordinal))
            {
                _treeSignature = masterFixedSignature;
                await LoadTreeAsync(TreeDefinition, FixedFilter);
            }
        }

        /// <summary>
        /// Fixed filter entries are sorted by key, ignoring case, and joined with the character
        /// 0x1e, so dictionary order does not change the result. For example, {b: true, A: 5} gives
        /// "A=5" and "b=1" in that order, followed by the definition fields separated by "|". A
        /// null definition yields "".
        /// </summary>
        private static string BuildTreeSignature(EntityListTreeDefinition? def, IReadOnlyDictionary<string, object?>? masterFixed)
        {
            if (def == null)
                return "";

            var fixedPart = "";
            if (masterFixed != null && masterFixed.Count > 0)
            {
                var kvs = masterFixed;
                fixedPart = string.Join(
                    (char)0x1e,
                    kvs!.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(kv => kv.Key + "=" + FormatSignatureValue(kv.Value)));
            }

            return $"{def.EntityKey}|{def.ValueColumn}|{def.LabelColumn}|{def.ParentColumn}|{def.FilterColumn}|{def.OrderBy}|{fixedPart}";
        }

        /// <summary>
        /// Null becomes "", and booleans become "1" or "0". Other values use the invariant culture,
        /// so 1.5 stays "1.5" whatever the current culture is, and the signature is stable.
        /// </summary>
        private static string FormatSignatureValue(object? v)
        {
            if (v == null)
                return "";
            if (v is bool b)
                return b ? "1" : "0";
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Only stores the text; the filtering happens at render time through FilteredRoots.
        /// </summary>
        private Task OnSearchChangedAsync(string? value)
        {
            _search = value ?? "";
            return Task.CompletedTask;
        }

        /// <summary>
        /// The panel keeps no selection state of its own; the parent owns the selected value and
        /// receives each change here.
        /// </summary>
        private Task OnSelectedChangedAsync(string? value)
            => SelectedValueChanged.InvokeAsync(value);

        /// <summary>
        /// Does nothing when no handler is bound.
        /// </summary>
        private Task OnClearClickedAsync()
            => OnClearClicked.HasDelegate ? OnClearClicked.InvokeAsync() : Task.CompletedTask;

        /// <summary>
        /// Each root gets its own sequence number within the fragment.
        /// </summary>
        private RenderFragment RenderTreeNodes()
        {
            return builder =>
            {
                var index = 0;
                foreach (var root in FilteredRoots)
                    builder.AddContent(index++, RenderTreeNode(root));
            };
        }

        /// <summary>
        /// A blank or whitespace-only term returns _roots itself. Otherwise a new list of pruned
        /// copies is built on every access, so the loaded tree is never changed by searching.
        /// </summary>
        private IReadOnlyList<EntityListTreeNode> FilteredRoots
        {
            get
            {
                var term = _search.Trim();
                if (term.Length == 0)
                    return _roots;

                var result = new List<EntityListTreeNode>();
                foreach (var root in _roots)
                {
                    var node = FilterNode(root, term);
                    if (node != null)
                        result.Add(node);
                }

                return result;
            }
        }

        /// <summary>
        /// Emits one MudTreeViewItem whose value is the node code and which is always expanded. Its
        /// body holds the title and an optional subtitle, and its children are rendered by
        /// recursing into this method.
        /// </summary>
        private RenderFragment RenderTreeNode(EntityListTreeNode node)
        {
            return builder =>
            {
                var index = 0;
                builder.OpenComponent<MudTreeViewItem<string>>(index++);
                builder.AddAttribute(index++, nameof(MudTreeViewItem<string>.Value), node.Code);
                builder.AddAttribute(index++, nameof(MudTreeViewItem<string>.Expanded), true);
                builder.AddAttribute(index++, nameof(MudTreeViewItem<string>.BodyContent),
                    (RenderFragment<MudTreeViewItem<string>>)(_ => bodyBuilder =>
                    {
                        var bodyIndex = 0;
                        bodyBuilder.OpenElement(bodyIndex++, "div");
                        bodyBuilder.AddAttribute(bodyIndex++, "class", "entity-list-tree-node-text");

                        bodyBuilder.OpenComponent<MudText>(bodyIndex++);
                        bodyBuilder.AddAttribute(bodyIndex++, nameof(MudText.Typo), Typo.body2);
                        bodyBuilder.AddAttribute(bodyIndex++, nameof(MudText.Class), "entity-list-tree-node-title");
                        bodyBuilder.AddAttribute(bodyIndex++, nameof(MudText.ChildContent),
                            (RenderFragment)(titleBuilder =>
                            {
                                titleBuilder.AddContent(0, GetNodeTitle(node));
                            }));
                        bodyBuilder.CloseComponent();

                        // The subtitle is shown only when it is non-blank and differs from the
                        // title, ignoring case. For example, with ShowNodeCode on and a blank
                        // name, both the title and the subtitle are the code, so only the title
                        // appears.
                        var subtitle = GetNodeSubtitle(node);
                        if (!string.IsNullOrWhiteSpace(subtitle) &&
                            !string.Equals(subtitle, GetNodeTitle(node), StringComparison.OrdinalIgnoreCase))
                        {
                            bodyBuilder.OpenComponent<MudText>(bodyIndex++);
                            bodyBuilder.AddAttribute(bodyIndex++, nameof(MudText.Typo), Typo.caption);
                            bodyBuilder.AddAttribute(bodyIndex++, nameof(MudText.Class), "entity-list-tree-node-subtitle");
                            bodyBuilder.AddAttribute(bodyIndex++, nameof(MudText.ChildContent),
                                (RenderFragment)(subtitleBuilder => { subtitleBuilder.AddContent(0, subtitle); }));
                            bodyBuilder.CloseComponent();
                        }

                        bodyBuilder.CloseElement();
                    }));

                // Leaf nodes get no ChildContent attribute.
                if (node.Children.Count > 0)
                {
                    builder.AddAttribute(index++, nameof(MudTreeViewItem<string>.ChildContent),
                        (RenderFragment)(childBuilder =>
                        {
                            var childIndex = 0;
                            foreach (var child in node.Children)
                                childBuilder.AddContent(childIndex++, RenderTreeNode(child));
                        }));
                }

                builder.CloseComponent();
            };
        }

        /// <summary>
        /// Optional override for the node title. If null or empty, falls back to
        /// <see cref="EntityListTreeNode.Name"/> (or code if name is empty).
        /// </summary>
        [Parameter]
        public Func<EntityListTreeNode, string?>? NodeTitleSelector { get; set; }

        /// <summary>
        /// Optional override for the node subtitle. If null or empty, falls back to
        /// <see cref="EntityListTreeNode.Code"/> when <see cref="ShowNodeCode"/> is true.
        /// </summary>
        [Parameter]
        public Func<EntityListTreeNode, string?>? NodeSubtitleSelector { get; set; }

        /// <summary>
        /// When true and no subtitle is provided by <see cref="NodeSubtitleSelector"/>, the node code is
        /// displayed as a subtitle (small text under the title).
        /// </summary>
        [Parameter]
        public bool ShowNodeCode { get; set; }

        /// <summary>
        /// Precedence is the selector's non-blank result, then a non-blank name, then the code.
        /// </summary>
        private string GetNodeTitle(EntityListTreeNode node)
        {
            var title = NodeTitleSelector?.Invoke(node);
            if (string.IsNullOrWhiteSpace(title))
                title = string.IsNullOrWhiteSpace(node.Name) ? node.Code : node.Name;
            return title!;
        }

        /// <summary>
        /// Precedence is the selector's non-blank result, then the code when ShowNodeCode is set;
        /// otherwise "".
        /// </summary>
        private string GetNodeSubtitle(EntityListTreeNode node)
        {
            var subtitle = NodeSubtitleSelector?.Invoke(node);
            if (string.IsNullOrWhiteSpace(subtitle) && ShowNodeCode)
                subtitle = node.Code;
            return subtitle ?? "";
        }

        /// <summary>
        /// A node is kept if its code or name contains the term, ignoring case, or if any
        /// descendant does. The copy keeps only the descendants that survive the filter. For
        /// example, root "Europe" with children "France" and "Spain" and the term "fra" gives a
        /// copy of Europe holding only France. A matching node still loses its non-matching
        /// children.
        /// </summary>
        private static EntityListTreeNode? FilterNode(EntityListTreeNode node, string term)
        {
            var selfMatches = node.Code.Contains(term, StringComparison.OrdinalIgnoreCase)
                            || node.Name.Contains(term, StringComparison.OrdinalIgnoreCase);

            var children = new List<EntityListTreeNode>();
            foreach (var child in node.Children)
            {
                var filteredChild = FilterNode(child, term);
                if (filteredChild != null)
                    children.Add(filteredChild);
            }

            if (!selfMatches && children.Count == 0)
                return null;

            return new EntityListTreeNode
            {
                Code = node.Code,
                Name = node.Name,
                ParentCode = node.ParentCode,
                Children = children
            };
        }

        private async Task LoadTreeAsync(EntityListTreeDefinition? treeDef, IReadOnlyDictionary<string, object?>? masterFixed)
        {
            // Clearing first means every early return leaves an empty tree rather than the
            // previous one.
            _roots = Array.Empty<EntityListTreeNode>();
            // Captured before any await so that a newer load started in the meantime can be
            // detected.
            var signature = _treeSignature;
            // A missing definition or blank entity key yields an empty tree.
            if (treeDef == null || string.IsNullOrWhiteSpace(treeDef.EntityKey))
                return;

            // A schema that cannot be resolved, or one without a table name, also yields an empty
            // tree.
            var entity = await SchemaMenuRepository.ResolveEntitySchemaAsync(treeDef.EntityKey);
            if (entity == null || string.IsNullOrWhiteSpace(entity.TableName))
                return;

            // When the definition supplies its own ordering, the alphabetical sort below is
            // skipped.
            var hasCustomOrderBy = !string.IsNullOrWhiteSpace(treeDef.OrderBy);

            var rows = await Repository.LoadTreeRowsAsync(entity, treeDef, masterFixed);

            // Codes are trimmed and looked up ignoring case. Rows with blank codes are skipped,
            // and for duplicate codes the later row replaces the earlier one.
            var byCode = new Dictionary<string, EntityListTreeNode>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var code = (row.Code ?? "").Trim();
                if (string.IsNullOrWhiteSpace(code))
                    continue;
                byCode[code] = new EntityListTreeNode
                {
                    Code = code,
                    Name = (row.Name ?? "").Trim(),
                    ParentCode = (row.ParentCode ?? "").Trim()
                };
            }

            var roots = new List<EntityListTreeNode>();
            // A node goes under its parent only when its parent code is non-blank, present among
            // the loaded rows and not the node itself. Nodes whose parent is absent become roots
            // instead of being dropped.
            foreach (var node in byCode.Values)
            {
                if (!string.IsNullOrWhiteSpace(node.ParentCode) &&
                    byCode.TryGetValue(node.ParentCode, out var parent) &&
                    !string.Equals(parent.Code, node.Code, StringComparison.OrdinalIgnoreCase))
                {
                    parent.Children.Add(node);
                }
                else
                {
                    roots.Add(node);
                }
            }

            if (!hasCustomOrderBy)
                SortTree(roots);

            // If the signature changed during the awaits, a newer load has begun, so these results
            // are discarded and cannot overwrite it.
            if (!string.Equals(signature, _treeSignature, StringComparison.Ordinal))
                return;

            _roots = roots;
        }

        /// <summary>
        /// Sorts by name, or by code when the name is blank, using an ordinal case-insensitive
        /// comparison, and repeats the sort for every level of children.
        /// </summary>
        private static void SortTree(List<EntityListTreeNode> nodes)
        {
            nodes.Sort(static (a, b) =>
                string.Compare(
                    string.IsNullOrWhiteSpace(a.Name) ? a.Code : a.Name,
                    string.IsNullOrWhiteSpace(b.Name) ? b.Code : b.Name,
                    StringComparison.OrdinalIgnoreCase));

            foreach (var child in nodes)
                SortTree(child.Children);
        }
    }
}
