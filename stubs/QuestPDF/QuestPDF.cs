// Stand-in for the QuestPDF library, which no package registry serves here. It holds only the
// members that 002_WelraFenCore/src/Relatorios/Pdfs.cs calls, written from those calls, and draws
// real PDF files through PdfSharpCore: pages with margins, header, footer and page numbers;
// columns, rows and tables that go on to the next page between items and between table rows;
// text spans with bold, size, colour and font family; borders, backgrounds, paddings, alignments,
// fixed heights and images. A font family the machine lacks falls back to one it has.
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// The stub's enum has only Community. QuestPDF's LicenseType also has Professional and
    /// Enterprise, so code that sets those does not compile against this stub.
    /// </summary>
    public enum LicenseType { Community }

    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    /// <summary>Estilo de texto; propriedades nulas herdam do estilo padrão da página.</summary>
    public sealed class TextStyle
    {
        internal float? Size; internal string? Family; internal bool? Negrito; internal string? Cor;

        public TextStyle FontSize(float size) { Size = size; return this; }
        public TextStyle FontFamily(string family) { Family = family; return this; }

        internal TextStyle Sobre(TextStyle padrao) => new()
        {
            Size = Size ?? padrao.Size, Family = Family ?? padrao.Family,
            Negrito = Negrito ?? padrao.Negrito, Cor = Cor ?? padrao.Cor,
        };
    }
}

namespace QuestPDF.Helpers
{
    public sealed class PageSize(float width, float height)
    {
        public float Width { get; } = width;
        public float Height { get; } = height;
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
        /// <summary>
        /// Black is internal here and White is the only public colour. QuestPDF's Colors exposes
        /// Black publicly, along with a full named palette.
        /// </summary>
        internal const string Black = "#000000";
    }
}

namespace QuestPDF.Fluent
{
    // ------------------------------------------------------------------ documento e página

