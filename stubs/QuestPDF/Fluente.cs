// Substituto (stand-in) do QuestPDF para o QuaviVex: a API fluente (Document.Create, Page, Column, Row, Table, Text, Image,
// bordas, preenchimentos, alinhamentos...) com só os membros que o projeto chama; monta a árvore de Elementos.cs.
using QuestPDF.Drawing;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    readonly Action<IDocumentContainer> _compor;
    Document(Action<IDocumentContainer> compor) => _compor = compor;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    /// <summary>Roda a composição de novo a cada geração (o documento pode ser gerado várias vezes).</summary>
    internal List<Pagina> Compor()
    {
        var dc = new ContainerDocumento();
        _compor(dc);
        return dc.Paginas;
    }
}

internal sealed class ContainerDocumento : IDocumentContainer
{
    public readonly List<Pagina> Paginas = new();
}

public static class PageExtensions
{
    public static IDocumentContainer Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var d = new PageDescriptor();
        handler(d);
        ((ContainerDocumento)container).Paginas.Add(d.Pagina);
        return container;
    }
}

public sealed class PageDescriptor
{
    internal readonly Pagina Pagina = new();
    public void Size(PageSize pageSize) { Pagina.Largura = pageSize.Width; Pagina.Altura = pageSize.Height; }
    public void Margin(float value, Unit unit = Unit.Point) => Pagina.Margem = value.Pt(unit);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Pagina.Estilo = handler(Pagina.Estilo);
    public IContainer Header() => Pagina.Cabecalho;
    public IContainer Content() => Pagina.Conteudo;
    public IContainer Footer() => Pagina.Rodape;
    public IContainer Foreground() => Pagina.Frente;
}

public sealed class ColumnDescriptor
{
    internal readonly Coluna Coluna = new();
    public void Spacing(float value) => Coluna.Espaco = value;

    public IContainer Item()
    {
        var r = new Recipiente();
        Coluna.Itens.Add(r);
        return r;
    }
}

public sealed class RowDescriptor
{
    internal readonly Linha Linha = new();

    IContainer Novo(int tipo, float v)
    {
        var r = new Recipiente();
        Linha.Itens.Add((r, tipo, v));
        return r;
    }

    public IContainer RelativeItem(float size = 1) => Novo(1, size);
    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Novo(0, size.Pt(unit));
    public IContainer AutoItem() => Novo(2, 0);
}

public sealed class TableDescriptor
{
    internal readonly Tabela Tabela = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Tabela));
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Tabela.Cabecalho));

    public ITableCellContainer Cell()
    {
        var c = new CelulaTabela();
        Tabela.Celulas.Add(c);
        return c;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    readonly Tabela _t;
    internal TableColumnsDefinitionDescriptor(Tabela t) => _t = t;
    public void RelativeColumn(float width = 1) => _t.Colunas.Add((true, width));
    public void ConstantColumn(float width, Unit unit = Unit.Point) => _t.Colunas.Add((false, width.Pt(unit)));
}

public sealed class TableCellDescriptor
{
    readonly List<CelulaTabela> _celulas;
    internal TableCellDescriptor(List<CelulaTabela> celulas) => _celulas = celulas;

    public ITableCellContainer Cell()
    {
        var c = new CelulaTabela();
        _celulas.Add(c);
        return c;
    }
}

/// <summary>Trecho de texto; os métodos de estilo (FontSize, Bold...) mudam o estilo do trecho no lugar.</summary>
public class TextSpanDescriptor
{
    internal readonly Trecho Trecho;
    internal TextSpanDescriptor(Trecho trecho) => Trecho = trecho;
}

public sealed class TextPageNumberDescriptor : TextSpanDescriptor
{
    internal TextPageNumberDescriptor(Trecho trecho) : base(trecho) { }
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    readonly Texto _bloco;
    internal TextBlockDescriptor(Texto bloco, Trecho trecho) : base(trecho) => _bloco = bloco;

    public TextBlockDescriptor AlignRight()
    {
        _bloco.Direita = true;
        return this;
    }
}

public sealed class TextDescriptor
{
    readonly Texto _bloco;
    internal TextDescriptor(Texto bloco) => _bloco = bloco;

    Trecho Novo(string? texto, int numero)
    {
        var t = new Trecho { Texto = texto ?? "", Numero = numero };
        _bloco.Trechos.Add(t);
        return t;
    }

