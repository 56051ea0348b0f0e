using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;

namespace Sydara.Components;

/// <summary>
/// Holds the namespace imports shared by the components in this namespace.
/// </summary>
public partial class _Imports
{
}
