/*
 * Shows one record of an entity through an entity-specific view type that ViewResolver looks up
 * and a DynamicComponent hosts. OnParametersSetAsync resolves that type again only when the
 * trimmed entity key changes, compared case-insensitively. It then loads the entity schema, which
 * is used here only for the page title. BuildRenderTree picks one of three states from
 * _customViewType and _error: a spinner, a warning with a back-to-list button, or the custom view.
 * The child view receives only PrimaryKey and is keyed on entity plus record, so switching records
 * rebuilds it.
 */
using Sydara;
using Sydara.Components;
using Sydara.Components.Shared;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Services;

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
/// Xem chi tiết bản ghi — dùng custom view của entity (qua <see cref="ViewResolver"/>).
/// Route: /dm/{EntityKey}/view/{PrimaryKey} (MenuId mặc định "dm").
/// </summary>
[Authorize]
[Route("/dm/{EntityKey}/view/{PrimaryKey}")]
[Route("/{MenuId}/{EntityKey}/view/{PrimaryKey}")]
public class EntityViewPage : ComponentBase
{
    [Inject] private EntityNavigation Navigation { get; set; } = default!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// Defaults to "dm" because the /dm/... route template supplies no MenuId. BackToList uses this
    /// value to build the list link.
    /// </summary>
    [Parameter] public string MenuId { get; set; } = "dm";
    [Parameter] public string EntityKey { get; set; } = "";
    [Parameter] public string PrimaryKey { get; set; } = "";

    /// <summary>
    /// Null both before resolution and when the entity has no custom view. Together with _error, it
    /// selects the render state.
    /// </summary>
    private Type? _customViewType;
    private string? _error;
    /// <summary>
    /// Holds the trimmed entity key that _customViewType was last resolved for. State is reset only
    /// when this changes, so record-to-record navigation within one entity keeps the resolved type
    /// and schema.
    /// </summary>
    private string? _resolvedForEntityKey;
    /// <summary>
    /// Cleared whenever the entity key changes, so the ??= in OnParametersSetAsync reloads the
    /// schema for the new entity.
    /// </summary>
    private EntitySchema? _schema;

    private IDictionary<string, object?>? _viewParameters;
    private string? _viewParametersKey;

    /// <summary>
    /// Falls back to the raw EntityKey while the schema is unloaded or failed to load.
    /// </summary>
    private string PageHeading => _schema?.Title ?? EntityKey;

    /// <summary>Key ổn định theo entity — EntityKey và PrimaryKey nối bằng ký tự U+001F.</summary>
    private string _renderKey => $"{EntityKey}\u001F{PrimaryKey}";

    /// <summary>Gộp Type + Parameters để component con tái tạo khi đổi bản ghi.</summary>
    private IDictionary<string, object?> ViewParameters
    {
        get
        {
            // Returns the same dictionary instance while PrimaryKey and EntityKey are unchanged,
            // so DynamicComponent receives an identical Parameters reference on re-renders. The
            // U+001F separator keeps pairs such as ("12","3") and ("1","23") from producing the
            // same key.
            var key = $"{PrimaryKey}\u001F{EntityKey}";
            if (string.Equals(_viewParametersKey, key, StringComparison.Ordinal) && _viewParameters != null)
                return _viewParameters;
            _viewParametersKey = key;
            _viewParameters = new Dictionary<string, object?> { ["PrimaryKey"] = PrimaryKey };
            return _viewParameters;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, PageHeading);
            title.AddContent(3, " – ");
            title.AddContent(4, L["AppTitle"].Value);
        }));
        builder.CloseComponent();

        // This is the loading state: no view type has been resolved and no error has been
        // recorded.
        if (_customViewType == null && string.IsNullOrEmpty(_error))
        {
            builder.OpenComponent<MudProgressCircular>(5);
            builder.AddComponentParameter(6, "Indeterminate", true);
            builder.AddComponentParameter(7, "Class", "ma-4");
            builder.CloseComponent();
            return;
        }

        // At this point _error is non-empty, because the check above already returned when both
        // fields were unset.
        if (_customViewType == null)
        {
            builder.OpenComponent<MudAlert>(8);
            builder.AddComponentParameter(9, "Severity", Severity.Warning);
            builder.AddComponentParameter(10, "Class", "ma-4");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(12, _error ?? L["EntityView_NotConfigured", EntityKey].Value);
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(14);
            builder.AddComponentParameter(15, "Class", "ma-4");
            builder.AddComponentParameter(16, "Variant", Variant.Text);
            builder.AddComponentParameter(17, "StartIcon",
                "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>");
            // The button returns to the entity list of the current MenuId.
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(button =>
            {
                button.AddContent(20, L["Shared_Button_BackToList"].Value);
            }));
            builder.CloseComponent();
            return;
        }

        // A view type exists. A schema-load failure sets _error but does not block this branch;
        // only the title then falls back to EntityKey.
        builder.OpenComponent<DynamicComponent>(21);
        builder.AddComponentParameter(22, "Type", _customViewType);
        builder.AddComponentParameter(23, "Parameters", ViewParameters);
        // Keying on entity plus record makes Blazor discard and recreate the custom view when
        // either value changes, instead of carrying its state over to another record.
        builder.SetKey(_renderKey);
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Case-insensitive comparison means "Customer" and "customer" share one resolution.
        var ek = (EntityKey ?? "").Trim();
        if (!string.Equals(ek, _resolvedForEntityKey, StringComparison.OrdinalIgnoreCase))
        {
            _resolvedForEntityKey = ek;
            _customViewType = ViewResolver.TryResolve(ek); // null nếu không có view tùy biến
            _schema = null;
            _error = null;
        }

        // This check runs after the reset above, so a blank key still clears state left over from
        // the previous entity.
        if (string.IsNullOrWhiteSpace(ek))
        {
            _error = L["EntityList_UnknownEntity", EntityKey ?? ""].Value;
            return;
        }

        if (_customViewType == null)
        {
            _error = L["EntityView_NotConfigured", ek].Value;
            return;
        }

        try
        {
            // The ??= keeps the schema across parameter updates for the same entity, so only the
            // first record viewed for an entity queries the repository.
            _schema ??= await SchemaMenuRepository.ResolveEntitySchemaAsync(ek);
        }
        catch (KeyNotFoundException)
        {
            // An unknown entity is reported with a localized message. Any other failure, below,
            // shows the raw exception message.
            _error = L["EntityList_UnknownEntity", ek].Value;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private void BackToList() => Navigation.NavigateToList(MenuId, EntityKey);
}
