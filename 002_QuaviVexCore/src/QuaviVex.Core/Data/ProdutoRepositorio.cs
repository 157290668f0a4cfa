/*
 * Reads and writes the Produtos table: a stock summary, paged search, lookup by barcode, code or
 * name, distinct values for suggestions, price changes, saving and deleting. Searches and lookups
 * compare text without regard to case. They can also try a variant of the term from
 * SemZeroSeLigado, which is active only when the PDV configuration turns on leading-zero removal.
 * Price changes and deletions read the product first, so the entry written through
 * AuditoriaRepositorio can quote the old name and price. Salvar chooses insert or update by
 * whether Id is zero, and the insert path also fills a blank Codigo with the new id.
 */
using System.Buffers;
using System.Data.Common;
using System.Linq;
using Dapper;
using QuaviVex.Core.Models;
using QuaviVex.Core.Utils;
using Npgsql;
using NpgsqlTypes;

namespace QuaviVex.Core.Data;

public static class ProdutoRepositorio
{
    public static ResumoEstoque Resumo()
    {
        using var cn = Db.Abrir();
        // Only active products (Ativo = 1) count. For example, two products with Saldo 3/Custo 10
        // and Saldo 0/Custo 5 give Produtos 2, Unidades 3, Valor 30 and SemSaldo 1. COALESCE keeps
        // the sums at 0 when there are no active products.
        return cn.QueryFirst<ResumoEstoque>("""
            SELECT
              CAST(COUNT(*) AS INT)                                  AS Produtos,
              COALESCE(SUM(Saldo), 0)                                AS Unidades,
              COALESCE(SUM(Saldo * Custo), 0)                        AS Valor,
              CAST(COUNT(*) FILTER (WHERE Saldo <= 0) AS INT)        AS SemSaldo
            FROM Produtos
            WHERE Ativo = 1
            """);
    }

    public static IReadOnlyList<string> GruposDistintos()
    {
        using var cn = Db.Abrir();
        // Null and empty groups are left out of the list.
        return cn.Query<string>(
            "SELECT DISTINCT Grupo FROM Produtos WHERE COALESCE(Grupo,'') <> '' ORDER BY Grupo").ToList();
    }

    public static QuaviVex.Core.Models.PaginaProdutos Buscar(string termo, string campo,
        int pagina, int tamanho,
        string? caracteristica = null, string? valor = null,
        bool somenteAtivos = false)
    {
        termo = (termo ?? "").Trim();
        // Page numbers below 1 count as 1. With pagina 3 and tamanho 20, the offset is 40, so rows
        // 41 to 60 in name order are returned.
        pagina = Math.Max(1, pagina);
        int offset = (pagina - 1) * tamanho;
        var condicoes = new List<string>();
        var p = new DynamicParameters();
        p.Add("tamanho", tamanho); p.Add("offset", offset);

        if (termo.Length > 0)
        {
            p.Add("like", "%" + termo + "%");
            string cond;
            // Any campo value not listed falls to the default, which searches code, barcode, name
            // and group together; the "Codigo" case also searches the barcode.
            switch (campo)
            {
                case "Codigo": cond = "(LOWER(Codigo) LIKE LOWER(@like) OR LOWER(CodigoBarras) LIKE LOWER(@like))"; break;
                case "Nome":   cond = "LOWER(Nome) LIKE LOWER(@like)"; break;
                case "Barras": cond = "LOWER(CodigoBarras) LIKE LOWER(@like)"; break;
                case "Grupo":  cond = "LOWER(Grupo) LIKE LOWER(@like)"; break;
                default:       cond = "(LOWER(Codigo) LIKE LOWER(@like) OR LOWER(CodigoBarras) LIKE LOWER(@like) OR LOWER(Nome) LIKE LOWER(@like) OR LOWER(Grupo) LIKE LOWER(@like))"; break;
            }
            // Busca também sem zeros à esquerda (ex.: "000007891234" acha "7891234")
            if (campo != "Nome" && campo != "Grupo")
            {
                string? semZero = SemZeroSeLigado(termo);
                if (semZero != null)
                {
                    p.Add("semZero", semZero);
                    // The shortened term is compared with equality rather than LIKE and is ORed
                    // into the field condition, so a match on either the typed or the shortened
                    // term is enough. Name and group searches never get this variant.
                    cond = "(" + cond + " OR LOWER(CodigoBarras) = LOWER(@semZero) OR LOWER(Codigo) = LOWER(@semZero))";
                }
            }
            condicoes.Add(cond);
        }

        // Filtro por característica (tags): produto precisa ter Caracteristica = valor
        string carac = (caracteristica ?? "").Trim();
        string val = (valor ?? "").Trim();
        // Both values must be non-blank; a characteristic without a value, or a value without a
        // characteristic, applies no filter.
        if (carac.Length > 0 && val.Length > 0)
        {
            p.Add("carac", carac); p.Add("val", val);
            condicoes.Add("Id IN (SELECT ProdutoId FROM ProdutoCaracteristicas WHERE LOWER(Caracteristica)=LOWER(@carac) AND LOWER(Valor)=LOWER(@val))");
        }

        if (somenteAtivos) condicoes.Add("Ativo = 1");

        // Conditions are joined with AND; with no conditions, every product is counted and paged.
        string where = condicoes.Count > 0 ? "WHERE " + string.Join(" AND ", condicoes) : "";
        using var cn = Db.Abrir();
        // The count uses the same WHERE clause and parameters as the page query, so total is the
        // number of matches across all pages, not the page size.
        int total = cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Produtos " + where, p);
        var itens = cn.Query<Produto>($"SELECT * FROM Produtos {where} ORDER BY Nome LIMIT @tamanho OFFSET @offset", p).ToList();
        return new QuaviVex.Core.Models.PaginaProdutos(itens, total);
    }