    public sealed class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _paginas = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var d = new Document();
            handler(d);
            return d;
        }

        void IDocumentContainer.Page(Action<PageDescriptor> handler)
        {
            var p = new PageDescriptor();
            handler(p);
            _paginas.Add(p);
        }

        public void GeneratePdf(string path)
        {
            using var pdf = new PdfDocument();
            foreach (var p in _paginas) p.Gerar(pdf);
            pdf.Save(path);
        }
    }

    public sealed class PageDescriptor
    {
        private PageSize _tamanho = PageSizes.A4;
        private float _margem;
        private readonly TextStyle _estilo = new() { Size = 12, Family = "Arial", Negrito = false, Cor = Colors.Black };
        private readonly Container _cabecalho = new(), _rodape = new(), _conteudo = new();

        public void Size(PageSize size) => _tamanho = size;
        public void Margin(float value) => _margem = value;
        /// <summary>
        /// The handler's return value is dropped. The default style changes only because FontSize
        /// and FontFamily in this stub modify the object passed in and return it. QuestPDF applies
        /// the style the handler returns.
        /// </summary>
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => handler(_estilo);
        public IContainer Header() => _cabecalho;
        public IContainer Footer() => _rodape;
        public IContainer Content() => _conteudo;

        /// <summary>Pagina o conteúdo em blocos (itens de coluna e linhas de tabela) e desenha as páginas.</summary>
        internal void Gerar(PdfDocument pdf)
        {
            double largura = _tamanho.Width - 2 * _margem;
            var medida = new Contexto(XGraphics.CreateMeasureContext(new XSize(_tamanho.Width, _tamanho.Height), XGraphicsUnit.Point, XPageDirection.Downwards), _estilo);
            double hCab = _cabecalho.Medir(medida, largura, double.PositiveInfinity).Height;
            double hRod = _rodape.Medir(medida, largura, double.PositiveInfinity).Height;
            double disponivel = _tamanho.Height - 2 * _margem - hCab - hRod;

            var blocos = new List<(Element El, double Espaco)>();
            Achatar(_conteudo, 0, blocos);
            var paginas = new List<List<(Element El, double Y, double H)>> { new() };
            double y = 0;
            foreach (var (el, espaco) in blocos)
            {
                double h = el.Medir(medida, largura, double.PositiveInfinity).Height;
                var atual = paginas[^1];
                double antes = atual.Count == 0 ? 0 : espaco;
                // Only column items and table rows are split between pages; other elements are
                // never split. A block taller than the remaining space moves whole to a new page.
                // A block taller than the whole content area is still placed there and drawn past
                // the footer. QuestPDF instead splits text and other content across pages, and
                // throws a layout exception when an element can never fit.
                if (atual.Count > 0 && y + antes + h > disponivel)
                {
                    paginas.Add(new()); atual = paginas[^1]; y = 0; antes = 0;
                }
                y += antes;
                atual.Add((el, y, h));
                y += h;
            }

            for (int i = 0; i < paginas.Count; i++)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(_tamanho.Width);
                page.Height = XUnit.FromPoint(_tamanho.Height);
                using var gfx = XGraphics.FromPdfPage(page);
                var ctx = new Contexto(gfx, _estilo) { Pagina = i + 1, TotalPaginas = paginas.Count };
                _cabecalho.Desenhar(ctx, _margem, _margem, largura, hCab);
                foreach (var (el, yy, h) in paginas[i])
                    el.Desenhar(ctx, _margem, _margem + hCab + yy, largura, h);
                _rodape.Desenhar(ctx, _margem, _tamanho.Height - _margem - hRod, largura, hRod);
            }
        }

        /// <summary>Colunas e tabelas (também dentro de contêineres sem decoração) quebram entre itens e linhas.</summary>
        private static void Achatar(Element el, double espaco, List<(Element, double)> blocos)
        {
            switch (el)
            {
                case ColumnDescriptor c:
                    for (int i = 0; i < c.Itens.Count; i++) Achatar(c.Itens[i], i == 0 ? espaco : c.Espaco, blocos);
                    break;
                case TableDescriptor t:
                    var linhas = t.Linhas();
                    for (int i = 0; i < linhas.Count; i++) blocos.Add((linhas[i], i == 0 ? espaco : 0));
                    break;
                case Container { Simples: true, Filho: { } f }:
                    Achatar(f, espaco, blocos);
                    break;
                default:
                    blocos.Add((el, espaco));
                    break;
            }
        }
    }

    // ------------------------------------------------------------------ elementos

    internal sealed class Contexto(XGraphics gfx, TextStyle padrao)
    {
        private static readonly Dictionary<(string, double, bool), XFont> Fontes = new();
        static Contexto() => GlobalFontSettings.FontResolver = new Fontes();
        public XGraphics Gfx { get; } = gfx;
        public TextStyle Padrao { get; } = padrao;
        public int Pagina { get; set; } = 1;
        public int TotalPaginas { get; set; } = 1;

        public XFont Fonte(string familia, double tamanho, bool negrito)
        {
            var chave = (familia, tamanho, negrito);
            if (!Fontes.TryGetValue(chave, out var f))
                Fontes[chave] = f = new XFont(familia, tamanho, negrito ? XFontStyle.Bold : XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            return f;
        }

        public static XColor Cor(string hex)
        {
            var h = hex.TrimStart('#');
            uint v = Convert.ToUInt32(h, 16);
            return h.Length == 8 ? XColor.FromArgb((int)(v >> 24), (int)(v >> 16 & 255), (int)(v >> 8 & 255), (int)(v & 255))
                                 : XColor.FromArgb((int)(v >> 16 & 255), (int)(v >> 8 & 255), (int)(v & 255));
        }
    }

    /// <summary>
    /// Acha o arquivo .ttf da família nas pastas de fontes da máquina; a família que falta cai
    /// para uma de métricas parecidas que a máquina tenha (Liberation Sans, DejaVu Sans).
    /// </summary>
    internal sealed class Fontes : IFontResolver
    {
        private static readonly Lazy<List<string>> Arquivos = new(() =>
            new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") }
                .Where(d => d.Length > 0 && Directory.Exists(d))
                .SelectMany(d => Directory.EnumerateFiles(d, "*.ttf", SearchOption.AllDirectories)).ToList());

        public string DefaultFontName => "Arial";

        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            foreach (var familia in new[] { familyName, "Arial", "Liberation Sans", "DejaVu Sans" })
            {
                string b = familia.Replace(" ", "").ToLowerInvariant();
                string? Achar(params string[] nomes) => Arquivos.Value.FirstOrDefault(a => nomes.Contains(Path.GetFileNameWithoutExtension(a).ToLowerInvariant()));
                if (isBold && Achar(b + "-bold", b + "bd", b + "b") is { } negrito) return new FontResolverInfo(negrito);
                if (Achar(b + "-regular", b, b + "-roman") is { } normal) return new FontResolverInfo(normal, isBold, false);
            }
            return Arquivos.Value.Count == 0 ? null : new FontResolverInfo(Arquivos.Value[0], isBold, false);
        }
    }

    public abstract class Element
    {
        /// <summary>Tamanho pedido dentro da largura (e altura, infinita quando livre) disponível.</summary>
        internal abstract XSize Medir(Contexto c, double w, double h);
        internal abstract void Desenhar(Contexto c, double x, double y, double w, double h);
    }

    /// <summary>Contêiner de um filho; as decorações (margem, borda, alinhamento...) derivam dele.</summary>
    public class Container : Element, IContainer
    {
        internal Element? Filho;
        internal bool Simples => GetType() == typeof(Container);

        internal T Por<T>(T el) where T : Element { Filho = el; return el; }
        internal override XSize Medir(Contexto c, double w, double h) => Filho?.Medir(c, w, h) ?? new XSize(0, 0);
        internal override void Desenhar(Contexto c, double x, double y, double w, double h) => Filho?.Desenhar(c, x, y, w, h);
    }

    internal sealed class Padding(double esq, double topo, double dir, double baixo) : Container
    {
        internal override XSize Medir(Contexto c, double w, double h)
        {
            var s = base.Medir(c, Math.Max(0, w - esq - dir), h - topo - baixo);
            return new XSize(s.Width + esq + dir, s.Height + topo + baixo);
        }
        internal override void Desenhar(Contexto c, double x, double y, double w, double h) =>
            base.Desenhar(c, x + esq, y + topo, Math.Max(0, w - esq - dir), Math.Max(0, h - topo - baixo));
    }

    internal sealed class Fundo(string cor) : Container
    {
        internal override void Desenhar(Contexto c, double x, double y, double w, double h)
        {
            c.Gfx.DrawRectangle(new XSolidBrush(Contexto.Cor(cor)), x, y, w, h);
            base.Desenhar(c, x, y, w, h);
        }
    }

    internal sealed class Borda(float esq, float topo, float dir, float baixo) : Container
    {
        internal string Cor = Colors.Black;
        internal override void Desenhar(Contexto c, double x, double y, double w, double h)
        {
            base.Desenhar(c, x, y, w, h);
            void linha(float larg, double x1, double y1, double x2, double y2)
            { if (larg > 0) c.Gfx.DrawLine(new XPen(Contexto.Cor(Cor), larg), x1, y1, x2, y2); }
            linha(topo, x, y, x + w, y);
            linha(baixo, x, y + h, x + w, y + h);
            linha(esq, x, y, x, y + h);
            linha(dir, x + w, y, x + w, y + h);
        }
    }

    internal sealed class Alinhamento(double horizontal, double vertical) : Container
    {
        /// <summary>Ocupa o espaço todo e põe o filho, no tamanho que ele pede, na posição pedida (-1: sem alinhar no eixo).</summary>
        internal override void Desenhar(Contexto c, double x, double y, double w, double h)
        {
            var s = base.Medir(c, w, h);
            double cw = horizontal < 0 ? w : Math.Min(s.Width, w), ch = vertical < 0 ? h : Math.Min(s.Height, h);
            base.Desenhar(c, x + (w - cw) * Math.Max(0, horizontal), y + (h - ch) * Math.Max(0, vertical), cw, ch);
        }
    }

    internal sealed class Altura(double altura) : Container
    {
        internal override XSize Medir(Contexto c, double w, double h) => new(base.Medir(c, w, altura).Width, altura);
        internal override void Desenhar(Contexto c, double x, double y, double w, double h) => base.Desenhar(c, x, y, w, altura);
    }

    public sealed class ImageDescriptor : Element
    {
        private readonly XImage _img;
        private bool _ajustarAltura;
        internal ImageDescriptor(byte[] dados) => _img = XImage.FromStream(() => new MemoryStream(dados));

        public ImageDescriptor FitHeight() { _ajustarAltura = true; return this; }

        private double Proporcao => _img.PixelHeight == 0 ? 1 : (double)_img.PixelWidth / _img.PixelHeight;
        internal override XSize Medir(Contexto c, double w, double h) =>
            _ajustarAltura && !double.IsInfinity(h) ? new XSize(h * Proporcao, h) : new XSize(w, w / Proporcao);
        internal override void Desenhar(Contexto c, double x, double y, double w, double h)
        {
            var s = Medir(c, w, h);
            c.Gfx.DrawImage(_img, x, y, s.Width, s.Height);
        }
    }

    public sealed class ColumnDescriptor : Element
    {
        internal readonly List<Container> Itens = new();
        internal double Espaco;

        public void Spacing(float value) => Espaco = value;
        public IContainer Item() { var c = new Container(); Itens.Add(c); return c; }

        internal override XSize Medir(Contexto c, double w, double h) =>
            new(w, Itens.Sum(i => i.Medir(c, w, double.PositiveInfinity).Height) + Espaco * Math.Max(0, Itens.Count - 1));
        internal override void Desenhar(Contexto c, double x, double y, double w, double h)
        {
            foreach (var i in Itens)
            {
                double ih = i.Medir(c, w, double.PositiveInfinity).Height;
                i.Desenhar(c, x, y, w, ih);
                y += ih + Espaco;
            }
        }
    }

    public sealed class RowDescriptor : Element
    {
        private readonly List<(Container El, float? Constante, float Relativo)> _itens = new();

        public IContainer RelativeItem(float size = 1) => Novo(null, size);
        public IContainer ConstantItem(float size) => Novo(size, 0);
        private IContainer Novo(float? constante, float relativo) { var c = new Container(); _itens.Add((c, constante, relativo)); return c; }

        private double[] Larguras(double w)
        {
            double livre = Math.Max(0, w - _itens.Sum(i => i.Constante ?? 0));
            double rel = _itens.Sum(i => i.Relativo);
            return _itens.Select(i => i.Constante ?? (rel == 0 ? 0 : livre * i.Relativo / rel)).ToArray();
        }
        internal override XSize Medir(Contexto c, double w, double h)
        {
            var l = Larguras(w);
            return new XSize(w, _itens.Select((i, k) => i.El.Medir(c, l[k], h).Height).DefaultIfEmpty(0).Max());
        }
        internal override void Desenhar(Contexto c, double x, double y, double w, double h)
        {
            var l = Larguras(w);
            for (int k = 0; k < _itens.Count; k++) { _itens[k].El.Desenhar(c, x, y, l[k], h); x += l[k]; }
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly List<(float? Constante, float Relativo)> Colunas = new();
        public void RelativeColumn(float size = 1) => Colunas.Add((null, size));
        public void ConstantColumn(float size) => Colunas.Add((size, 0));
    }

    public sealed class TableDescriptor : Element
    {
        private readonly TableColumnsDefinitionDescriptor _def = new();
        private readonly List<Container> _celulas = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(_def);
        public IContainer Cell() { var c = new Container(); _celulas.Add(c); return c; }

        /// <summary>As células em ordem, uma linha a cada N colunas; cada linha é uma fila de itens constantes.</summary>
        internal List<RowDescriptor> Linhas()
        {
            var linhas = new List<RowDescriptor>();
            int n = Math.Max(1, _def.Colunas.Count);
            for (int i = 0; i < _celulas.Count; i += n)
            {
                var r = new RowDescriptor();
                for (int k = 0; k < n && i + k < _celulas.Count; k++)
                {
                    var (constante, relativo) = _def.Colunas.Count == 0 ? (null, 1f) : _def.Colunas[k];
                    var item = (Container)(constante is { } cw ? r.ConstantItem(cw) : r.RelativeItem(relativo));
                    item.Filho = _celulas[i + k];
                }
                linhas.Add(r);
            }
            return linhas;
        }
        internal override XSize Medir(Contexto c, double w, double h) => new(w, Linhas().Sum(l => l.Medir(c, w, h).Height));
        internal override void Desenhar(Contexto c, double x, double y, double w, double h)
        {
            foreach (var l in Linhas()) { double lh = l.Medir(c, w, h).Height; l.Desenhar(c, x, y, w, lh); y += lh; }
        }
    }

    // ------------------------------------------------------------------ texto

    public sealed class TextSpanDescriptor
    {
        internal readonly TextStyle Estilo = new();
        internal readonly string Texto;
        internal readonly Func<Contexto, string>? Dinamico;
        internal TextSpanDescriptor(string texto, Func<Contexto, string>? dinamico = null) { Texto = texto; Dinamico = dinamico; }

        public TextSpanDescriptor Bold() { Estilo.Negrito = true; return this; }
        public TextSpanDescriptor FontSize(float size) { Estilo.Size = size; return this; }
        public TextSpanDescriptor FontColor(string color) { Estilo.Cor = color; return this; }
    }

    public sealed class TextDescriptor : Element
    {
        private readonly List<TextSpanDescriptor> _spans = new();

        public TextSpanDescriptor Span(string? text) { var s = new TextSpanDescriptor(text ?? ""); _spans.Add(s); return s; }
        public TextSpanDescriptor Line(string? text) => Span((text ?? "") + "\n");
        public TextSpanDescriptor CurrentPageNumber() { var s = new TextSpanDescriptor("999", c => c.Pagina.ToString()); _spans.Add(s); return s; }
        public TextSpanDescriptor TotalPages() { var s = new TextSpanDescriptor("999", c => c.TotalPaginas.ToString()); _spans.Add(s); return s; }

        private sealed class Pedaco(string texto, XFont fonte, XColor cor, double x) { public string Texto = texto; public XFont Fonte = fonte; public XColor Cor = cor; public double X = x; }
        private sealed class Linha { public readonly List<Pedaco> Pedacos = new(); public double Largura, Altura; }

        /// <summary>Quebra os trechos em linhas na largura dada, palavra por palavra.</summary>
        private List<Linha> Montar(Contexto c, double w)
        {
            var linhas = new List<Linha> { new() };
            double alturaPadrao = (c.Padrao.Size ?? 12) * 1.2;
            foreach (var span in _spans)
            {
                var e = span.Estilo.Sobre(c.Padrao);
                var fonte = c.Fonte(e.Family ?? "Arial", e.Size ?? 12, e.Negrito ?? false);
                var cor = Contexto.Cor(e.Cor ?? Colors.Black);
                double altura = fonte.Size * 1.2;
                var texto = span.Dinamico?.Invoke(c) ?? span.Texto;
                var partes = texto.Split('\n');
                for (int p = 0; p < partes.Length; p++)
                {
                    if (p > 0) linhas.Add(new Linha());
                    foreach (var palavra in System.Text.RegularExpressions.Regex.Split(partes[p], @"(?<= )"))
                    {
                        if (palavra.Length == 0) continue;
                        var l = linhas[^1];
                        double lw = c.Gfx.MeasureString(palavra, fonte).Width;
                        if (l.Pedacos.Count > 0 && l.Largura + lw > w + 0.01 && palavra.Trim().Length > 0)
                        {
                            l = new Linha(); linhas.Add(l);
                        }
                        l.Pedacos.Add(new Pedaco(palavra, fonte, cor, l.Largura));
                        l.Largura += lw;
                        l.Altura = Math.Max(l.Altura, altura);
                    }
                    linhas[^1].Altura = Math.Max(linhas[^1].Altura, altura);
                }
            }
            // A quebra final de Line() não abre uma linha vazia a mais.
            if (linhas.Count > 1 && linhas[^1].Pedacos.Count == 0) linhas.RemoveAt(linhas.Count - 1);
            foreach (var l in linhas) if (l.Altura == 0) l.Altura = alturaPadrao;
            return linhas;
        }

        internal override XSize Medir(Contexto c, double w, double h)
        {
            var ls = Montar(c, w);
            return new XSize(Math.Min(w, ls.Max(l => l.Largura)), ls.Sum(l => l.Altura));
        }
        internal override void Desenhar(Contexto c, double x, double y, double w, double h)
        {
            foreach (var l in Montar(c, w))
            {
                foreach (var p in l.Pedacos)
                    c.Gfx.DrawString(p.Texto, p.Fonte, new XSolidBrush(p.Cor), x + p.X, y + (l.Altura - p.Fonte.Size * 1.2), XStringFormats.TopLeft);
                y += l.Altura;
            }
        }
    }

    // ------------------------------------------------------------------ API fluente

    public static class ContainerExtensions
    {
        private static Container C(IContainer e) => (Container)e;
        private static IContainer Decorar(IContainer e, Container d) => C(e).Por(d);

        public static void Column(this IContainer e, Action<ColumnDescriptor> handler)
        { var d = new ColumnDescriptor(); handler(d); C(e).Por(d); }
        public static void Row(this IContainer e, Action<RowDescriptor> handler)
        { var d = new RowDescriptor(); handler(d); C(e).Por(d); }
        public static void Table(this IContainer e, Action<TableDescriptor> handler)
        { var d = new TableDescriptor(); handler(d); C(e).Por(d); }
        public static void Element(this IContainer e, Action<IContainer> handler) => handler(e);

        public static TextSpanDescriptor Text(this IContainer e, string? text)
        { var d = new TextDescriptor(); C(e).Por(d); return d.Span(text); }
        public static void Text(this IContainer e, Action<TextDescriptor> handler)
        { var d = new TextDescriptor(); handler(d); C(e).Por(d); }
        public static ImageDescriptor Image(this IContainer e, byte[] data) => C(e).Por(new ImageDescriptor(data));

        public static IContainer Padding(this IContainer e, float v) => Decorar(e, new Padding(v, v, v, v));
        public static IContainer PaddingVertical(this IContainer e, float v) => Decorar(e, new Padding(0, v, 0, v));
        public static IContainer PaddingHorizontal(this IContainer e, float v) => Decorar(e, new Padding(v, 0, v, 0));
        public static IContainer PaddingTop(this IContainer e, float v) => Decorar(e, new Padding(0, v, 0, 0));
        public static IContainer PaddingBottom(this IContainer e, float v) => Decorar(e, new Padding(0, 0, 0, v));

        public static IContainer Background(this IContainer e, string color) => Decorar(e, new Fundo(color));
        public static IContainer Border(this IContainer e, float v) => Decorar(e, new Borda(v, v, v, v));
        public static IContainer BorderTop(this IContainer e, float v) => Decorar(e, new Borda(0, v, 0, 0));
        public static IContainer BorderBottom(this IContainer e, float v) => Decorar(e, new Borda(0, 0, 0, v));
        /// <summary>Dá a cor à borda que a precede.</summary>
        public static IContainer BorderColor(this IContainer e, string color)
        { if (e is Borda b) b.Cor = color; return e; }

        public static IContainer AlignRight(this IContainer e) => Decorar(e, new Alinhamento(1, -1));
        public static IContainer AlignCenter(this IContainer e) => Decorar(e, new Alinhamento(0.5, -1));
        public static IContainer AlignMiddle(this IContainer e) => Decorar(e, new Alinhamento(-1, 0.5));
        public static IContainer Height(this IContainer e, float v) => Decorar(e, new Altura(v));
    }
}
