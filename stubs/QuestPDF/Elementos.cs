// Substituto (stand-in) do QuestPDF para o QuaviVex: a árvore de elementos e o layout com paginação.
// Cada elemento mede o espaço que quer (Medir) e se desenha numa caixa (Desenhar) sobre um ICanvas abstrato;
// coluna, linha, tabela e texto guardam até onde já foram desenhados, para continuar na página seguinte.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Célula de tabela: um contêiner que também sabe quantas colunas ocupa.</summary>
public interface ITableCellContainer : IContainer { }

/// <summary>Linha horizontal (retorno de LineHorizontal).</summary>
public interface ILine { }

internal enum TipoPlano { Vazio, Total, Parcial, NaoCabe }

/// <summary>Resultado da medição: cabe inteiro, cabe em parte (continua na próxima página), não cabe, ou já terminou.</summary>
internal readonly struct Plano
{
    public readonly TipoPlano Tipo;
    public readonly float L, A;
    public Plano(TipoPlano tipo, float l, float a) { Tipo = tipo; L = l; A = a; }
    public static Plano Total(float l, float a) => new(TipoPlano.Total, l, a);
    public static Plano Parcial(float l, float a) => new(TipoPlano.Parcial, l, a);
    public static readonly Plano NaoCabe = new(TipoPlano.NaoCabe, 0, 0);
    public static readonly Plano Vazio = new(TipoPlano.Vazio, 0, 0);
    public bool Desenha => Tipo is TipoPlano.Total or TipoPlano.Parcial;
}

internal sealed class Contexto
{
    public ICanvas Canvas = CanvasNulo.Instancia;
    public int Pagina, TotalPaginas;
    /// <summary>No topo de uma página vazia: o que não couber é desenhado assim mesmo (evita laço infinito).</summary>
    public bool Forcar;
    public TextStyle Estilo = TextStyle.Padrao;
    public const float Folga = 0.01f, Infinito = 1e6f;
}

internal abstract class Elemento
{
    public abstract Plano Medir(Contexto c, float l, float a);
    public abstract void Desenhar(Contexto c, float x, float y, float l, float a);
    public virtual void Reiniciar() { }
}

/// <summary>Contêiner de um filho; a base de todos os elementos que embrulham outro.</summary>
internal class Recipiente : Elemento, IContainer
{
    public Elemento? Filho;
    public override Plano Medir(Contexto c, float l, float a) => Filho?.Medir(c, l, a) ?? Plano.Total(0, 0);
    public override void Desenhar(Contexto c, float x, float y, float l, float a) => Filho?.Desenhar(c, x, y, l, a);
    public override void Reiniciar() => Filho?.Reiniciar();
}

internal sealed class CelulaTabela : Recipiente, ITableCellContainer
{
    public int Colunas = 1;
}

internal sealed class Preenchimento : Recipiente
{
    public float Topo, Direita, Baixo, Esquerda;

    public override Plano Medir(Contexto c, float l, float a)
    {
        var p = base.Medir(c, Math.Max(0, l - Esquerda - Direita), Math.Max(0, a - Topo - Baixo));
        if (!p.Desenha) return p;
        var r = new Plano(p.Tipo, p.L + Esquerda + Direita, p.A + Topo + Baixo);
        return r.A > a + Contexto.Folga && !c.Forcar ? Plano.NaoCabe : r;
    }

    public override void Desenhar(Contexto c, float x, float y, float l, float a)
        => base.Desenhar(c, x + Esquerda, y + Topo, Math.Max(0, l - Esquerda - Direita), Math.Max(0, a - Topo - Baixo));
}

/// <summary>Borda centrada na aresta da caixa, sem ocupar espaço no layout.</summary>
internal sealed class Borda : Recipiente
{
    public float Topo, Direita, Baixo, Esquerda;
    public string Cor = "#000000";

