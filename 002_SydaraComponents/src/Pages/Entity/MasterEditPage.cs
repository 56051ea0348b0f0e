/*
 * Hosts the create and edit screens for an entity record and chooses one of three editors. The
 * first is a custom edit view found by EditViewResolver and rendered through DynamicComponent. The
 * second is SingleEntityEdit, used when the schema's EditType is "single"; the third is the
 * master/detail EntityDetailsEdit. OnParametersSetAsync makes the choice once per trimmed entity
 * key, loading the schema only when no page-level custom view applies, and BuildRenderTree just
 * reads the resulting fields. PrimaryKey is null on the /new route, and MenuId also serves as the
 * master/detail route prefix for both built-in editors.
 */
using Sydara;
using Sydara.Components;
using Sydara.Components.Shared;
using Sydara.Components.Views.MasterView;
using Sydara.Email;
using Sydara.Schema;
using Sydara.Services;
using Sydara.Resources;

using MudBlazor;
using MudBlazor.Services;
using ClosedXML.Excel;
using Dapper;

using Microsoft;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.Authorization; 
using Microsoft.AspNetCore.Authorization;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Sydara.Components.Pages.Entity;

/// <summary>
/// Thêm / sửa bản ghi: nếu có view tùy biến (<see cref="EditViewResolver"/>) thì dùng, ngược lại dùng form đơn khi schema có <c>EditType = single</c>, còn lại dùng master/detail.
/// Routes: /{MenuId}/{EntityKey}/new | /{MenuId}/{EntityKey}/edit/{PrimaryKey}
/// </summary>
[Authorize]
[Route("/{MenuId}/{EntityKey}/new")]
[Route("/{MenuId}/{EntityKey}/edit/{PrimaryKey}")]
public class MasterEditPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Parameter] public string MenuId { get; set; } = "";
    [Parameter] public string EntityKey { get; set; } = "";
    [Parameter] public string? PrimaryKey { get; set; }
    /// <summary>
    /// Passed unchanged to whichever editor is rendered.
    /// </summary>
    [Parameter] public EventCallback<MasterEntitySaveContext> OnAfterSaveAsync { get; set; }

    /// <summary>
    /// Null when the entity has no custom edit view, and also when the resolved type is an inline
    /// master form.
    /// </summary>
    private Type? _customEditViewType;
    private string? _resolvedForEntityKey;
    /// <summary>
    /// False by default, and whenever the schema can't be loaded or its EditType isn't "single".
    /// </summary>
    private bool _useMasterSingle;
    /// <summary>
    /// Entity key whose EditType has been settled, whether by a successful or a failed lookup, so
    /// the schema is fetched at most once per entity key.
    /// </summary>
    private string? _resolvedSchemaEditTypeForEntityKey;

    // Key ổn định cho DynamicComponent — EntityKey, PrimaryKey, MenuId nối bằng ký tự U+001F.
    private string _customEditViewRenderKey =>
        $"{EntityKey}\u001F{PrimaryKey ?? ""}\u001F{MenuId}";

    private IDictionary<string, object?>? _customEditViewParameters;
    private string? _customEditViewParametersKey;

    private IDictionary<string, object?> CustomEditViewParameters
    {
        get
        {
            // A null PrimaryKey becomes an empty segment. The key also records whether a callback
            // is attached, so attaching or removing one rebuilds the dictionary.
            var key = $"{PrimaryKey ?? ""}\u001F{EntityKey}\u001F{MenuId}" +
                      $"\u001F{OnAfterSaveAsync.HasDelegate}";
            // The same instance is returned while the key is unchanged, giving DynamicComponent a
            // stable Parameters reference. EntityKey is part of the key but is not passed to the
            // view.
            if (string.Equals(_customEditViewParametersKey, key, StringComparison.Ordinal) && _customEditViewParameters != null) return _customEditViewParameters;
            _customEditViewParametersKey = key;
            _customEditViewParameters = new Dictionary<string, object?>
            {
                ["PrimaryKey"] = PrimaryKey,
                ["MenuId"] = MenuId,
                ["OnAfterSaveAsync"] = OnAfterSaveAsync
            };

            return _customEditViewParameters;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The custom view always wins, and the schema was never loaded for this path.
        if (_customEditViewType != null)
        {
            builder.OpenComponent<DynamicComponent>(0);
            builder.AddComponentParameter(1, "Type", _customEditViewType);
            builder.AddComponentParameter(2, "Parameters", CustomEditViewParameters);
            // The key makes Blazor recreate the custom view when entity, record or menu changes,
            // for example when moving from /new to /edit/{PrimaryKey}.
            builder.SetKey(_customEditViewRenderKey);
            builder.CloseComponent();
            return;
        }

        if (_useMasterSingle)
        {
            builder.OpenComponent<SingleEntityEdit>(3);
            builder.AddComponentParameter(4, "EntityKey", EntityKey);
            builder.AddComponentParameter(5, "PrimaryKey", PrimaryKey);
            builder.AddComponentParameter(6, "MenuId", MenuId);
            builder.AddComponentParameter(7, "MasterDetailRoutePrefix", MenuId);
            builder.AddComponentParameter(8, "OnAfterSaveAsync", OnAfterSaveAsync);
            builder.CloseComponent();
            return;
        }

        // This editor is used when there is no custom view and EditType is not "single", including
        // when the schema lookup failed or the entity key is blank.
        builder.OpenComponent<EntityDetailsEdit>(9);
        builder.AddComponentParameter(10, "EntityKey", EntityKey);
        builder.AddComponentParameter(11, "PrimaryKey", PrimaryKey);
        builder.AddComponentParameter(12, "MenuId", MenuId);
        builder.AddComponentParameter(13, "MasterDetailRoutePrefix", MenuId);
        builder.AddComponentParameter(14, "OnAfterSaveAsync", OnAfterSaveAsync);
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        var ek = NormalizeEntityKey(EntityKey);
        // The comparison is ordinal, so keys that differ only in case are resolved separately
        // here, unlike in EntityViewPage.
        if (!string.Equals(ek, _resolvedForEntityKey, StringComparison.Ordinal))
        {
            _resolvedForEntityKey = ek;
            _customEditViewType = EditViewResolver.TryResolve(ek);
            // A form that takes Schema/Model/IsCreate (e.g. TheVipEditView) is no page of its own:
            // EntityDetailsEdit hosts it as the inline master form.
            if (MasterFormTypeResolver.TryResolveInlineMasterFormType(_customEditViewType) != null)
                _customEditViewType = null;
            // Clearing this forces the schema to be checked again for the new entity.
            _resolvedSchemaEditTypeForEntityKey = null;
            // Default: full-page master/detail editor until the schema asks for a single form.
            _useMasterSingle = false;
        }

        // Custom edit view takes priority — do not load schema.
        if (_customEditViewType != null) return;

        // A blank key skips the schema lookup and leaves the master/detail editor selected.
        if (string.IsNullOrWhiteSpace(ek)) return;

        // Resolve schema to see if it prefers a single form.
        if (string.Equals(_resolvedSchemaEditTypeForEntityKey, ek, StringComparison.Ordinal)) return;
        try
        {
            var schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(ek);
            // EditType is trimmed and compared case-insensitively, so " Single " counts. A null
            // EditType selects master/detail.
            _useMasterSingle = string.Equals(schema.EditType?.Trim(), "single", StringComparison.OrdinalIgnoreCase);
            _resolvedSchemaEditTypeForEntityKey = ek;
        }
        catch
        {
            // If schema can't be resolved, default to master/detail to preserve backward behavior.
            _useMasterSingle = false;
            // Failures are cached as well, so a failing schema is not retried until the entity key
            // changes.
            _resolvedSchemaEditTypeForEntityKey = ek;
        }
    }

    private static string NormalizeEntityKey(string? key) => (key ?? "").Trim();
}
