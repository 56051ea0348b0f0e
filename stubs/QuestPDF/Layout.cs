// Stand-in for QuestPDF (not served here): the element tree behind the fluent API, measured, split across pages and drawn with PDFsharp over DejaVu fonts.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SixLabors.ImageSharp.Formats.Png;

namespace QuestPDF.Drawing;

static class Renderer
{
    const float Inf = float.PositiveInfinity;

    sealed class DejaVu : IFontResolver
    {
        /// <summary>
        /// The family argument is ignored, so every face is DejaVu Sans loaded from a fixed system
        /// font folder, whereas QuestPDF sets text in the font family the document asks for.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string family, bool bold, bool italic) =>
            new("DejaVuSans" + (bold || italic ? "-" : "") + (bold ? "Bold" : "") + (italic ? "Oblique" : ""));
        public byte[] GetFont(string face) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/" + face + ".ttf");
    }

    static Renderer() => GlobalFontSettings.FontResolver ??= new DejaVu();

    public static byte[] Pdf(Document d)
    {
        using var doc = new PdfDocument();
        foreach (var p in d.Pages)
        {
            var c = new Ctx(p.Style.Size);
            float pw = p.PageSize.Width, ph = p.PageSize.Height, w = pw - p.Left - p.Right;
            El? rest = p.Body;
            while (rest != null)
            {
                var page = doc.AddPage();
                page.Width = XUnit.FromPoint(pw);
                page.Height = XUnit.FromPoint(ph);
                using var g = c.G = XGraphics.FromPdfPage(page);
                float hh = p.Head.Measure(c, w, Inf).H, fh = p.Foot.Measure(c, w, Inf).H, top = p.Top + hh, avail = ph - p.Bottom - fh - top;
                p.Head.Draw(c, p.Left, p.Top, w, hh);
                p.Foot.Draw(c, p.Left, ph - p.Bottom - fh, w, fh);
                // Where nothing of the rest fits even on a fresh page, QuestPDF stops with a
                // DocumentLayoutException, while this stub draws it overflowing the body area.
                var (a, b) = rest.Measure(c, w, Inf).H <= avail + .01f ? (rest, null) : rest.Split(c, w, avail);
                // Nothing fits on an empty page: draw it anyway (overflowing) rather than loop.
                (a ?? rest).Draw(c, p.Left, top, w, avail);
                rest = a == null ? null : b;
            }
        }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }
}

sealed class Ctx(float size)
{
    public XGraphics G = null!;
    readonly Dictionary<(float, bool, bool), XFont> fonts = [];
    // Whole font embedded: PDFsharp's subsets lose DejaVu's nested composite glyphs (ế, ồ, ẵ ...).
    public XFont Font(Span s)
    {
        var k = (s.Size ?? size, s.Bold, s.Italic);
        return fonts.TryGetValue(k, out var f) ? f
            : fonts[k] = new XFont("DejaVu Sans", k.Item1, (s.Bold ? XFontStyleEx.Bold : 0) | (s.Italic ? XFontStyleEx.Italic : 0), new XPdfFontOptions(PdfFontEncoding.Unicode, PdfFontEmbedding.EmbedCompleteFontFile));
    }
    public float Width(string s, XFont f) => s.Length == 0 ? 0 : (float)G.MeasureString(s, f).Width;
    public static XColor X(Color? c) => XColor.FromArgb((int)(c?.Argb ?? 0xFF000000));
}

abstract class El
{
    public abstract (float W, float H) Measure(Ctx c, float w, float h);
    public abstract void Draw(Ctx c, float x, float y, float w, float h);
    // (the part that fits in height h, the rest); called only when the element does not fit.
    public virtual (El? A, El? B) Split(Ctx c, float w, float h) => (null, this);
}

class Box : El, IContainer
{
    public El? Child;
    public override (float W, float H) Measure(Ctx c, float w, float h) => Child?.Measure(c, w, h) ?? (0, 0);
    public override void Draw(Ctx c, float x, float y, float w, float h) => Child?.Draw(c, x, y, w, h);
    public override (El? A, El? B) Split(Ctx c, float w, float h)
    {
        if (Child == null) return (null, this);
        var (a, b) = Child.Split(c, w, h);
        return (a == null ? null : Clone(a), b == null ? null : Clone(b));
    }
    Box Clone(El child) { var k = (Box)MemberwiseClone(); k.Child = child; return k; }
}

sealed class Pad(float l, float t, float r, float b) : Box
{
    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        var s = base.Measure(c, Math.Max(0, w - l - r), h - t - b);
        return (s.W + l + r, s.H + t + b);
    }
    public override void Draw(Ctx c, float x, float y, float w, float h) => base.Draw(c, x + l, y + t, Math.Max(0, w - l - r), h - t - b);
    public override (El? A, El? B) Split(Ctx c, float w, float h) => base.Split(c, Math.Max(0, w - l - r), h - t - b);
}