    public override void Desenhar(Contexto c, float x, float y, float l, float a)
    {
        base.Desenhar(c, x, y, l, a);
        var k = c.Canvas;
        if (Topo > 0) k.Retangulo(x - Esquerda / 2, y - Topo / 2, l + (Esquerda + Direita) / 2, Topo, Cor);
        if (Baixo > 0) k.Retangulo(x - Esquerda / 2, y + a - Baixo / 2, l + (Esquerda + Direita) / 2, Baixo, Cor);
        if (Esquerda > 0) k.Retangulo(x - Esquerda / 2, y - Topo / 2, Esquerda, a + (Topo + Baixo) / 2, Cor);
        if (Direita > 0) k.Retangulo(x + l - Direita / 2, y - Topo / 2, Direita, a + (Topo + Baixo) / 2, Cor);
    }
}

internal sealed class Fundo : Recipiente
{
    public string Cor = "#FFFFFF";

    public override void Desenhar(Contexto c, float x, float y, float l, float a)
    {
        c.Canvas.Retangulo(x, y, l, a, Cor);
        base.Desenhar(c, x, y, l, a);
    }
}

/// <summary>Width, Height, MinHeight e MaxHeight.</summary>
internal sealed class Restricao : Recipiente
{
    public float? Largura, Altura, AlturaMin, AlturaMax;

    float L(float l) => Largura.HasValue ? Math.Min(Largura.Value, l) : l;
    float A(float a) => Altura ?? (AlturaMax.HasValue ? Math.Min(a, AlturaMax.Value) : a);

    public override Plano Medir(Contexto c, float l, float a)
    {
        if (Altura.HasValue)
        {
            if (Altura.Value > a + Contexto.Folga && !c.Forcar) return Plano.NaoCabe;
            var f = Filho == null ? Plano.Total(0, 0) : Filho.Medir(c, L(l), Altura.Value);
            if (f.Tipo == TipoPlano.Vazio) return f;
            if (f.Tipo != TipoPlano.Total) f = Filho!.Medir(c, L(l), Contexto.Infinito);
            return Plano.Total(Largura ?? f.L, Altura.Value);
        }
        var p = base.Medir(c, L(l), A(a));
        if (!p.Desenha) return p;
        float h = Math.Max(p.A, AlturaMin ?? 0);
        if (p.Tipo == TipoPlano.Total && h > a + Contexto.Folga && !c.Forcar) return Plano.NaoCabe;
        return new Plano(p.Tipo, Largura ?? p.L, p.Tipo == TipoPlano.Parcial ? Math.Min(h, a) : h);
    }

    public override void Desenhar(Contexto c, float x, float y, float l, float a)
    {
        float aa = A(a);
        // conteúdo maior que a altura fixa: transborda em vez de sumir
        if (Altura.HasValue && Filho != null && Filho.Medir(c, L(l), aa).Tipo != TipoPlano.Total)
            aa = Math.Max(aa, Filho.Medir(c, L(l), Contexto.Infinito).A);
        base.Desenhar(c, x, y, L(l), aa);
    }

}

/// <summary>AlignLeft/Center/Right (horizontal) e AlignMiddle (vertical): o filho fica no tamanho natural dentro da caixa.</summary>
internal sealed class Alinhamento : Recipiente
{
    public int H = -1; // -1 nenhum, 0 esquerda, 1 centro, 2 direita
    public bool Meio;

    public override void Desenhar(Contexto c, float x, float y, float l, float a)
    {
        var p = base.Medir(c, l, a);
        float cl = H < 0 || !p.Desenha ? l : Math.Min(p.L, l);
        float ca = !Meio || !p.Desenha ? a : Math.Min(p.A, a);
        float dx = H == 1 ? (l - cl) / 2 : H == 2 ? l - cl : 0;
        base.Desenhar(c, x + dx, y + (Meio ? (a - ca) / 2 : 0), cl, ca);
    }
}

/// <summary>Extend: ocupa todo o espaço disponível.</summary>
internal sealed class Estender : Recipiente
{
    public override Plano Medir(Contexto c, float l, float a)
    {
        var p = base.Medir(c, l, a);
        return p.Desenha ? new Plano(p.Tipo, l, Math.Max(a, p.A)) : p;
    }
}

/// <summary>Rotate e TranslateX/Y: só visual, não muda o layout.</summary>
internal sealed class Transformacao : Recipiente
{
    public float Graus, Dx, Dy;

