/*
 * Blazor component parameters: a PdfTemplateSection passed in by the parent, and a callback the
 * parent can bind.
 */
using Sydara.Prints;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Sydara.Components.PdfDesigner;

public partial class CurrentTimeEditor
{
    /// <summary>
    /// EditorRequired makes Razor warn when a parent omits this, so the null! default assumes the
    /// parent always sets it.
    /// </summary>
    [Parameter, EditorRequired]
    public PdfTemplateSection Section { get; set; } = null!;

    [Parameter]
    public EventCallback OnChanged { get; set; }
}
