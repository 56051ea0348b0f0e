/*
 * Edits the company-header part of a PDF template section. It covers three things: the left-hand
 * company fields, typed one per line; the right-hand header fields, each with a label, field,
 * format and QR flag; and the logo options. The MudBlazor tree is built by hand in BuildRenderTree
 * and read fresh from Section on every render. The component keeps no state of its own. Every
 * handler writes straight into the Section object and then raises OnChanged, so the parent that
 * owns Section can save it or re-render. The right-hand field choices come from
 * DesignerExportFieldCatalog when MasterSchema is set; otherwise they are typed as free text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Components.Shared;
using Sydara.Prints;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.PdfDesigner;

/// <summary>
/// The component holds no fields. All of its values are read from Section while rendering and
/// written back to Section in the event lambdas.
/// </summary>
public class CompanyHeaderEditor : ComponentBase
{
    /// <summary>
    /// This object is mutated in place rather than copied, so the parent sees edits through its own
    /// reference even before OnChanged fires.
    /// </summary>
    [Parameter, EditorRequired] public PdfTemplateSection Section { get; set; } = default!;
    /// <summary>
    /// Decides how each right-hand field's Field is entered. When it is non-null, a dropdown is
    /// filled from the schema; when it is null, a plain text box is shown.
    /// </summary>
    [Parameter] public EntitySchema? MasterSchema { get; set; }

    /// <summary>
    /// Raised after every edit to Section. Inside the ValueChanged lambdas the returned task is
    /// discarded rather than awaited, because those lambdas are void.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals, so Blazor's diff matches the same element across
    /// renders. Inside the right-field loop every row reuses the same numbers (29 to 82), and rows
    /// are told apart only by their position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(3);
            content.AddComponentParameter(4, "Typo", Typo.subtitle2);
            content.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(6, "Left — Company Fields (one per line)")));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(8);
            // Shows CompanyFields joined by newlines. Any edit replaces the whole list through
            // OnFieldsTextChanged, so blank lines and padding vanish on the next render.
            content.AddComponentParameter(9, "Value", FieldsText);
            content.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFieldsTextChanged));
            content.AddComponentParameter(11, "Lines", 4);
            content.AddComponentParameter(12, "Variant", Variant.Outlined);
            content.AddComponentParameter(13, "HelperText", "e.g. CompanyName, CompanyAddress, Tel");
            content.CloseComponent();

            content.OpenComponent<MudDivider>(15);
            content.AddComponentParameter(16, "Class", "my-1");
            content.CloseComponent();

            content.OpenComponent<MudText>(18);
            content.AddComponentParameter(19, "Typo", Typo.subtitle2);
            content.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(21, "Right — Header Fields")));
            content.CloseComponent();

            content.OpenComponent<MudText>(23);
            content.AddComponentParameter(24, "Typo", Typo.caption);
            content.AddComponentParameter(25, "Color", Color.Secondary);
            content.AddAttribute(26, "ChildContent", (RenderFragment)(text =>
            {
                // Both pieces are added as markup, not text, so the code tag in the second piece
                // is rendered as HTML.
                text.AddMarkupContent(27, "Bound to master row. Use field ");
                text.AddMarkupContent(28, "<code>CurrentTime</code> for print timestamp.");
            }));
            content.CloseComponent();

            // The property pattern skips the whole block when the list is null or empty. Only the
            // Add Right Field button is then shown under this heading.
            if (Section.HeaderRightFields is { Count: > 0 })
            {
                for (var i = 0; i < Section.HeaderRightFields.Count; i++)
                {
                    // The loop variable i is shared by all iterations. Copying it gives each
                    // delete button's lambda its own index; capturing i directly would hand every
                    // button the final value of i.
                    var idx = i;
                    // Each row's lambdas close over this same binding object, so edits land on the
                    // entry in HeaderRightFields without any index lookup.
                    var binding = Section.HeaderRightFields[idx];

                    content.OpenComponent<MudStack>(29);
                    content.AddComponentParameter(30, "Row", true);
                    content.AddComponentParameter(31, "Spacing", 1);
                    content.AddComponentParameter(32, "AlignItems", (AlignItems?)AlignItems.Center);
                    content.AddAttribute(33, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<MudTextField<string>>(34);
                        row.AddComponentParameter(35, "Label", "Label");
                        row.AddComponentParameter(36, "dense", "true");
                        row.AddComponentParameter(37, "Variant", Variant.Outlined);
                        row.AddComponentParameter(38, "Value", binding.Label);
                        row.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                        {
                            binding.Label = v;
                            _ = OnChanged.InvokeAsync();
                        }));
                        row.AddComponentParameter(40, "Style", "max-width:140px");
                        row.CloseComponent();

                        // With a schema, Field is picked from a closed list. Without one, it is
                        // typed freely, and any string, including one that matches no column, is
                        // stored as is.
                        if (MasterSchema is not null)
                        {
                            row.OpenComponent<MudSelect<string>>(41);
                            row.AddComponentParameter(42, "Label", "Field");
                            row.AddComponentParameter(43, "Dense", true);
                            row.AddComponentParameter(44, "Variant", Variant.Outlined);
                            row.AddComponentParameter(45, "Value", binding.Field);
                            row.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                            {
                                binding.Field = v;
                                _ = OnChanged.InvokeAsync();
                            }));
                            row.AddComponentParameter(47, "Style", "max-width:160px");
                            row.AddAttribute(48, "ChildContent", (RenderFragment)(items =>
                            {
                                // CurrentTime is always the first option, ahead of the schema
                                // columns. AddSelectItem takes sequences 49 to 52 for it.
                                AddSelectItem(items, 49, "CurrentTime");
                                // Every catalog column is added with the same starting sequence,
                                // 53, and so takes 53 to 56. The gap after 49 leaves room for the
                                // four numbers that each call uses.
                                foreach (var col in DesignerExportFieldCatalog.GetMasterSelectableFields(MasterSchema, null))
                                    AddSelectItem(items, 53, col);
                            }));
                            row.CloseComponent();
                        }
                        else
                        {
                            row.OpenComponent<MudTextField<string>>(57);
                            row.AddComponentParameter(58, "Label", "Field");
                            row.AddComponentParameter(59, "dense", "true");
                            row.AddComponentParameter(60, "Variant", Variant.Outlined);
                            row.AddComponentParameter(61, "Value", binding.Field);
                            row.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                            {
                                binding.Field = v;
                                _ = OnChanged.InvokeAsync();
                            }));
                            row.AddComponentParameter(63, "Style", "max-width:160px");
                            row.CloseComponent();
                        }

                        row.OpenComponent<MudTextField<string>>(64);
                        row.AddComponentParameter(65, "Label", "Format");
                        row.AddComponentParameter(66, "dense", "true");
                        row.AddComponentParameter(67, "Variant", Variant.Outlined);
                        row.AddComponentParameter(68, "Value", binding.Format);
                        row.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                        {
                            binding.Format = v;
                            _ = OnChanged.InvokeAsync();
                        }));
                        row.AddComponentParameter(70, "Placeholder", "date / dd/MM/yyyy");
                        row.AddComponentParameter(71, "Style", "max-width:120px");
                        row.CloseComponent();

                        row.OpenComponent<MudCheckBox<bool>>(73);
                        row.AddComponentParameter(74, "Label", "QR");
                        // A null RenderAsQr shows as unchecked. The stored value stays null until
                        // the box is clicked, which then writes true or false.
                        row.AddComponentParameter(75, "Value", binding.RenderAsQr.GetValueOrDefault());
                        row.AddComponentParameter(76, "ValueChanged", EventCallback.Factory.Create<bool>(this, v =>
                        {
                            binding.RenderAsQr = v;
                            _ = OnChanged.InvokeAsync();
                        }));
                        row.CloseComponent();

                        row.OpenComponent<MudIconButton>(78);
                        row.AddComponentParameter(79, "Icon", Icons.Material.Filled.Delete);
                        row.AddComponentParameter(80, "Size", Size.Small);
                        row.AddComponentParameter(81, "Color", Color.Error);
                        // Passes the row's captured idx, not the binding, so removal is by
                        // position in HeaderRightFields.
                        row.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRightField(idx)));
                        row.CloseComponent();
                    }));
                    content.CloseComponent();
                }
            }

            content.OpenComponent<MudButton>(83);
            content.AddComponentParameter(84, "Variant", Variant.Text);
            content.AddComponentParameter(85, "Size", Size.Small);
            content.AddComponentParameter(86, "StartIcon", Icons.Material.Filled.Add);
            // Appends a blank PdfFieldBinding, creating the list first if needed. The new row only
            // appears after the parent re-renders.
            content.AddComponentParameter(87, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRightField));
            content.AddAttribute(88, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(89, "Add Right Field")));
            content.CloseComponent();

            content.OpenComponent<MudDivider>(91);
            content.AddComponentParameter(92, "Class", "my-1");
            content.CloseComponent();

            content.OpenComponent<MudText>(94);
            content.AddComponentParameter(95, "Typo", Typo.subtitle2);
            content.AddAttribute(96, "ChildContent", (RenderFragment)(text => text.AddContent(97, "Logo")));
            content.CloseComponent();

            content.OpenComponent<MudStack>(99);
            content.AddComponentParameter(100, "Row", true);
            content.AddComponentParameter(101, "Spacing", 2);
            content.AddComponentParameter(102, "AlignItems", (AlignItems?)AlignItems.Center);
            content.AddAttribute(103, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudCheckBox<bool>>(104);
                row.AddComponentParameter(105, "Label", "Show Logo");
                // A null ShowLogo reads as false here, and it gates all the logo controls rendered
                // below.
                row.AddComponentParameter(106, "Value", Section.ShowLogo.GetValueOrDefault());
                row.AddComponentParameter(107, "ValueChanged", EventCallback.Factory.Create<bool>(this, v =>
                {
                    Section.ShowLogo = v;
                    _ = OnChanged.InvokeAsync();
                }));
                row.CloseComponent();

                row.OpenComponent<MudCheckBox<bool>>(109);
                row.AddComponentParameter(110, "Label", "Use CompanyInfo.Logo");
                // Unlike ShowLogo, a null UseCompanyLogo defaults to true. The same default is
                // used when deciding whether to show the upload controls further down.
                row.AddComponentParameter(111, "Value", Section.UseCompanyLogo.GetValueOrDefault(true));
                row.AddComponentParameter(112, "ValueChanged", EventCallback.Factory.Create<bool>(this, v =>
                {
                    Section.UseCompanyLogo = v;
                    _ = OnChanged.InvokeAsync();
                }));
                // While ShowLogo is off, this box is disabled but keeps its stored value, so
                // turning ShowLogo back on restores the earlier choice.
                row.AddComponentParameter(113, "Disabled", !Section.ShowLogo.GetValueOrDefault());
                row.CloseComponent();
            }));
            content.CloseComponent();

            // Position, size and upload controls exist only while ShowLogo is true. Values set
            // earlier stay in Section while these controls are hidden.
            if (Section.ShowLogo.GetValueOrDefault())
            {
                content.OpenComponent<MudStack>(114);
                content.AddComponentParameter(115, "Row", true);
                content.AddComponentParameter(116, "Spacing", 2);
                content.AddComponentParameter(117, "AlignItems", (AlignItems?)AlignItems.Center);
                content.AddAttribute(118, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudSelect<string>>(119);
                    row.AddComponentParameter(120, "Label", "Logo Position");
                    row.AddComponentParameter(121, "Dense", true);
                    row.AddComponentParameter(122, "Variant", Variant.Outlined);
                    // A null LogoPosition is displayed as Right but is not written back. Section
                    // keeps null until the user picks a value.
                    row.AddComponentParameter(123, "Value", Section.LogoPosition ?? "Right");
                    row.AddComponentParameter(124, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                    {
                        Section.LogoPosition = v;
                        _ = OnChanged.InvokeAsync();
                    }));
                    row.AddComponentParameter(125, "Style", "max-width:120px");
                    row.AddAttribute(126, "ChildContent", (RenderFragment)(items =>
                    {
                        // Left uses sequences 127 to 130 and Right uses 132 to 135, so each option
                        // keeps its four numbers apart from the other's.
                        AddSelectItem(items, 127, "Left");
                        AddSelectItem(items, 132, "Right");
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudNumericField<float>>(137);
                    row.AddComponentParameter(138, "Label", "Width (pt)");
                    row.AddComponentParameter(139, "dense", "true");
                    row.AddComponentParameter(140, "Variant", Variant.Outlined);
                    // A null LogoWidth is shown as 60. Min and Max limit what the numeric field
                    // accepts from the user; they do not change a value that is already stored.
                    row.AddComponentParameter(141, "Value", Section.LogoWidth.GetValueOrDefault(60f));
                    row.AddComponentParameter(142, "ValueChanged", EventCallback.Factory.Create<float>(this, v =>
                    {
                        Section.LogoWidth = v;
                        _ = OnChanged.InvokeAsync();
                    }));
                    row.AddComponentParameter(143, "Min", 16f);
                    row.AddComponentParameter(144, "Max", 300f);
                    row.AddComponentParameter(145, "Style", "max-width:100px");
                    row.CloseComponent();

                    row.OpenComponent<MudNumericField<float>>(147);
                    row.AddComponentParameter(148, "Label", "Height (pt)");
                    row.AddComponentParameter(149, "dense", "true");
                    row.AddComponentParameter(150, "Variant", Variant.Outlined);
                    // The height follows the same rule as the width: null is shown as 60, and the
                    // field accepts values from 16 to 300.
                    row.AddComponentParameter(151, "Value", Section.LogoHeight.GetValueOrDefault(60f));
                    row.AddComponentParameter(152, "ValueChanged", EventCallback.Factory.Create<float>(this, v =>
                    {
                        Section.LogoHeight = v;
                        _ = OnChanged.InvokeAsync();
                    }));
                    row.AddComponentParameter(153, "Min", 16f);
                    row.AddComponentParameter(154, "Max", 300f);
                    row.AddComponentParameter(155, "Style", "max-width:100px");
                    row.CloseComponent();
                }));
                content.CloseComponent();

                // The upload controls appear only when the logo is enabled and the company logo is
                // not used. With the defaults, both Show Logo and an explicit false for
                // UseCompanyLogo are needed.
                if (!Section.UseCompanyLogo.GetValueOrDefault(true))
                {
                    content.OpenComponent<MudText>(156);
                    content.AddComponentParameter(157, "Typo", Typo.caption);
                    content.AddComponentParameter(158, "Color", Color.Secondary);
                    content.AddAttribute(159, "ChildContent", (RenderFragment)(text => text.AddContent(160, "Upload a logo image (PNG/JPG)")));
                    content.CloseComponent();

                    content.OpenComponent<MudFileUpload<IBrowserFile>>(162);
                    // Single-file mode. The chosen IBrowserFile is passed on to
                    // OnLogoFileSelected, which reads and stores it.
                    content.AddComponentParameter(163, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, OnLogoFileSelected));
                    content.AddComponentParameter(164, "Accept", ".png,.jpg,.jpeg,.gif,.webp");
                    // fileUpload is the MudFileUpload instance itself. Its OpenFilePickerAsync is
                    // bound to the custom button below, because the default trigger is replaced by
                    // this content.
                    content.AddAttribute(165, "CustomContent", (RenderFragment<MudFileUpload<IBrowserFile>>)(fileUpload => upload =>
                    {
                        upload.OpenComponent<MudButton>(166);
                        upload.AddComponentParameter(167, "Variant", Variant.Outlined);
                        upload.AddComponentParameter(168, "Color", Color.Primary);
                        upload.AddComponentParameter(169, "StartIcon", Icons.Material.Filled.CloudUpload);
                        upload.AddComponentParameter(170, "Size", Size.Small);
                        upload.AddComponentParameter(171, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, fileUpload.OpenFilePickerAsync));
                        upload.AddAttribute(172, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(173, "Upload Logo")));
                        upload.CloseComponent();
                    }));
                    content.CloseComponent();

                    // The preview and its delete button are rendered only when image data has been
                    // stored.
                    if (!string.IsNullOrEmpty(Section.LogoBase64))
                    {
                        content.OpenComponent<MudStack>(174);
                        content.AddComponentParameter(175, "Row", true);
                        content.AddComponentParameter(176, "Spacing", 1);
                        content.AddComponentParameter(177, "AlignItems", (AlignItems?)AlignItems.Center);
                        content.AddAttribute(178, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<MudImage>(179);
                            // Builds a data URI from the stored base64 string. The prefix is the
                            // same fixed string for every upload.
                            row.AddComponentParameter(180, "Src", "data:image/png;base64," + Section.LogoBase64);
                            row.AddComponentParameter(181, "Width", (int?)48);
                            row.AddComponentParameter(182, "Height", (int?)48);
                            row.AddComponentParameter(183, "ObjectFit", ObjectFit.Contain);
                            row.AddComponentParameter(184, "Alt", "Logo preview");
                            row.AddComponentParameter(185, "Class", "rounded");
                            row.CloseComponent();

                            row.OpenComponent<MudIconButton>(187);
                            row.AddComponentParameter(188, "Icon", Icons.Material.Filled.Delete);
                            row.AddComponentParameter(189, "Size", Size.Small);
                            row.AddComponentParameter(190, "Color", Color.Error);
                            row.AddComponentParameter(191, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                            {
                                // Clearing LogoBase64 removes the stored image. On the next render
                                // the preview row disappears, because of the empty-string check
                                // above.
                                Section.LogoBase64 = null;
                                _ = OnChanged.InvokeAsync();
                            }));
                            row.CloseComponent();
                        }));
                        content.CloseComponent();
                    }
                }
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each call uses four consecutive sequence numbers: sequence to sequence+3. Callers must space
    /// their start values at least four apart within one parent, as the calls with 49 and 53 and
    /// with 127 and 132 do.
    /// </summary>
    private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value)
    {
        builder.OpenComponent<MudSelectItem<string>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(text => text.AddContent(sequence + 3, value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The ??= assignment makes the first add work on a section whose HeaderRightFields is null.
    /// The new binding is empty, so every property starts at its default.
    /// </summary>
    private async Task AddRightField()
    {
        Section.HeaderRightFields ??= new List<PdfFieldBinding>();
        Section.HeaderRightFields.Add(new PdfFieldBinding());
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Computed on every render, not cached. A null CompanyFields reads as an empty string.
    /// </summary>
    private string FieldsText => string.Join("\n", Section.CompanyFields ?? new List<string>());

    /// <summary>
    /// Splitting on newline with TrimEntries also strips a trailing carriage return, because it
    /// counts as whitespace. For example, "Name\r\n\r\n Tel " gives ["Name", "Tel"]. An empty box
    /// stores an empty list, not null.
    /// </summary>
    private async Task OnFieldsTextChanged(string value)
    {
        Section.CompanyFields = value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// The null-conditional call makes this a no-op on a null list, but OnChanged is still raised.
    /// Rows after the removed index shift down by one.
    /// </summary>
    private async Task RemoveRightField(int index)
    {
        Section.HeaderRightFields?.RemoveAt(index);
        await OnChanged.InvokeAsync();
    }

    private async Task OnLogoFileSelected(IBrowserFile? file)
    {
        // A null file returns at once, and OnChanged is not raised.
        if (file is null) return;

        // The whole file is buffered in memory, because Convert.ToBase64String needs a byte array.
        using var ms = new MemoryStream();
        try
        {
            // The limit is 2 × 1024 × 1024 = 2,097,152 bytes. Any IOException while opening or
            // copying returns early, leaving LogoBase64 unchanged and OnChanged not raised.
            await using var stream = file.OpenReadStream(maxAllowedSize: 2 * 1024 * 1024);
            await stream.CopyToAsync(ms);
        }
        catch (IOException)
        {
            return;
        }
        // The raw file bytes are stored with no decoding or resizing, so the string keeps the
        // uploaded format and is about a third larger than the file.
        Section.LogoBase64 = Convert.ToBase64String(ms.ToArray());
        await OnChanged.InvokeAsync();
    }
}