    public static Produto? Obter(int id)
    {
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<Produto>("SELECT * FROM Produtos WHERE Id=@id", new { id });
    }

    /// <summary>Procura um produto por código de barras, código ou nome (nessa ordem).</summary>
    public static Produto? ObterPorReferencia(string? codigoBarras, string? codigo = null, string? nome = null)
    {
        using var cn = Db.Abrir();
        // This local helper shares cn. A blank value returns null without querying, and with LIMIT
        // 1 several matching rows yield whichever row the database returns first.
        Produto? Busca(string coluna, string? valor)
        {
            valor = (valor ?? "").Trim();
            if (valor.Length == 0) return null;
            return cn.Query<Produto>(
                $"SELECT * FROM Produtos WHERE LOWER({coluna}) = LOWER(@valor) LIMIT 1",
                new { valor }).FirstOrDefault();
        }

        // Each lookup runs only if the previous one found nothing, so a barcode match wins over a
        // code or name match.
        var p = Busca("CodigoBarras", codigoBarras)
             ?? Busca("Codigo", codigo)
             ?? Busca("Nome", nome);
        if (p != null) return p;

        // Última tentativa: variações sem zeros à esquerda (configurável em Configurações)
        string? semZeroGtin = SemZeroSeLigado(codigoBarras);
        string? semZeroCodigo = SemZeroSeLigado(codigo);
        return (semZeroGtin == null ? null : Busca("CodigoBarras", semZeroGtin))
            ?? (semZeroCodigo == null ? null : Busca("Codigo", semZeroCodigo));
    }

    /// <summary>Versão do termo sem zeros à esquerda — mas só se a opção estiver ligada.</summary>
    public static string? SemZeroSeLigado(string? termo)
    {
        string s = (termo ?? "").Trim();
        string semZero = CodigoBarras.SemZeroEsquerda(s);
        // Returns null when the shortened form equals the trimmed term, so callers add no extra
        // condition or query.
        if (semZero == s) return null;
        // Any failure while reading the configuration is treated as if the option were off.
        try { return ConfiguracaoPdvRepositorio.Atual().RemoverZeroEsquerdaCodigoBarras ? semZero : null; }
        catch { return null; }
    }

    /// <summary>Valores já usados nos produtos, para sugestões e troca em massa.</summary>
    public static IReadOnlyList<string> ValoresDistintos(string campo)
    {
        // campo is interpolated into the SQL, so only these seven exact, case-sensitive column
        // names are accepted; any other value gets an empty list.
        if (!new[] { "Ncm", "Cest", "Grupo", "Colecao", "TributacaoEstadual", "TributacaoFederal", "NaturezaReceita" }.Contains(campo))
            return Array.Empty<string>();
        using var cn = Db.Abrir();
        return cn.Query<string>($"SELECT DISTINCT {campo} FROM Produtos WHERE COALESCE({campo},'') <> '' ORDER BY {campo}").ToList();
    }

    public static void AtualizarPrecoVenda(int id, decimal precoVenda, decimal margem)
    {
        // The product is read before the update so the audit text can show the old name and price.
        // For an id with no row, both appear blank and the audit entry is still written.
        var antes = Obter(id);
        using var cn = Db.Abrir();
        cn.Execute("UPDATE Produtos SET PrecoVenda=@precoVenda, MargemLucro=@margem WHERE Id=@id",
            new { id, precoVenda, margem });
        AuditoriaRepositorio.Registrar("Produtos", "ALTERAR PREÇO", "Produto", id,
            $"Alterou preço de \"{antes?.Nome}\"",
            $"De R$ {antes?.PrecoVenda:N2} para R$ {precoVenda:N2}");
    }

