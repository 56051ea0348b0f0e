/*
 * Parameters for an edit view: the required schema and row to edit, and a creation-mode flag.
 */
using Microsoft.AspNetCore.Components;

namespace Sydara.Components.KhachHang;

public partial class KhachHangEditView
{
    [Parameter, EditorRequired] public Sydara.Schema.EntitySchema Schema { get; set; }
    [Parameter, EditorRequired] public Sydara.Schema.EntityRow Model { get; set; }
    [Parameter] public bool IsCreate { get; set; }
}