    public TextSpanDescriptor Span(string? text) => new(Novo(text, 0));
    public TextPageNumberDescriptor CurrentPageNumber() => new(Novo(null, 1));
    public TextPageNumberDescriptor TotalPages() => new(Novo(null, 2));
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _bloco.Base = style(_bloco.Base);
}

public static class TextSpanDescriptorExtensions
{
    static T Estilo<T>(T d, Action<TextStyle> mudar) where T : TextSpanDescriptor
    {
        d.Trecho.Estilo = d.Trecho.Estilo.Com(mudar);
        return d;
    }

    public static T FontSize<T>(this T descriptor, float value) where T : TextSpanDescriptor => Estilo(descriptor, s => s.Tamanho = value);
    public static T FontColor<T>(this T descriptor, string color) where T : TextSpanDescriptor => Estilo(descriptor, s => s.Cor = color);
    public static T FontFamily<T>(this T descriptor, params string[] values) where T : TextSpanDescriptor => Estilo(descriptor, s => s.Familias = values);
    public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor => Estilo(descriptor, s => s.Peso = 700);
    public static T SemiBold<T>(this T descriptor) where T : TextSpanDescriptor => Estilo(descriptor, s => s.Peso = 600);
    public static T Italic<T>(this T descriptor, bool value = true) where T : TextSpanDescriptor => Estilo(descriptor, s => s.Italico = value);
    public static T LineHeight<T>(this T descriptor, float? factor) where T : TextSpanDescriptor => Estilo(descriptor, s => s.AlturaLinha = factor);
    public static T LetterSpacing<T>(this T descriptor, float factor = 0) where T : TextSpanDescriptor => Estilo(descriptor, s => s.Espacamento = factor);
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => style.Com(s => s.Tamanho = value);
    public static TextStyle FontColor(this TextStyle style, string color) => style.Com(s => s.Cor = color);
    public static TextStyle FontFamily(this TextStyle style, params string[] values) => style.Com(s => s.Familias = values);
}

public sealed class ImageDescriptor
{
    readonly Imagem _img;
    internal ImageDescriptor(Imagem img) => _img = img;
    public ImageDescriptor FitWidth() { _img.Modo = 0; return this; }
    public ImageDescriptor FitHeight() { _img.Modo = 1; return this; }
    public ImageDescriptor FitArea() { _img.Modo = 2; return this; }
}

public static class LineExtensions
{
    public static ILine LineColor(this ILine line, string color)
    {
        ((LinhaHorizontal)line).Cor = color;
        return line;
    }
}

public static class TableExtensions
{
    public static ITableCellContainer ColumnSpan(this ITableCellContainer tableCellContainer, uint value)
    {
        ((CelulaTabela)tableCellContainer).Colunas = (int)Math.Max(1, value);
        return tableCellContainer;
    }
}

/// <summary>As extensões de IContainer: cada uma põe um elemento no espaço e devolve o espaço do filho.</summary>
public static class ElementExtensions
{
    static T Por<T>(IContainer c, T e) where T : Elemento
    {
        ((Recipiente)c).Filho = e;
        return e;
    }

    public static void Column(this IContainer element, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        Por(element, d.Coluna);
        handler(d);
    }

    public static void Row(this IContainer element, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        Por(element, d.Linha);
        handler(d);
    }

    public static void Table(this IContainer element, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        Por(element, d.Tabela);
        handler(d);
    }

    public static TextBlockDescriptor Text(this IContainer element, string? text)
    {
        var t = Por(element, new Texto());
        var tr = new Trecho { Texto = text ?? "" };
        t.Trechos.Add(tr);
        return new TextBlockDescriptor(t, tr);
    }

    public static void Text(this IContainer element, Action<TextDescriptor> content) => content(new TextDescriptor(Por(element, new Texto())));
    public static ImageDescriptor Image(this IContainer element, byte[] imageData) => new(Por(element, new Imagem(imageData)));
    public static void Element(this IContainer element, Action<IContainer> handler) => handler(element);
    public static ILine LineHorizontal(this IContainer element, float thickness) => Por(element, new LinhaHorizontal { Espessura = thickness });
    public static void PageBreak(this IContainer element) => Por(element, new QuebraPagina());

