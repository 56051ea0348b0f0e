/*
 * Immutable record bundling the selected group, edit flag, both schemas, master row and refresh
 * callback.
 */
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Sydara.Components.Views.MasterView;


/// <summary>
/// Record equality also compares the RefreshAsync delegate.
/// </summary>
public sealed record SelectableEditListContext(
	string SelectedGroup,
	bool EditMode,
	EntitySchema MasterSchema,
	EntitySchema DetailSchema,
	EntityRow MasterModel,
	Func<Task> RefreshAsync
);