    public static int Salvar(Produto p)
    {
        using var cn = Db.Abrir();
        // Id 0 marks a new product; any other value updates the row with that Id.
        if (p.Id == 0)
        {
            int novoId = cn.ExecuteScalar<int>(
            """
                INSERT INTO Produtos
                    (Codigo, CodigoBarras, Ativo, Nome, Descricao, Grupo, Subgrupo, Colecao, Classificacao,
                     PrecoVenda, PrecoAtacado, Custo, CustoMedio, MargemLucro,
                     UnidadeSaida, UnidadeEntrada, UnidadeEstocagem, UnidadeTributaria, FatorConversao,
                     Saldo, Bloqueado, SaldoIdeal,
                     CstIbsCbs, ClassFiscalIbsCbs, ReducaoIbsCbs, IsSujeito, CstIs, ClassTribIs, AliqIs, Ncm, Cest, TributacaoEstadual, TributacaoFederal,
                     NaturezaReceita, CodigoAjuste, CodigoAnp,
                     UnidadeEmbalagem, QtdEmbalagem, Referencia, Localizacao, ValidadePadrao, InfoExtraBalanca, Observacoes,
                     Pesavel, VendeFracionado, Composicao, ControlaGrade, ImprimirFicha, ControlaLote, PrecoNoPdv,
                     Madeira, PrecoMetroCubico, Largura, Espessura, Comprimento, ValorProducao)
                VALUES
                    (@Codigo, @CodigoBarras, @Ativo, @Nome, @Descricao, @Grupo, @Subgrupo, @Colecao, @Classificacao,
                     @PrecoVenda, @PrecoAtacado, @Custo, @CustoMedio, @MargemLucro,
                     @UnidadeSaida, @UnidadeEntrada, @UnidadeEstocagem, @UnidadeTributaria, @FatorConversao,
                     @Saldo, @Bloqueado, @SaldoIdeal,
                     @CstIbsCbs, @ClassFiscalIbsCbs, @ReducaoIbsCbs, @IsSujeito, @CstIs, @ClassTribIs, @AliqIs, @Ncm, @Cest, @TributacaoEstadual, @TributacaoFederal,
                     @NaturezaReceita, @CodigoAjuste, @CodigoAnp,
                     @UnidadeEmbalagem, @QtdEmbalagem, @Referencia, @Localizacao, @ValidadePadrao, @InfoExtraBalanca, @Observacoes,
                     @Pesavel, @VendeFracionado, @Composicao, @ControlaGrade, @ImprimirFicha, @ControlaLote, @PrecoNoPdv,
                     @Madeira, @PrecoMetroCubico, @Largura, @Espessura, @Comprimento, @ValorProducao) RETURNING Id;
                """, p);
            // A new product saved with Codigo '' gets its id as its code, so Id 57 gives Codigo
            // 57. A NULL Codigo is not matched by = ''.
            cn.Execute("UPDATE Produtos SET Codigo=@id WHERE Id=@id AND Codigo=''", new { id = novoId });
            return novoId;
        }

        cn.Execute(
            """
            UPDATE Produtos SET
                Codigo=@Codigo, CodigoBarras=@CodigoBarras, Ativo=@Ativo, Nome=@Nome, Descricao=@Descricao,
                Grupo=@Grupo, Subgrupo=@Subgrupo, Colecao=@Colecao, Classificacao=@Classificacao,
                PrecoVenda=@PrecoVenda, PrecoAtacado=@PrecoAtacado, Custo=@Custo, CustoMedio=@CustoMedio, MargemLucro=@MargemLucro,
                UnidadeSaida=@UnidadeSaida, UnidadeEntrada=@UnidadeEntrada, UnidadeEstocagem=@UnidadeEstocagem,
                UnidadeTributaria=@UnidadeTributaria, FatorConversao=@FatorConversao,
                Saldo=@Saldo, Bloqueado=@Bloqueado, SaldoIdeal=@SaldoIdeal,
                CstIbsCbs=@CstIbsCbs, ClassFiscalIbsCbs=@ClassFiscalIbsCbs, ReducaoIbsCbs=@ReducaoIbsCbs,
                IsSujeito=@IsSujeito, CstIs=@CstIs, ClassTribIs=@ClassTribIs, AliqIs=@AliqIs, Ncm=@Ncm, Cest=@Cest,
                TributacaoEstadual=@TributacaoEstadual, TributacaoFederal=@TributacaoFederal,
                NaturezaReceita=@NaturezaReceita, CodigoAjuste=@CodigoAjuste, CodigoAnp=@CodigoAnp,
                UnidadeEmbalagem=@UnidadeEmbalagem, QtdEmbalagem=@QtdEmbalagem, Referencia=@Referencia,
                Localizacao=@Localizacao, ValidadePadrao=@ValidadePadrao, InfoExtraBalanca=@InfoExtraBalanca, Observacoes=@Observacoes,
                Pesavel=@Pesavel, VendeFracionado=@VendeFracionado, Composicao=@Composicao,
                ControlaGrade=@ControlaGrade, ImprimirFicha=@ImprimirFicha, ControlaLote=@ControlaLote, PrecoNoPdv=@PrecoNoPdv,
                Madeira=@Madeira, PrecoMetroCubico=@PrecoMetroCubico, Largura=@Largura, Espessura=@Espessura, Comprimento=@Comprimento,
                ValorProducao=@ValorProducao
            WHERE Id=@Id
            """, p);
        // The Id passed in is returned whether or not a row was updated.
        return p.Id;
    }

    public static void Excluir(int id)
    {
        // The product is read before deletion so the audit entry can name it.
        var antes = Obter(id);
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM Produtos WHERE Id=@id", new { id });
        AuditoriaRepositorio.Registrar("Produtos", "EXCLUIR", "Produto", id, $"Excluiu o produto \"{antes?.Nome}\"", "");
    }
}