    public override void Desenhar(Contexto c, float x, float y, float l, float a)
    {
        c.Canvas.Salvar();
        c.Canvas.Transladar(x + Dx, y + Dy);
        if (Graus != 0) c.Canvas.Rotacionar(Graus);
        base.Desenhar(c, 0, 0, l, a);
        c.Canvas.Restaurar();
    }
}

/// <summary>ShowOnce: o filho só aparece na primeira página em que é medido (ex.: no cabeçalho da página).</summary>
internal sealed class UmaVez : Recipiente
{
    int _pagina;
    public override Plano Medir(Contexto c, float l, float a)
    {
        if (_pagina == 0) _pagina = c.Pagina;
        // Only the page where the child is first measured shows it, so a child that is split
        // across pages loses its remainder here; QuestPDF's ShowOnce instead keeps drawing the
        // content on later pages until it is fully rendered, and skips it only after that.
        return _pagina == c.Pagina ? base.Medir(c, l, a) : Plano.Vazio;
    }
    public override void Desenhar(Contexto c, float x, float y, float l, float a) { if (_pagina == c.Pagina) base.Desenhar(c, x, y, l, a); }
}

internal sealed class QuebraPagina : Elemento
{
    bool _feita;
    public override Plano Medir(Contexto c, float l, float a) => _feita ? Plano.Vazio : Plano.Parcial(0, 0);
    public override void Desenhar(Contexto c, float x, float y, float l, float a) => _feita = true;
    public override void Reiniciar() => _feita = false;
}

internal sealed class LinhaHorizontal : Elemento, ILine
{
    public float Espessura;
    public string Cor = "#000000";

    public override Plano Medir(Contexto c, float l, float a)
        => Espessura > a + Contexto.Folga && !c.Forcar ? Plano.NaoCabe : Plano.Total(l, Espessura);

    public override void Desenhar(Contexto c, float x, float y, float l, float a) => c.Canvas.Retangulo(x, y, l, Espessura, Cor);
}

/// <summary>Imagem de bytes (PNG, JPEG, ...), ajustada à largura, à altura ou à área.</summary>
internal sealed class Imagem : Elemento
{
    public readonly byte[] Dados;
    public int Modo; // 0 FitWidth, 1 FitHeight, 2 FitArea
    public readonly int PxL, PxA;
    /// <summary>PNG de 1 bit (código de barras, QR): desenhado sem suavização.</summary>
    public readonly bool Nitida;

    public Imagem(byte[] dados)
    {
        Dados = dados ?? Array.Empty<byte>();
        // Bytes that System.Drawing cannot read leave PxL and PxA at 0, so Tamanho gives (0, 0)
        // and the image measures as an empty Total and draws nothing in this stub, unlike
        // QuestPDF, which throws an exception when it cannot decode the image data.
        try
        {
            using var ms = new MemoryStream(Dados);
            using var img = System.Drawing.Image.FromStream(ms, false, false);
            PxL = img.Width; PxA = img.Height;
        }
        catch { PxL = PxA = 0; }
        Nitida = Dados.Length > 25 && Dados[1] == 'P' && Dados[2] == 'N' && Dados[3] == 'G' && Dados[24] == 1;
    }

    (float l, float a) Tamanho(float l, float a, int modo)
    {
        if (PxL <= 0 || PxA <= 0) return (0, 0);
        float asp = (float)PxL / PxA;
        return modo switch
        {
            0 => (l, l / asp),
            1 => a * asp <= l ? (a * asp, a) : (l, l / asp),
            _ => Math.Min(l / PxL, a / PxA) is var s ? (PxL * s, PxA * s) : default
        };
    }

    public override Plano Medir(Contexto c, float l, float a)
    {
        var (w, h) = Tamanho(l, a, Modo);
        if (h <= a + Contexto.Folga) return Plano.Total(w, h);
        if (!c.Forcar) return Plano.NaoCabe;
        (w, h) = Tamanho(l, a, 2);
        return Plano.Total(w, h);
    }

    public override void Desenhar(Contexto c, float x, float y, float l, float a)
    {
        var (w, h) = Tamanho(l, a, Modo);
        if (h > a + Contexto.Folga) (w, h) = Tamanho(l, a, 2);
        if (w > 0 && h > 0) c.Canvas.Imagem(this, x, y, w, h);
    }
}

