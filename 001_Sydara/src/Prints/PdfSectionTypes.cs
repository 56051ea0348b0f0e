/*
 * Defines the fixed set of PDF template section type names and maps each name to a display label,
 * an icon name and a starting section configuration. The three mapping methods switch on the same
 * constants, so a new type needs a constant, an entry in All and a case in each switch. Otherwise
 * it gets the fallback branches.
 */
namespace Sydara.Prints;

public static class PdfSectionTypes
{
    public const string CompanyHeader   = "CompanyHeader";
    public const string Title           = "Title";
    public const string MasterFields    = "MasterFields";
    public const string DetailTable     = "DetailTable";
    public const string BarcodeLabels   = "BarcodeLabels";
    public const string Totals          = "Totals";
    public const string Signatures      = "Signatures";
    public const string Text            = "Text";
    public const string Separator       = "Separator";
    public const string CurrentTime     = "CurrentTime";

    /// <summary>
    /// Lists every constant in a fixed order, from header through to current time.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        CompanyHeader, Title, MasterFields, DetailTable,
        BarcodeLabels, Totals, Signatures, Text, Separator, CurrentTime
    ];

    /// <summary>
    /// Some labels add a space between words, and a few types return their own constant unchanged.
    /// An unknown type string is returned as given, so the label never comes back null for a
    /// non-null input.
    /// </summary>
    public static string DisplayName(string type) => type switch
    {
        CompanyHeader   => "Company Header",
        Title           => Title,
        MasterFields    => "Master Fields",
        DetailTable     => "Detail Table",
        BarcodeLabels   => "Barcode Labels",
        Totals          => Totals,
        Signatures      => Signatures,
        Text            => "Text Block",
        Separator       => Separator,
        CurrentTime     => "Current Time",
        _               => type
    };

    /// <summary>
    /// Returns an icon name string per type. Any type not listed, including null, falls back to
    /// "Extension".
    /// </summary>
    public static string Icon(string type) => type switch
    {
        CompanyHeader   => "Business",
        Title           => Title,
        MasterFields    => "ViewList",
        DetailTable     => "TableChart",
        BarcodeLabels   => "QrCode2",
        Totals          => "Functions",
        Signatures      => "Draw",
        Text            => "TextFields",
        Separator       => "HorizontalRule",
        CurrentTime     => "Schedule",
        _               => "Extension"
    };

    /// <summary>
    /// Each call builds a new section with new collections, so callers can edit the result without
    /// affecting later defaults. An unknown type yields a section with only Type set, and the other
    /// properties keep whatever defaults PdfTemplateSection gives them. A Text section starts with
    /// empty text and FontSize null, while a Title starts at 15, bold and centred.
    /// </summary>
    public static PdfTemplateSection CreateDefault(string type) => type switch
    {
        CompanyHeader => new PdfTemplateSection
        {
            Type = CompanyHeader,
            CompanyFields = ["CompanyName", "CompanyAddress", "Tel"],
            HeaderRightFields = [],
            ShowLogo = true,
            UseCompanyLogo = true,
            LogoPosition = "Right",
            LogoWidth = 60,
            LogoHeight = 60
        },
        Title => new PdfTemplateSection
        {
            Type = Title,
            Text = "Document Title",
            FontSize = 15,
            Bold = true,
            Align = "Center"
        },
        MasterFields => new PdfTemplateSection
        {
            Type = MasterFields,
            Layout = "TwoColumn",
            LeftFields = [],
            RightFields = []
        },
        DetailTable => new PdfTemplateSection
        {
            Type = DetailTable,
            ShowRowNumber = true,
            RowNumberHeader = "STT",
            RowNumberWidth = 28,
            Columns = new List<PdfTableColumn>()
        },
        BarcodeLabels => new PdfTemplateSection
        {
            Type = BarcodeLabels,
            LabelColumns = 3,
            LabelWidthMm = 65,
            LabelHeightMm = 30,
            BarcodeHeightMm = 11,
            LabelUseQr = false
        },
        Totals => new PdfTemplateSection
        {
            Type = Totals,
            Layout = "TwoColumn",
            Align = "Right",
            LeftFields = [],
            Fields = []
        },
        Signatures => new PdfTemplateSection
        {
            Type = Signatures,
            Labels = [],
            SignatureSlots = []
        },
        Text => new PdfTemplateSection
        {
            Type = Text,
            Text = "",
            FontSize = null,
            Bold = false,
            Align = "Left"
        },
        Separator => new PdfTemplateSection
        {
            Type = Separator,
            Thickness = 1,
            Color = "#999999"
        },
        CurrentTime => new PdfTemplateSection
        {
            Type = CurrentTime,
            DateTimeFormat = "dd/MM/yyyy  HH:mm:ss",
            Align = "Right",
            FontSize = 9
        },
        _ => new PdfTemplateSection { Type = type }
    };
}