sealed class Brd(float l, float t, float r, float b) : Box
{
    Color? color;
    public Brd With(Color c) { color = c; return this; }
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        base.Draw(c, x, y, w, h);
        var k = Ctx.X(color);
        void L(float v, float x1, float y1, float x2, float y2) { if (v > 0) c.G.DrawLine(new XPen(k, v), x1, y1, x2, y2); }
        L(l, x, y, x, y + h); L(t, x, y, x + w, y); L(r, x + w, y, x + w, y + h); L(b, x, y + h, x + w, y + h);
    }
}

sealed class Bg(Color color) : Box
{
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        c.G.DrawRectangle(new XSolidBrush(Ctx.X(color)), x, y, w, h);
        base.Draw(c, x, y, w, h);
    }
}

// Horizontal/vertical placement (0 = left/top, .5 = centre, 1 = right/bottom); null fills that axis.
sealed class Align(float? ax, float? ay) : Box
{
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var s = base.Measure(c, w, h);
        float dw = ax == null ? w : Math.Min(s.W, w), dh = ay == null ? h : Math.Min(s.H, h);
        base.Draw(c, x + (w - dw) * (ax ?? 0), y + (h - dh) * (ay ?? 0), dw, dh);
    }
}

sealed class Lim : Box
{
    public float MinW, MaxW = float.PositiveInfinity, MinH, MaxH = float.PositiveInfinity;
    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        var cw = Math.Min(w, MaxW);
        var s = base.Measure(c, cw, Math.Min(h, MaxH));
        return (Math.Min(Math.Max(s.W, MinW), cw), Math.Clamp(s.H, MinH, MaxH));
    }
    public override void Draw(Ctx c, float x, float y, float w, float h) => base.Draw(c, x, y, Math.Min(w, MaxW), Math.Min(h, MaxH));
    public override (El? A, El? B) Split(Ctx c, float w, float h) => MaxH < float.PositiveInfinity ? (null, this) : base.Split(c, Math.Min(w, MaxW), h);
}

sealed class Col : El
{
    public List<El> Items = [];
    public float Gap;
    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        float mw = 0, mh = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var s = Items[i].Measure(c, w, float.PositiveInfinity);
            mw = Math.Max(mw, s.W);
            mh += s.H + (i > 0 ? Gap : 0);
        }
        return (mw, mh);
    }
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        foreach (var it in Items)
        {
            var ih = it.Measure(c, w, float.PositiveInfinity).H;
            it.Draw(c, x, y, w, ih);
            y += ih + Gap;
        }
    }
    public override (El? A, El? B) Split(Ctx c, float w, float h)
    {
        float y = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            float g = i > 0 ? Gap : 0, ih = Items[i].Measure(c, w, float.PositiveInfinity).H;
            if (y + g + ih <= h + .01f) { y += g + ih; continue; }
            var (a, b) = Items[i].Split(c, w, h - y - g);
            if (i == 0 && a == null) return (null, this);
            return (new Col { Items = [.. Items.Take(i), .. a == null ? [] : new[] { a }], Gap = Gap },
                new Col { Items = [b ?? Items[i], .. Items.Skip(i + 1)], Gap = Gap });
        }
        return (this, null);
    }
}

/// <summary>
/// There is no Split here, so a row that does not fit moves whole to the next page and overflows if
/// it is taller than a page, while QuestPDF lets the contents of a row's items continue on the next
/// page.
/// </summary>
sealed class RowEl : El
{
    readonly List<(Box B, float Rel)> items = [];
    public IContainer Add(float rel) { var b = new Box(); items.Add((b, rel)); return b; }
    float[] Widths(Ctx c, float w)
    {
        var ws = items.Select(i => i.Rel > 0 ? 0 : i.B.Measure(c, w, float.PositiveInfinity).W).ToArray();
        float free = Math.Max(0, w - ws.Sum()), rel = items.Sum(i => i.Rel);
        for (int i = 0; i < ws.Length; i++) if (items[i].Rel > 0) ws[i] = free * items[i].Rel / rel;
        return ws;
    }
    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        var ws = Widths(c, w);
        return (ws.Sum(), items.Select((it, i) => it.B.Measure(c, ws[i], float.PositiveInfinity).H).DefaultIfEmpty().Max());
    }
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var ws = Widths(c, w);
        for (int i = 0; i < ws.Length; x += ws[i++]) items[i].B.Draw(c, x, y, ws[i], h);
    }
}