    static IContainer Pad(IContainer c, float t, float d, float b, float e) => Por(c, new Preenchimento { Topo = t, Direita = d, Baixo = b, Esquerda = e });
    public static IContainer Padding(this IContainer element, float value, Unit unit = Unit.Point) { var v = value.Pt(unit); return Pad(element, v, v, v, v); }
    public static IContainer PaddingHorizontal(this IContainer element, float value, Unit unit = Unit.Point) { var v = value.Pt(unit); return Pad(element, 0, v, 0, v); }
    public static IContainer PaddingVertical(this IContainer element, float value, Unit unit = Unit.Point) { var v = value.Pt(unit); return Pad(element, v, 0, v, 0); }
    public static IContainer PaddingTop(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, value.Pt(unit), 0, 0, 0);
    public static IContainer PaddingBottom(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, 0, 0, value.Pt(unit), 0);
    public static IContainer PaddingLeft(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, 0, 0, 0, value.Pt(unit));
    public static IContainer PaddingRight(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, 0, value.Pt(unit), 0, 0);

    /// <summary>Chamadas seguidas de Border* (e BorderColor) agem sobre a mesma borda.</summary>
    static IContainer Bordas(IContainer c, Action<Borda> mudar)
    {
        var b = c as Borda is { Filho: null } atual ? atual : Por(c, new Borda());
        mudar(b);
        return b;
    }

    public static IContainer Border(this IContainer element, float value) => Bordas(element, b => b.Topo = b.Direita = b.Baixo = b.Esquerda = value);
    public static IContainer BorderLeft(this IContainer element, float value) => Bordas(element, b => b.Esquerda = value);
    public static IContainer BorderRight(this IContainer element, float value) => Bordas(element, b => b.Direita = value);
    public static IContainer BorderTop(this IContainer element, float value) => Bordas(element, b => b.Topo = value);
    public static IContainer BorderBottom(this IContainer element, float value) => Bordas(element, b => b.Baixo = value);
    public static IContainer BorderColor(this IContainer element, string color) => Bordas(element, b => b.Cor = color);

    public static IContainer Background(this IContainer element, string color) => Por(element, new Fundo { Cor = color });

    static IContainer Alinhar(IContainer c, Action<Alinhamento> mudar)
    {
        var a = c as Alinhamento is { Filho: null } atual ? atual : Por(c, new Alinhamento());
        mudar(a);
        return a;
    }

    public static IContainer AlignLeft(this IContainer element) => Alinhar(element, a => a.H = 0);
    public static IContainer AlignCenter(this IContainer element) => Alinhar(element, a => a.H = 1);
    public static IContainer AlignRight(this IContainer element) => Alinhar(element, a => a.H = 2);
    public static IContainer AlignMiddle(this IContainer element) => Alinhar(element, a => a.Meio = true);

    public static IContainer Height(this IContainer element, float value, Unit unit = Unit.Point) => Por(element, new Restricao { Altura = value.Pt(unit) });
    public static IContainer MinHeight(this IContainer element, float value, Unit unit = Unit.Point) => Por(element, new Restricao { AlturaMin = value.Pt(unit) });
    public static IContainer MaxHeight(this IContainer element, float value, Unit unit = Unit.Point) => Por(element, new Restricao { AlturaMax = value.Pt(unit) });
    public static IContainer Width(this IContainer element, float value, Unit unit = Unit.Point) => Por(element, new Restricao { Largura = value.Pt(unit) });
    public static IContainer Extend(this IContainer element) => Por(element, new Estender());
    public static IContainer ShowOnce(this IContainer element) => Por(element, new UmaVez());

    public static IContainer Rotate(this IContainer element, float angle) => Por(element, new Transformacao { Graus = angle });
    public static IContainer TranslateX(this IContainer element, float value, Unit unit = Unit.Point) => Por(element, new Transformacao { Dx = value.Pt(unit) });
    public static IContainer TranslateY(this IContainer element, float value, Unit unit = Unit.Point) => Por(element, new Transformacao { Dy = value.Pt(unit) });
}

public static class GenerateExtensions
{
    /// <summary>
    /// This stub never checks a license: it composes the pages and renders them without reading
    /// Settings.License. The public QuestPDF library refuses to generate a document until a license
    /// type has been set.
    /// </summary>
    public static byte[] GeneratePdf(this IDocument document) => Renderizador.Pdf(((Document)document).Compor());

    /// <summary>Grava o PDF; lança IOException se o arquivo estiver em uso.</summary>
    public static void GeneratePdf(this IDocument document, string filePath)
    {
        var bytes = document.GeneratePdf();
        using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        fs.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Uma imagem (PNG por padrão) por página, na resolução pedida.</summary>
    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
    {
        settings ??= new ImageGenerationSettings();
        return Renderizador.Imagens(((Document)document).Compor(), settings.RasterDpi, settings.ImageFormat);
    }
}
