/*
 * Gives the partial _Imports class a string localizer for shared resources.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Sydara.Resources;

namespace Sydara.Components.Auth;

public partial class _Imports
{
    /// <summary>
    /// Filled by injection; default! only silences nullable warnings until then.
    /// </summary>
    [Inject]
    IStringLocalizer<SharedResource> L { get; set; } = default!;
}