sealed class Tbl : El
{
    public List<(bool Const, float V)> Cols = [];
    public List<El> Head = [], Body = [];
    public static IContainer Add(List<El> cells) { var b = new Box(); cells.Add(b); return b; }
    float[] Widths(float w)
    {
        float fixedW = Cols.Where(k => k.Const).Sum(k => k.V), rel = Cols.Where(k => !k.Const).Sum(k => k.V);
        return Cols.Select(k => k.Const ? k.V : Math.Max(0, w - fixedW) * k.V / rel).ToArray();
    }
    static List<(El[] Cells, float H)> Rows(Ctx c, List<El> cells, float[] ws) =>
        cells.Chunk(Math.Max(1, ws.Length)).Select(r => (r, r.Select((e, j) => e.Measure(c, ws[j], float.PositiveInfinity).H).Max())).ToList();
    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        var ws = Widths(w);
        return (Math.Min(w, ws.Sum()), Rows(c, Head, ws).Concat(Rows(c, Body, ws)).Sum(r => r.H));
    }
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var ws = Widths(w);
        foreach (var (cells, rh) in Rows(c, Head, ws).Concat(Rows(c, Body, ws)))
        {
            float cx = x;
            for (int j = 0; j < cells.Length; cx += ws[j++]) cells[j].Draw(c, cx, y, ws[j], rh);
            y += rh;
        }
    }
    // The header repeats on every page the table spans.
    public override (El? A, El? B) Split(Ctx c, float w, float h)
    {
        var ws = Widths(w);
        var rows = Rows(c, Body, ws);
        float y = Rows(c, Head, ws).Sum(r => r.H);
        int k = 0;
        while (k < rows.Count && y + rows[k].H <= h + .01f) y += rows[k++].H;
        if (k == 0) return (null, this);
        int n = rows.Take(k).Sum(r => r.Cells.Length);
        return (new Tbl { Cols = Cols, Head = Head, Body = Body[..n] }, new Tbl { Cols = Cols, Head = Head, Body = Body[n..] });
    }
}

sealed class Span
{
    public string Text = "";
    public float? Size;
    public bool Bold, Italic;
    public Color? Color;
}

/// <summary>
/// Text has no Split, so a paragraph taller than the space left moves whole to the next page, while
/// QuestPDF breaks text between lines across pages.
/// </summary>
sealed class Txt : El
{
    readonly List<Span> spans = [];
    sealed class Ln { public List<(string S, XFont F, Color? K, float X)> Runs = []; public float W, H; }
    float laidW = -1;
    List<Ln> laid = [];
    public Span Add(string? text) { var s = new Span { Text = text ?? "" }; spans.Add(s); return s; }

    // Word wrap over all spans; a word wider than the line is broken between characters.
    List<Ln> Lay(Ctx c, float w)
    {
        if (w == laidW) return laid;
        var ls = new List<Ln> { new() };
        float x = 0;
        foreach (var s in spans)
        {
            var f = c.Font(s);
            var lh = (float)f.GetHeight();
            var parts = s.Text.Replace("\r", "").Split('\n');
            for (int p = 0; p < parts.Length; p++)
            {
                if (p > 0) { ls.Add(new()); x = 0; }
                ls[^1].H = Math.Max(ls[^1].H, lh);
                foreach (Match m in Regex.Matches(parts[p], @"\S+\s*|\s+"))
                {
                    for (var t = m.Value; t.Length > 0;)
                    {
                        if (x > 0 && x + c.Width(t.TrimEnd(), f) > w + .01f) { ls.Add(new() { H = lh }); x = 0; }
                        int n = t.Length;
                        while (n > 1 && x + c.Width(t[..n].TrimEnd(), f) > w + .01f) n--;
                        var u = t[..n];
                        var l = ls[^1];
                        var uw = c.Width(u.TrimEnd(), f);
                        l.Runs.Add((u, f, s.Color, x));
                        if (uw > 0) l.W = x + uw;
                        x += c.Width(u, f);
                        if ((t = t[n..]).Length > 0) { ls.Add(new() { H = lh }); x = 0; }
                    }
                }
            }
        }
        laidW = w;
        return laid = ls;
    }

    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        var ls = Lay(c, w);
        return (ls.Max(l => l.W), ls.Sum(l => l.H));
    }
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        foreach (var l in Lay(c, w))
        {
            foreach (var r in l.Runs) c.G.DrawString(r.S, r.F, new XSolidBrush(Ctx.X(r.K)), x + r.X, y, XStringFormats.TopLeft);
            y += l.H;
        }
    }
}

sealed class Img : El
{
    readonly XImage image;
    // PDFsharp reads few PNG kinds (not QRCoder's), so every picture is re-encoded as RGBA PNG first.
    public Img(byte[] data)
    {
        using var src = SixLabors.ImageSharp.Image.Load(data);
        var ms = new MemoryStream();
        src.Save(ms, new PngEncoder { ColorType = PngColorType.RgbWithAlpha, BitDepth = PngBitDepth.Bit8 });
        image = XImage.FromStream(ms);
        image.Interpolate = false; // bars and QR modules stay sharp
    }
    public bool FitArea;
    (float W, float H) Fit(float w, float h)
    {
        float ar = (float)image.PixelHeight / image.PixelWidth, ih = w * ar;
        return FitArea && ih > h ? (h / ar, h) : (w, ih);
    }
    public override (float W, float H) Measure(Ctx c, float w, float h) => Fit(w, h);
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var (iw, ih) = Fit(w, h);
        c.G.DrawImage(image, x, y, iw, ih);
    }
}

sealed class Line(float thickness) : El
{
    public Color? Color;
    public override (float W, float H) Measure(Ctx c, float w, float h) => (w, thickness);
    public override void Draw(Ctx c, float x, float y, float w, float h) =>
        c.G.DrawLine(new XPen(Ctx.X(Color), thickness), x, y + thickness / 2, x + w, y + thickness / 2);
}
