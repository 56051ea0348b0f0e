/*
 * Routes /dm/{EntityKey}/pdf-preview/{PrimaryKey} to the shared master-detail PDF preview. It
 * passes both route values through unchanged and fixes the route prefix to "dm". The page keeps no
 * state of its own and renders nothing except that one child component.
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

namespace Sydara.Components.Pages.Entity;

/// <summary>Xem trước PDF — giống master-detail. Route prefix cố định <c>dm</c>.</summary>
[Authorize]
[Route("/dm/{EntityKey}/pdf-preview/{PrimaryKey}")]
public class EntityPdfPreviewPage : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>Key entity.</summary>
    [Parameter] public string EntityKey { get; set; } = "";

    /// <summary>Khóa chính từ route <c>/dm/{EntityKey}/pdf-preview/{PrimaryKey}</c>.</summary>
    [Parameter] public string PrimaryKey { get; set; } = "";

    /// <summary>
    /// The render tree is a single child component with constant sequence numbers 0–3, so Blazor's
    /// diff can reuse the same child instance across parameter updates.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MasterDetailPdfPreviewView>(0);
        builder.AddComponentParameter(1, "EntityKey", EntityKey);
        builder.AddComponentParameter(2, "PrimaryKey", PrimaryKey);
        // The literal "dm" matches the route template on this class. Unlike MasterPdfPreviewPage,
        // the prefix is never read from the URI, so the two must be changed together.
        builder.AddComponentParameter(3, "RoutePrefix", "dm");
        builder.CloseComponent();
    }
}