/// <summary>Itens empilhados na vertical; o item que não cabe passa para a página seguinte (ou se divide, se souber).</summary>
internal sealed class Coluna : Elemento
{
    public readonly List<Recipiente> Itens = new();
    public float Espaco;
    int _i;

    public override void Reiniciar() { _i = 0; foreach (var it in Itens) it.Reiniciar(); }
    public override Plano Medir(Contexto c, float l, float a) => Percorrer(c, l, a, false, 0, 0);
    public override void Desenhar(Contexto c, float x, float y, float l, float a) => Percorrer(c, l, a, true, x, y);

    Plano Percorrer(Contexto c, float l, float a, bool desenhar, float x, float y)
    {
        if (Itens.Count == 0) return Plano.Total(0, 0);
        if (_i >= Itens.Count) return Plano.Vazio;
        bool forcar = c.Forcar, algum = false;
        float h = 0, lmax = 0;
        try
        {
            for (int i = _i; i < Itens.Count; i++)
            {
                float esp = algum ? Espaco : 0;
                c.Forcar = forcar && !algum;
                var p = Itens[i].Medir(c, l, Math.Max(0, a - h - esp));
                if (p.Tipo == TipoPlano.Vazio) { if (desenhar) _i = i + 1; continue; }
                if (p.Tipo == TipoPlano.NaoCabe) return algum ? Plano.Parcial(lmax, h) : Plano.NaoCabe;
                if (desenhar) Itens[i].Desenhar(c, x, y + h + esp, l, p.A);
                h += esp + p.A;
                lmax = Math.Max(lmax, p.L);
                algum = true;
                if (p.Tipo == TipoPlano.Parcial) return Plano.Parcial(lmax, h);
                if (desenhar) _i = i + 1;
            }
            return algum ? Plano.Total(lmax, h) : Plano.Vazio;
        }
        finally { c.Forcar = forcar; }
    }
}

/// <summary>Itens lado a lado: constantes, automáticos (largura natural) e relativos (o resto, em proporção).
/// A altura é a do item mais alto, e todos são desenhados nessa altura.</summary>
internal sealed class Linha : Elemento
{
    public readonly List<(Recipiente El, int Tipo, float V)> Itens = new(); // Tipo: 0 constante, 1 relativo, 2 automático
    bool[] _feito = Array.Empty<bool>();

    public override void Reiniciar() { _feito = new bool[Itens.Count]; foreach (var it in Itens) it.El.Reiniciar(); }
    public override Plano Medir(Contexto c, float l, float a) => Percorrer(c, l, a, false, 0, 0);
    public override void Desenhar(Contexto c, float x, float y, float l, float a) => Percorrer(c, l, a, true, x, y);

    float[] Larguras(Contexto c, float l, float a)
    {
        var ls = new float[Itens.Count];
        float fixo = 0, pesos = 0;
        for (int i = 0; i < Itens.Count; i++)
        {
            var (el, tipo, v) = Itens[i];
            if (tipo == 0) ls[i] = v;
            else if (tipo == 2) { var p = el.Medir(c, Math.Max(0, l - fixo), a); ls[i] = p.Desenha ? p.L : 0; }
            if (tipo == 1) pesos += v; else fixo += ls[i];
        }
        float resto = Math.Max(0, l - fixo);
        for (int i = 0; i < Itens.Count; i++)
            if (Itens[i].Tipo == 1) ls[i] = pesos > 0 ? resto * Itens[i].V / pesos : 0;
        return ls;
    }

