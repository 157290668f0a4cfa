/*
 * Stores tax rules in the Tributacoes table and provides a built-in set of ready-made rules that
 * can be imported into it. Buscar pages and counts with one shared filter, Obter and
 * ObterPorDescricao load single rows, and Descricoes supplies lists of active descriptions,
 * optionally limited to one scope. ImportarModelos walks ModelosPadrao and uses ObterPorDescricao
 * to skip descriptions that already exist. It inserts the rest through Salvar, so a repeated run
 * adds nothing.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class TributacaoRepositorio
{
    public static PaginaTributacoes Buscar(string? termo, int pagina, int tamanho)
    {
        termo = (termo ?? "").Trim();
        // The page is clamped to at least 1 and the offset is (page − 1) × size, so page 2 with
        // size 25 skips 25 rows.
        pagina = Math.Max(1, pagina);
        int offset = (pagina - 1) * tamanho;
        string where = "";
        object param;
        if (termo.Length > 0)
        {
            where = "WHERE LOWER(Descricao) LIKE LOWER(@like) OR LOWER(Cst) LIKE LOWER(@like) OR LOWER(Csosn) LIKE LOWER(@like)";
            // The term matches anywhere inside the description, CST or CSOSN, ignoring case; a
            // blank term drops the filter and lists every rule, whether active or not.
            param = new { like = "%" + termo + "%", tamanho, offset };
        }
        else param = new { tamanho, offset };

        using var conn = Db.Abrir();
        // The count reuses the same where and param, so the returned total matches the filtered
        // rows the pager walks through.
        int total = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Tributacoes " + where, param);
        var itens = conn.Query<Tributacao>(
            "SELECT * FROM Tributacoes " + where + " ORDER BY Descricao LIMIT @tamanho OFFSET @offset", param).ToList();
        return new PaginaTributacoes(itens, total);
    }

    public static Tributacao? Obter(int id)
    {
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Tributacao>("SELECT * FROM Tributacoes WHERE Id=@id", new { id });
    }

    public static Tributacao? ObterPorDescricao(string descricao)
    {
        descricao = (descricao ?? "").Trim();
        // A null or blank description returns null without querying the database.
        if (descricao.Length == 0) return null;
        using var conn = Db.Abrir();
        // The comparison ignores case; when several rows share a description, active rows sort
        // first and then the lowest Id, and inactive rows are still found when no active row
        // matches.
        return conn.QueryFirstOrDefault<Tributacao>(
            "SELECT * FROM Tributacoes WHERE LOWER(Descricao)=LOWER(@d) ORDER BY Ativo DESC, Id LIMIT 1", new { d = descricao });
    }

    /// <summary>Descrições disponíveis (ativas) para uso/sugestão, com filtro opcional por escopo.</summary>
    public static IReadOnlyList<string> Descricoes(string? escopo = null)
    {
        escopo = (escopo ?? "").Trim();
        using var conn = Db.Abrir();
        // A blank or null scope returns descriptions from every scope; otherwise the scope must
        // match apart from case, so "federal" finds rows stored as "Federal". Rows with Ativo 0
        // never appear.
        if (escopo.Length == 0)
            return conn.Query<string>("SELECT Descricao FROM Tributacoes WHERE Ativo <> 0 ORDER BY Descricao").ToList();
        return conn.Query<string>(
            "SELECT Descricao FROM Tributacoes WHERE Ativo <> 0 AND LOWER(Escopo)=LOWER(@e) ORDER BY Descricao", new { e = escopo }).ToList();
    }

    public static int Salvar(Tributacao t)
    {
        using var conn = Db.Abrir();
        // Id 0 means insert, and the generated Id is returned without being copied into t. Any
        // other Id updates that row; if no row has that Id, nothing changes, but the same Id is
        // still returned.
        if (t.Id == 0)
        {
            return conn.ExecuteScalar<int>(@"
                INSERT INTO Tributacoes
                    (Descricao, Ativo, Escopo, Cst, Csosn, Origem, Cfop, AliquotaIcms, ReducaoBc, Mva, AliquotaPis, AliquotaCofins, AliquotaIpi, Observacoes)
                VALUES
                    (@Descricao, @Ativo, @Escopo, @Cst, @Csosn, @Origem, @Cfop, @AliquotaIcms, @ReducaoBc, @Mva, @AliquotaPis, @AliquotaCofins, @AliquotaIpi, @Observacoes) RETURNING Id;", t);
        }
        conn.Execute(@"
            UPDATE Tributacoes SET
                Descricao=@Descricao, Ativo=@Ativo, Escopo=@Escopo, Cst=@Cst, Csosn=@Csosn, Origem=@Origem, Cfop=@Cfop,
                AliquotaIcms=@AliquotaIcms, ReducaoBc=@ReducaoBc, Mva=@Mva, AliquotaPis=@AliquotaPis,
                AliquotaCofins=@AliquotaCofins, AliquotaIpi=@AliquotaIpi, Observacoes=@Observacoes
            WHERE Id=@Id", t);
        return t.Id;
    }

    public static void Excluir(int id)
    {
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Tributacoes WHERE Id=@id", new { id });
    }

    /// <summary>Modelos de tributação já preenchidos: CST/CSOSN e CFOP
    /// (ICMS) + PIS/COFINS obrigatórios em todo item de NF-e. Para regime Normal, a ALÍQUOTA de ICMS
    /// depende da UF — o modelo deixa em branco e orienta definir depois.</summary>
    public static IReadOnlyList<Tributacao> ModelosPadrao() => new List<Tributacao>
    {
        // --- Simples Nacional: alíquota do ICMS já está no DAS; na nota o ICMS sai zerado ---
        new() { Descricao = "Simples — Venda interna", Escopo = "Estadual", Csosn = "102", Cfop = "5102", Origem = "0", Observacoes = "Simples Nacional, revenda dentro do estado (CSOSN 102, sem crédito)." },
        new() { Descricao = "Simples — Venda interestadual", Escopo = "Estadual", Csosn = "102", Cfop = "6102", Origem = "0", Observacoes = "Simples Nacional, revenda para outro estado." },
        new() { Descricao = "Simples — Produção própria (interna)", Escopo = "Estadual", Csosn = "102", Cfop = "5101", Origem = "0", Observacoes = "Simples Nacional, venda de produto FABRICADO pelo estabelecimento (CFOP 5101)." },
        new() { Descricao = "Simples — Produção própria (interestadual)", Escopo = "Estadual", Csosn = "102", Cfop = "6101", Origem = "0", Observacoes = "Simples Nacional, produto fabricado vendido para outro estado." },
        new() { Descricao = "Simples — ST interna (substituído)", Escopo = "Estadual", Csosn = "500", Cfop = "5405", Origem = "0", Observacoes = "Produto já tributado por ST (cimento, ferro, PVC, tintas...). Revenda dentro do estado — sem cálculo de ST." },
        new() { Descricao = "Simples — ST interestadual (substituído)", Escopo = "Estadual", Csosn = "500", Cfop = "6404", Origem = "0", Observacoes = "Produto já tributado por ST. Venda para outro estado." },
        new() { Descricao = "Simples — Isento / Não tributado", Escopo = "Estadual", Csosn = "400", Cfop = "5102", Origem = "0", Observacoes = "Mercadoria não tributada no Simples (CSOSN 400)." },

        // --- Regime Normal: a ALÍQUOTA de ICMS é definida em seguida conforme a UF ---
        new() { Descricao = "Normal — Venda interna", Escopo = "Estadual", Cst = "00", Cfop = "5102", Origem = "0", Observacoes = "Regime Normal, tributado integralmente (CST 00). Defina a ALÍQUOTA de ICMS da sua UF." },
        new() { Descricao = "Normal — Venda interestadual", Escopo = "Estadual", Cst = "00", Cfop = "6102", Origem = "0", Observacoes = "Regime Normal, venda para outro estado (CST 00). Defina a alíquota interestadual." },
        new() { Descricao = "Normal — Produção própria (interna)", Escopo = "Estadual", Cst = "00", Cfop = "5101", Origem = "0", Observacoes = "Regime Normal, produto FABRICADO pelo estabelecimento (CFOP 5101). Defina a alíquota." },
        new() { Descricao = "Normal — ST interna (substituído)", Escopo = "Estadual", Cst = "60", Cfop = "5405", Origem = "0", Observacoes = "Produto com ICMS já retido por ST (CST 60). Revenda dentro do estado — sem cálculo." },
        new() { Descricao = "Normal — ST interestadual (substituído)", Escopo = "Estadual", Cst = "60", Cfop = "6404", Origem = "0", Observacoes = "Produto com ICMS já retido por ST (CST 60). Venda para outro estado." },
        new() { Descricao = "Normal — Isento", Escopo = "Estadual", Cst = "40", Cfop = "5102", Origem = "0", Observacoes = "Operação isenta de ICMS (CST 40)." },
        new() { Descricao = "Normal — Não tributada", Escopo = "Estadual", Cst = "41", Cfop = "5102", Origem = "0", Observacoes = "Operação não tributada (CST 41)." },

        // --- PIS/COFINS (escopo Federal, obrigatórios em todo item de NF-e) ---
        new() { Descricao = "Federal — Simples Nacional (no DAS)", Escopo = "Federal",
                AliquotaPis = 0, AliquotaCofins = 0, Observacoes = "Simples Nacional: PIS/COFINS já estão no DAS — saem zerados na nota." },
        new() { Descricao = "Federal — Lucro Presumido (0,65% / 3%)", Escopo = "Federal",
                AliquotaPis = 0.65m, AliquotaCofins = 3m, Observacoes = "Regime cumulativo (Lucro Presumido): PIS 0,65% e COFINS 3%." },
        new() { Descricao = "Federal — Lucro Real (1,65% / 7,6%)", Escopo = "Federal",
                AliquotaPis = 1.65m, AliquotaCofins = 7.6m, Observacoes = "Regime não-cumulativo (Lucro Real): PIS 1,65% e COFINS 7,6%." },
        new() { Descricao = "Federal — Monofásico / alíquota zero", Escopo = "Federal",
                AliquotaPis = 0, AliquotaCofins = 0, Observacoes = "Produto monofásico ou de alíquota zero (combustível, bebida fria, autopeças...). PIS/COFINS zerados na saída." },
    };

    /// <summary>Importa os modelos padrão que ainda não existem (compara pela descrição). Devolve quantos inseriu.</summary>
    public static int ImportarModelos()
    {
        int inseridos = 0;
        // ModelosPadrao builds a fresh list on each call, so setting Ativo on its items changes no
        // shared state. There are 18 models, so a first run on an empty table returns 18 and an
        // immediate second run returns 0.
        foreach (var m in ModelosPadrao())
        {
            // Any existing row with the same description, even an inactive one, counts as present,
            // so a rule the user has already edited under that name is never overwritten.
            if (ObterPorDescricao(m.Descricao) != null) continue;
            // Imported models are marked active so that they show up in Descricoes, which lists
            // only active rows.
            m.Ativo = true;
            // Each save opens its own connection with no enclosing transaction; if one insert
            // fails, the earlier ones stay and the exception ends the loop.
            Salvar(m);
            inseridos++;
        }
        // Returns only the number newly inserted, not the number of models offered.
        return inseridos;
    }
}
