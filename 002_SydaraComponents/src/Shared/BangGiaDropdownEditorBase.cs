using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Text.Json;

namespace Sydara.Components.Shared;

/// <summary>
/// Dropdown bアng giأ،; phأ¢n tأ،ch <see cref="Value"/> / <see cref="ValueChanged"/> vأ   
/// <see cref="OnAddNewClicked"/> (+) vأ <see cref="OnEditClicked"/> (âœڈï¸ڈ).
/// </summary>
public abstract class BangGiaDropdownEditorBase : ComponentBase
{
    // ==========================================================
    // PARAMETERS
    // ==========================================================

    /// <summary>Column metadata (entityKey cشپp cل»™t + gridRefKey nل؛؟u lأ  grid-ref).</summary>
    [Parameter, EditorRequired]
    public EntityColumn Column { get; set; } = default!;

    /// <summary>Label hiل»ƒn thل»‹.</summary>
    [Parameter]
    public object? Label { get; set; }

    /// <summary>Chل؛؟ ؤ‘ل»™ tل؛،o mل»›i (preview mode).</summary>
    [Parameter]
    public bool IsCreateMode { get; set; }

    /// <summary>
    /// Name hoل؛·c Code cل؛§n select.
    /// </summary>
    [Parameter]
    public string? DefaultSelectField { get; set; }

    /// <summary>PK value hiل»‡n tل؛،i (string).</summary>
    [Parameter]
    public string Value { get; set; } = "";

    /// <summary>PK value thay ؤ‘ل»•i - invoke khi user chل»چn mل»¥c khأ،c.</summary>
    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>Callback thأ´ng tin selected option (cشپp cأ،c FK field kh? dل»¥ng).</summary>
    [Parameter]
    public EventCallback<DropdownEditorOption> SelectedOptionChanged { get; set; }

    /// <summary>Callback gأ،n tل؛¥t cل؛£ cل؛·p key-value tل»« selected option vأ o objectbind (nل؛؟u cأ³).</summary>
    [Parameter]
    public EventCallback<IReadOnlyDictionary<string, object?>?> BindColumnsChanged { get; set; }

    /// <summary>Callback khi user click nأ؛t (+).</summary>
    [Parameter]
    public EventCallback OnAddNewClicked { get; set; }

    /// <summary>
    /// Callback khi user click nأ؛t (âœڈï¸ڈ). Invoke vل»›i giأ، trل»‹ PK string.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnEditClicked { get; set; }

    /// <summary>
    /// Danh sأ،ch option nguل»“n cho chل؛؟ ؤ‘ل»™ multi-source.
    /// </summary>
    [Parameter]
    public IReadOnlyList<DropdownEditorOption>? AllOptions { get; set; }

    /// <summary>
    /// Template tأ¹y chل»‰nh hiل»ƒn thل»‹ mل»—i item trong popup dأ؛p.
    /// Context = <see cref="DropdownEditorOption"/>.
    /// </summary>
    [Parameter]
    public RenderFragment<DropdownEditorOption>? ItemTemplate { get; set; }

    /// <summary>Cho phأ©p user xأ³a lل»±a chل»چn.</summary>
    [Parameter]
    public bool Clearable { get; set; } = false;

    /// <summary>Disable dropdown (read-only mode).</summary>
    [Parameter]
    public bool Disabled { get; set; } = false;

    /// <summary>CSS class thأھm (mل؛·c ؤ‘ل»‹nh rل»—ng).</summary>
    [Parameter]
    public string Class { get; set; } = "";

    /// <summary>Variant cل»§a MudAutocomplete (mل؛·c ؤ‘ل»‹nh Outlined).</summary>
    [Parameter]
    public Variant Variant { get; set; } = Variant.Outlined;
}