    Plano Percorrer(Contexto c, float l, float a, bool desenhar, float x, float y)
    {
        if (_feito.Length != Itens.Count) _feito = new bool[Itens.Count];
        if (Itens.Count == 0) return Plano.Total(0, 0);
        var ls = Larguras(c, l, a);
        var planos = new Plano[Itens.Count];
        float h = 0;
        bool algum = false, parcial = false;
        for (int i = 0; i < Itens.Count; i++)
        {
            if (_feito[i]) { planos[i] = Plano.Vazio; continue; }
            var p = planos[i] = Itens[i].El.Medir(c, ls[i], a);
            if (p.Tipo == TipoPlano.NaoCabe) return Plano.NaoCabe;
            if (p.Tipo == TipoPlano.Vazio) { if (desenhar) _feito[i] = true; continue; }
            algum = true;
            parcial |= p.Tipo == TipoPlano.Parcial;
            h = Math.Max(h, p.A);
        }
        if (!algum) return Plano.Vazio;
        bool temRelativo = Itens.Any(t => t.Tipo == 1);
        float largura = temRelativo ? l : ls.Sum();
        if (desenhar)
        {
            float xi = x;
            for (int i = 0; i < Itens.Count; i++)
            {
                if (planos[i].Desenha)
                {
                    Itens[i].El.Desenhar(c, xi, y, ls[i], h);
                    if (planos[i].Tipo == TipoPlano.Total) _feito[i] = true;
                }
                xi += ls[i];
            }
        }
        return parcial ? Plano.Parcial(largura, h) : Plano.Total(largura, h);
    }
}

/// <summary>Tabela: colunas constantes e relativas, células em ordem de linha com ColumnSpan,
/// cabeçalho repetido em cada página; as linhas não se dividem.</summary>
internal sealed class Tabela : Elemento
{
    public readonly List<(bool Relativa, float V)> Colunas = new();
    public readonly List<CelulaTabela> Cabecalho = new(), Celulas = new();
    List<List<(CelulaTabela Cel, int Col)>>? _cab, _linhas;
    int _i;
    bool _iniciada;

    public override void Reiniciar()
    {
        _i = 0; _iniciada = false;
        foreach (var cel in Cabecalho) cel.Reiniciar();
        foreach (var cel in Celulas) cel.Reiniciar();
    }

    List<List<(CelulaTabela, int)>> Grade(List<CelulaTabela> celulas)
    {
        int n = Math.Max(1, Colunas.Count), col = 0;
        var linhas = new List<List<(CelulaTabela, int)>>();
        List<(CelulaTabela, int)>? atual = null;
        foreach (var cel in celulas)
        {
            int span = Math.Max(1, Math.Min(cel.Colunas, n));
            if (atual == null || col + span > n) { atual = new(); linhas.Add(atual); col = 0; }
            atual.Add((cel, col));
            col += span;
        }
        return linhas;
    }

    float[] Larguras(float l)
    {
        float fixo = Colunas.Where(c => !c.Relativa).Sum(c => c.V), pesos = Colunas.Where(c => c.Relativa).Sum(c => c.V);
        float resto = Math.Max(0, l - fixo);
        return Colunas.Select(c => c.Relativa ? (pesos > 0 ? resto * c.V / pesos : 0) : c.V).ToArray();
    }

    static float LarguraCelula(float[] ls, int col, int span)
    {
        float w = 0;
        for (int i = col; i < Math.Min(ls.Length, col + span); i++) w += ls[i];
        return w;
    }

    float Altura(Contexto c, List<(CelulaTabela Cel, int Col)> linha, float[] ls)
    {
        float h = 0;
        foreach (var (cel, col) in linha)
        {
            var p = cel.Medir(c, LarguraCelula(ls, col, cel.Colunas), Contexto.Infinito);
            if (p.Desenha) h = Math.Max(h, p.A);
        }
        return h;
    }

    void DesenharLinha(Contexto c, List<(CelulaTabela Cel, int Col)> linha, float[] ls, float x, float y, float h)
    {
        foreach (var (cel, col) in linha)
        {
            float xi = x;
            for (int i = 0; i < col && i < ls.Length; i++) xi += ls[i];
            cel.Desenhar(c, xi, y, LarguraCelula(ls, col, cel.Colunas), h);
        }
    }

    public override Plano Medir(Contexto c, float l, float a) => Percorrer(c, l, a, false, 0, 0);
    public override void Desenhar(Contexto c, float x, float y, float l, float a) => Percorrer(c, l, a, true, x, y);

