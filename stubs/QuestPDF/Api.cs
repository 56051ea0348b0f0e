// Stand-in for QuestPDF (not served here): the fluent API Sydara's Prints call; Layout.cs lays it out and draws it with PDFsharp.
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
        public static bool EnableDebugging { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// Only Community exists here; QuestPDF also has Professional and Enterprise.
    /// </summary>
    public enum LicenseType { Community }
    /// <summary>
    /// QuestPDF also offers units such as millimetres and inches; here Point is the only value, and
    /// every unit argument below is ignored.
    /// </summary>
    public enum Unit { Point }
    public interface IContainer;
    public interface IDocumentContainer;
    public readonly struct Color(uint argb) { internal uint Argb { get; } = argb; }
    public class TextStyle { internal float Size { get; init; } = 12; }
}

namespace QuestPDF.Helpers
{
    public class PageSize
    {
        public PageSize(float width, float height, Unit unit = Unit.Point) => (Width, Height) = (width, height);
        public float Width { get; }
        public float Height { get; }
    }

    public static class PageSizes
    {
        static PageSize Mm(float w, float h) => new(w * 72 / 25.4f, h * 72 / 25.4f);
        public static PageSize A3 => Mm(297, 420);
        public static PageSize A4 => Mm(210, 297);
        public static PageSize A5 => Mm(148, 210);
        public static PageSize Letter => new(612, 792);
        public static PageSize Legal => new(612, 1008);
    }

    public static class Colors
    {
        public static class Grey
        {
            public static readonly Color Lighten3 = new(0xFFEEEEEE), Lighten2 = new(0xFFE0E0E0), Lighten1 = new(0xFFBDBDBD),
                Darken1 = new(0xFF757575), Darken2 = new(0xFF616161);
        }
    }
}

