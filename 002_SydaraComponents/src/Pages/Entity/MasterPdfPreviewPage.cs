/*
 * Routes /{MenuId}/{EntityKey}/pdf-preview/{PrimaryKey} to the shared master-detail PDF preview
 * and passes on the entity and record keys. The route prefix it forwards comes from
 * MasterDetailNav parsing the current URI on every parameter update, with "bh" as the fallback.
 * The MenuId parameter itself is never read.
 */
using Sydara;
using Sydara.Components;
using Sydara.Components.Shared;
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
using System.Threading.Tasks.Dataflow;

using Sydara.Schema;

namespace Sydara.Components.Pages.Entity;

/// <summary>Xem trước PDF qua route MasterView — prefix đến từ đường dẫn (bh / dm / …).</summary>
[Authorize]
[Route("/{MenuId}/{EntityKey}/pdf-preview/{PrimaryKey}")]
public class MasterPdfPreviewPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Parameter] public string MenuId { get; set; } = "";
    [Parameter] public string EntityKey { get; set; } = "";
    [Parameter] public string PrimaryKey { get; set; } = "";

    /// <summary>
    /// Starts as "bh". It is replaced in OnParametersSet, which Blazor runs before the first
    /// render.
    /// </summary>
    private string _routePrefix = "bh";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MasterDetailPdfPreviewView>(0);
        builder.AddComponentParameter(1, "EntityKey", EntityKey);
        builder.AddComponentParameter(2, "PrimaryKey", PrimaryKey);
        // Unlike EntityPdfPreviewPage's fixed "dm", this prefix follows the current address.
        builder.AddComponentParameter(3, "RoutePrefix", _routePrefix);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // The prefix is recomputed on every parameter update, so in-place navigation to a
        // different prefix updates the preview. When TryGetPrefixFromUri returns null, the prefix
        // falls back to "bh".
        _routePrefix = MasterDetailNav.TryGetPrefixFromUri(Nav.Uri) ?? "bh";
    }
}