    Plano Percorrer(Contexto c, float l, float a, bool desenhar, float x, float y)
    {
        _cab ??= Grade(Cabecalho);
        _linhas ??= Grade(Celulas);
        if (_iniciada && _i >= _linhas.Count) return Plano.Vazio;
        var ls = Larguras(l);
        bool forcar = c.Forcar;
        c.Forcar = false;
        try
        {
            foreach (var cel in Cabecalho) cel.Reiniciar();
            var hCab = _cab.Select(r => Altura(c, r, ls)).ToList();
            float h = hCab.Sum();
            var hLin = new List<float>();
            for (int i = _i; i < _linhas.Count; i++)
            {
                float hl = Altura(c, _linhas[i], ls);
                if (h + hl > a + Contexto.Folga && !(forcar && hLin.Count == 0)) break;
                hLin.Add(hl);
                h += hl;
            }
            if (hLin.Count == 0 && _i < _linhas.Count) return Plano.NaoCabe;
            if (h > a + Contexto.Folga && !forcar) return Plano.NaoCabe;
            bool fim = _i + hLin.Count >= _linhas.Count;
            if (desenhar)
            {
                float yi = y;
                for (int r = 0; r < _cab.Count; r++) { DesenharLinha(c, _cab[r], ls, x, yi, hCab[r]); yi += hCab[r]; }
                for (int r = 0; r < hLin.Count; r++) { DesenharLinha(c, _linhas[_i + r], ls, x, yi, hLin[r]); yi += hLin[r]; }
                _i += hLin.Count;
                _iniciada = true;
            }
            return fim ? Plano.Total(l, h) : Plano.Parcial(l, h);
        }
        finally { c.Forcar = forcar; }
    }
}

/// <summary>Um trecho de texto (Span), ou o número da página / o total de páginas.</summary>
internal sealed class Trecho
{
    public string Texto = "";
    public int Numero; // 0 texto, 1 página atual, 2 total de páginas
    public TextStyle Estilo = TextStyle.Vazio;
}

/// <summary>Bloco de texto com trechos de estilos diferentes, quebra de linha por palavra e por "\n",
/// alinhamento à direita; divide-se entre páginas por linhas.</summary>
internal sealed class Texto : Elemento
{
    public readonly List<Trecho> Trechos = new();
    public TextStyle Base = TextStyle.Vazio;
    public bool Direita;
    int _linha;
    float _lCache = -1;
    int _pagCache, _totCache;
    TextStyle? _estCache;
    List<LinhaTexto>? _cache;

    sealed class Pedaco { public string Texto = ""; public Fonte Fonte = null!; public string Cor = ""; public float X, Espacamento, AlturaLinha; }
    sealed class LinhaTexto { public readonly List<Pedaco> Pedacos = new(); public float Largura, Altura, Base; }

    public override void Reiniciar() => _linha = 0;