namespace QuestPDF.Fluent
{
    public class Document : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = [];
        public static Document Create(Action<IDocumentContainer> handler) { var d = new Document(); handler(d); return d; }
    }

    public static class DocumentContainerExtensions
    {
        public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
        {
            var p = new PageDescriptor();
            handler(p);
            ((Document)container).Pages.Add(p);
        }
    }

    public static class GenerateExtensions
    {
        public static byte[] GeneratePdf(this Document document) => Renderer.Pdf(document);
    }

    public class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float Top, Right, Bottom, Left;
        internal TextStyle Style = new();
        internal readonly Box Head = new(), Body = new(), Foot = new();
        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value, Unit unit = Unit.Point) => Top = Right = Bottom = Left = value;
        public void MarginTop(float value, Unit unit = Unit.Point) => Top = value;
        public void MarginRight(float value, Unit unit = Unit.Point) => Right = value;
        public void MarginBottom(float value, Unit unit = Unit.Point) => Bottom = value;
        public void MarginLeft(float value, Unit unit = Unit.Point) => Left = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
        public IContainer Header() => Head;
        public IContainer Content() => Body;
        public IContainer Footer() => Foot;
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float value) => new() { Size = value };
    }

    public class ColumnDescriptor
    {
        internal readonly Col El = new();
        public IContainer Item() { var b = new Box(); El.Items.Add(b); return b; }
        public void Spacing(float value, Unit unit = Unit.Point) => El.Gap = value;
    }

    public class RowDescriptor
    {
        internal readonly RowEl El = new();
        public IContainer RelativeItem(float size = 1) => El.Add(size);
        public IContainer AutoItem() => El.Add(0);
    }

    public class TableDescriptor
    {
        internal readonly Tbl El = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(El));
        public void Header(Action<TableCellDescriptor> handler) => handler(new(El.Head));
        public IContainer Cell() => Tbl.Add(El.Body);
    }

    public class TableColumnsDefinitionDescriptor
    {
        readonly Tbl t;
        internal TableColumnsDefinitionDescriptor(Tbl t) => this.t = t;
        public void ConstantColumn(float width, Unit unit = Unit.Point) => t.Cols.Add((true, width));
        public void RelativeColumn(float size = 1) => t.Cols.Add((false, size));
    }

    public class TableCellDescriptor
    {
        readonly List<El> cells;
        internal TableCellDescriptor(List<El> cells) => this.cells = cells;
        public IContainer Cell() => Tbl.Add(cells);
    }

    public class TextDescriptor
    {
        readonly Txt t;
        internal TextDescriptor(Txt t) => this.t = t;
        public TextSpanDescriptor Span(string? text) => new(t.Add(text));
    }

    public class TextSpanDescriptor
    {
        internal readonly Span S;
        internal TextSpanDescriptor(Span s) => S = s;
    }

    public static class TextSpanDescriptorExtensions
    {
        public static T Bold<T>(this T d) where T : TextSpanDescriptor { d.S.Bold = true; return d; }
        /// <summary>
        /// Marks the span plain bold here, whereas QuestPDF sets a semibold weight.
        /// </summary>
        public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => d.Bold();
        public static T Italic<T>(this T d) where T : TextSpanDescriptor { d.S.Italic = true; return d; }
        public static T FontSize<T>(this T d, float value) where T : TextSpanDescriptor { d.S.Size = value; return d; }
        public static T FontColor<T>(this T d, Color color) where T : TextSpanDescriptor { d.S.Color = color; return d; }
    }

    public class ImageDescriptor
    {
        readonly Img i;
        internal ImageDescriptor(Img i) => this.i = i;
        public void FitArea() => i.FitArea = true;
    }

    public class LineDescriptor
    {
        readonly Line l;
        internal LineDescriptor(Line l) => this.l = l;
        public void LineColor(Color color) => l.Color = color;
    }

    public static class ContainerExtensions
    {
        /// <summary>
        /// Assigning a second child here silently replaces the first, whereas QuestPDF throws a
        /// DocumentComposeException when a single-child container gets another child.
        /// </summary>
        static T Set<T>(IContainer c, T child) where T : El { ((Box)c).Child = child; return child; }
        public static IContainer Padding(this IContainer c, float v, Unit unit = Unit.Point) => Set(c, new Pad(v, v, v, v));
        public static IContainer PaddingTop(this IContainer c, float v, Unit unit = Unit.Point) => Set(c, new Pad(0, v, 0, 0));
        public static IContainer PaddingVertical(this IContainer c, float v, Unit unit = Unit.Point) => Set(c, new Pad(0, v, 0, v));
        public static IContainer Border(this IContainer c, float v, Unit unit = Unit.Point) => Set(c, new Brd(v, v, v, v));
        public static IContainer BorderBottom(this IContainer c, float v, Unit unit = Unit.Point) => Set(c, new Brd(0, 0, 0, v));
        public static IContainer BorderColor(this IContainer c, Color color) => (c as Brd ?? Set(c, new Brd(0, 0, 0, 0))).With(color);
        public static IContainer Background(this IContainer c, Color color) => Set(c, new Bg(color));
        public static IContainer Width(this IContainer c, float v, Unit unit = Unit.Point) => Set(c, new Lim { MinW = v, MaxW = v });
        public static IContainer MinWidth(this IContainer c, float v, Unit unit = Unit.Point) => Set(c, new Lim { MinW = v });
        public static IContainer MaxWidth(this IContainer c, float v, Unit unit = Unit.Point) => Set(c, new Lim { MaxW = v });
        public static IContainer Height(this IContainer c, float v, Unit unit = Unit.Point) => Set(c, new Lim { MinH = v, MaxH = v });
        public static IContainer MinHeight(this IContainer c, float v, Unit unit = Unit.Point) => Set(c, new Lim { MinH = v });
        public static IContainer AlignLeft(this IContainer c) => Set(c, new Align(0, null));
        public static IContainer AlignCenter(this IContainer c) => Set(c, new Align(.5f, null));
        public static IContainer AlignRight(this IContainer c) => Set(c, new Align(1, null));
        public static IContainer AlignMiddle(this IContainer c) => Set(c, new Align(null, .5f));
        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) { var d = new ColumnDescriptor(); handler(d); Set(c, d.El); }
        public static void Row(this IContainer c, Action<RowDescriptor> handler) { var d = new RowDescriptor(); handler(d); Set(c, d.El); }
        public static void Table(this IContainer c, Action<TableDescriptor> handler) { var d = new TableDescriptor(); handler(d); Set(c, d.El); }
        public static TextSpanDescriptor Text(this IContainer c, string? text) => new(Set(c, new Txt()).Add(text));
        public static void Text(this IContainer c, Action<TextDescriptor> handler) => handler(new(Set(c, new Txt())));
        public static ImageDescriptor Image(this IContainer c, byte[] data) => new(Set(c, new Img(data)));
        public static LineDescriptor LineHorizontal(this IContainer c, float v, Unit unit = Unit.Point) => new(Set(c, new Line(v)));
    }
}