    List<LinhaTexto> Layout(Contexto c, float l)
    {
        bool numeros = Trechos.Any(t => t.Numero != 0);
        if (_cache != null && _lCache == l && (!numeros || (_pagCache == c.Pagina && _totCache == c.TotalPaginas)) && ReferenceEquals(_estCache, c.Estilo)) return _cache;
        var linhas = new List<LinhaTexto>();
        var atual = new LinhaTexto();
        float x = 0, espLargura = 0;
        string espacos = "";
        bool juntar = true;
        Pedaco? ultimo = null;

        void Fechar(TextStyle est)
        {
            if (atual.Pedacos.Count == 0)
            {
                var f = Fontes.Obter(est);
                atual.Pedacos.Add(new Pedaco { Fonte = f, AlturaLinha = f.Tamanho * (est.AlturaLinha ?? 1.2f) });
            }
            foreach (var p in atual.Pedacos)
            {
                atual.Altura = Math.Max(atual.Altura, p.AlturaLinha);
                atual.Base = Math.Max(atual.Base, (p.AlturaLinha - p.Fonte.Ascendente - p.Fonte.Descendente) / 2 + p.Fonte.Ascendente);
            }
            atual.Pedacos.RemoveAll(p => p.Texto.Length == 0);
            atual.Largura = x;
            linhas.Add(atual);
            atual = new LinhaTexto();
            x = espLargura = 0; espacos = ""; juntar = true; ultimo = null;
        }

        void Acrescentar(string palavra, Fonte f, TextStyle est)
        {
            float esp = est.Espacamento ?? 0;
            float w = Fontes.Largura(f, palavra, esp);
            if (atual.Pedacos.Count > 0 && x + espLargura + w > l + Contexto.Folga) Fechar(est);
            if (w > l + Contexto.Folga && palavra.Length > 1)
            {
                // palavra maior que a linha: quebra por caractere
                int n = 1;
                while (n < palavra.Length && Fontes.Largura(f, palavra.Substring(0, n + 1), esp) <= l) n++;
                Acrescentar(palavra.Substring(0, n), f, est);
                Fechar(est);
                Acrescentar(palavra.Substring(n), f, est);
                return;
            }
            string cor = est.Cor ?? "#000000";
            float al = f.Tamanho * (est.AlturaLinha ?? 1.2f);
            if (ultimo != null && juntar && ultimo.Fonte == f && ultimo.Cor == cor && ultimo.Espacamento == esp && ultimo.AlturaLinha == al)
                ultimo.Texto += espacos + palavra;
            else
                atual.Pedacos.Add(ultimo = new Pedaco { Texto = palavra, Fonte = f, Cor = cor, X = x + espLargura, Espacamento = esp, AlturaLinha = al });
            x += espLargura + w;
            espLargura = 0; espacos = ""; juntar = true;
        }

        TextStyle? primeiro = null;
        foreach (var t in Trechos)
        {
            var est = t.Estilo.Sobre(Base).Sobre(c.Estilo);
            primeiro ??= est;
            var f = Fontes.Obter(est);
            string s = t.Numero == 1 ? c.Pagina.ToString() : t.Numero == 2 ? c.TotalPaginas.ToString() : (t.Texto ?? "");
            s = s.Replace("\r\n", "\n").Replace('\t', ' ');
            for (int i = 0, j; i < s.Length; i = j)
            {
                j = i + 1;
                if (s[i] == '\n') { Fechar(est); continue; }
                if (s[i] == ' ')
                {
                    while (j < s.Length && s[j] == ' ') j++;
                    if (atual.Pedacos.Count == 0) continue; // espaços no começo da linha não contam
                    espacos += s.Substring(i, j - i);
                    espLargura += Fontes.Largura(f, s.Substring(i, j - i), est.Espacamento ?? 0);
                    juntar &= ultimo != null && ultimo.Fonte == f;
                }
                else
                {
                    while (j < s.Length && s[j] != ' ' && s[j] != '\n') j++;
                    Acrescentar(s.Substring(i, j - i), f, est);
                }
            }
        }
        if (atual.Pedacos.Count > 0 || linhas.Count == 0) Fechar(primeiro ?? Base.Sobre(c.Estilo));
        _lCache = l; _pagCache = c.Pagina; _totCache = c.TotalPaginas; _estCache = c.Estilo;
        return _cache = linhas;
    }

    public override Plano Medir(Contexto c, float l, float a) => Percorrer(c, l, a, false, 0, 0);
    public override void Desenhar(Contexto c, float x, float y, float l, float a) => Percorrer(c, l, a, true, x, y);

    Plano Percorrer(Contexto c, float l, float a, bool desenhar, float x, float y)
    {
        var linhas = Layout(c, l);
        if (_linha >= linhas.Count) return Plano.Vazio;
        float h = 0, w = 0;
        int n = 0;
        for (int i = _linha; i < linhas.Count; i++)
        {
            var ln = linhas[i];
            if (h + ln.Altura > a + Contexto.Folga && !(c.Forcar && n == 0)) break;
            if (desenhar)
            {
                float dx = Direita ? l - ln.Largura : 0;
                foreach (var p in ln.Pedacos)
                    c.Canvas.Texto(p.Texto, p.Fonte, p.Cor, x + dx + p.X, y + h + ln.Base, p.Espacamento * p.Fonte.Tamanho);
            }
            h += ln.Altura; w = Math.Max(w, ln.Largura); n++;
        }
        if (n == 0) return Plano.NaoCabe;
        bool fim = _linha + n >= linhas.Count;
        if (desenhar) _linha += n;
        return fim ? Plano.Total(w, h) : Plano.Parcial(w, h);
    }
}
