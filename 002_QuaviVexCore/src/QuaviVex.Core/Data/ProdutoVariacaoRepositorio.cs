/*
 * Reads and writes the variations of a product and their characteristic/value pairs through
 * Dapper, opening a new connection per call through Db.Abrir. DoProduto and Salvar load variation
 * rows first and then attach their ProdutoVariacaoValores rows by variation id. Salvar reconciles
 * an incoming list against the stored rows inside one transaction and then recomputes the
 * product's Saldo. GerarCombinacoes builds every combination of characteristic values in memory,
 * reusing data from existing variations with a matching Chave. The remaining methods are read-only
 * queries for a report, barcode lookup and stock totals filtered by a characteristic value.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class ProdutoVariacaoRepositorio
{
    /// <summary>
    /// Uses two queries instead of a join: the variations ordered by Descricao, then every value
    /// row of the product, attached to its variation through the Id dictionary; value rows whose
    /// VariacaoId is not in the list are ignored.
    /// </summary>
    public static List<ProdutoVariacao> DoProduto(int produtoId)
    {
        using var cn = Db.Abrir();
        var lista = cn.Query<ProdutoVariacao>(
            "SELECT Id, ProdutoId, Descricao, CodigoBarras, Saldo, PrecoVenda, Ativo FROM ProdutoVariacoes WHERE ProdutoId=@id ORDER BY Descricao",
            new { id = produtoId }).ToList();
        // With no variations there is nothing to attach values to, so the second query is skipped.
        if (lista.Count == 0) return lista;
        var porId = lista.ToDictionary(v => v.Id);
        var linhas = cn.Query<(int VariacaoId, string Caracteristica, string Valor)>(
            "SELECT VariacaoId, Caracteristica, Valor FROM ProdutoVariacaoValores WHERE ProdutoId=@id", new { id = produtoId });
        foreach (var l in linhas)
            if (porId.TryGetValue(l.VariacaoId, out var v))
                v.Valores.Add(new ProdutoCaracteristica { Caracteristica = l.Caracteristica, Valor = l.Valor });
        return lista;
    }

    /// <summary>
    /// Each incoming item is matched to a stored row by Id, or failing that by Chave, and updated;
    /// otherwise it is inserted. Its values are then replaced. Stored rows left unmatched are
    /// deleted or deactivated. Saldo is never taken from the input: updates leave it alone and
    /// inserts start at 0.
    /// </summary>
    public static void Salvar(int produtoId, IEnumerable<ProdutoVariacao> variacoes)
    {
        // Non-positive ids return silently, before any connection is opened.
        if (produtoId <= 0) return;
        var lista = variacoes.ToList();
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();

        // Values are attached to the loaded rows before the porChave index is built, so each
        // object is complete when its Chave is read.
        var existentes = cn.Query<ProdutoVariacao>(
            "SELECT Id, ProdutoId, Descricao, CodigoBarras, Saldo, PrecoVenda, Ativo FROM ProdutoVariacoes WHERE ProdutoId=@id",
            new { id = produtoId }, tx).ToList();
        foreach (var l in cn.Query<(int VariacaoId, string Caracteristica, string Valor)>(
            "SELECT VariacaoId, Caracteristica, Valor FROM ProdutoVariacaoValores WHERE ProdutoId=@id", new { id = produtoId }, tx))
            existentes.FirstOrDefault(x => x.Id == l.VariacaoId)?.Valores.Add(new ProdutoCaracteristica { Caracteristica = l.Caracteristica, Valor = l.Valor });

        var porId = existentes.ToDictionary(e => e.Id);
        // Case-insensitive; if two stored rows share a Chave, the later one in query order wins
        // because the indexer overwrites.
        var porChave = new Dictionary<string, ProdutoVariacao>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in existentes) porChave[e.Chave] = e;

        // Ids updated or inserted in this call; every stored row outside this set is deleted or
        // deactivated afterwards.
        var manter = new HashSet<int>();
        foreach (var v in lista)
        {
            ProdutoVariacao? atual = null;
            // An Id match wins. A positive Id not found among this product's rows falls through to
            // the Chave lookup, so a row of another product is never updated here.
            if (v.Id > 0 && porId.TryGetValue(v.Id, out var porIdAchado)) atual = porIdAchado;
            else if (porChave.TryGetValue(v.Chave, out var porChaveAchado)) atual = porChaveAchado;

            int varId;
            if (atual != null)
            {
                varId = atual.Id;
                // Saldo is not in the SET list, so a stored balance survives the edit; Ativo is
                // written as 1 or 0.
                cn.Execute(
                    "UPDATE ProdutoVariacoes SET Descricao=@Descricao, CodigoBarras=@CodigoBarras, PrecoVenda=@PrecoVenda, Ativo=@Ativo WHERE Id=@Id",
                    new { v.Descricao, v.CodigoBarras, v.PrecoVenda, Ativo = v.Ativo ? 1 : 0, Id = varId }, tx);
            }
            else
            {
                // ExecuteScalar reads the new key that RETURNING Id yields, and that key is used
                // for the value rows below.
                varId = cn.ExecuteScalar<int>(
                    @"INSERT INTO ProdutoVariacoes (ProdutoId, Descricao, CodigoBarras, Saldo, PrecoVenda, Ativo)
                      VALUES (@ProdutoId, @Descricao, @CodigoBarras, 0, @PrecoVenda, @Ativo) RETURNING Id",
                    new { ProdutoId = produtoId, v.Descricao, v.CodigoBarras, v.PrecoVenda, Ativo = v.Ativo ? 1 : 0 }, tx);
            }

            // Values are replaced, not diffed: all rows of this variation are deleted and the
            // incoming ones are inserted trimmed. If two incoming items resolve to the same stored
            // row, the last one's fields and values remain.
            cn.Execute("DELETE FROM ProdutoVariacaoValores WHERE VariacaoId=@vid", new { vid = varId }, tx);
            foreach (var c in v.Valores)
                cn.Execute(
                    "INSERT INTO ProdutoVariacaoValores (VariacaoId, ProdutoId, Caracteristica, Valor) VALUES (@vid, @pid, @c, @val)",
                    new { vid = varId, pid = produtoId, c = c.Caracteristica.Trim(), val = c.Valor.Trim() }, tx);

            manter.Add(varId);
        }

        foreach (var e in existentes)
        {
            if (manter.Contains(e.Id)) continue;
            // A variation counts as used if any stock movement references it.
            var usada = cn.ExecuteScalar<int>("SELECT COUNT(*) FROM MovimentacoesEstoque WHERE VariacaoId=@id", new { id = e.Id }, tx) > 0;
            // Example: an unmatched row with Saldo 0 and no movements is deleted with its values;
            // one with Saldo 5, or with Saldo 0 and one movement, only gets Ativo=0.
            if (e.Saldo == 0 && !usada)
            {
                // Value rows go first so none is left pointing at the removed variation.
                cn.Execute("DELETE FROM ProdutoVariacaoValores WHERE VariacaoId=@id", new { id = e.Id }, tx);
                cn.Execute("DELETE FROM ProdutoVariacoes WHERE Id=@id", new { id = e.Id }, tx);
            }
            else
                cn.Execute("UPDATE ProdutoVariacoes SET Ativo=0 WHERE Id=@id", new { id = e.Id }, tx);
        }

        // The product's Saldo becomes the sum over all its variations, deactivated ones included,
        // e.g. 3 + 0 + 2 = 5; COALESCE gives 0 when none remain.
        cn.Execute("UPDATE Produtos SET Saldo = (SELECT COALESCE(SUM(Saldo),0) FROM ProdutoVariacoes WHERE ProdutoId=@id) WHERE Id=@id",
            new { id = produtoId }, tx);
        // Nothing is persisted unless this commit is reached; an exception before it disposes the
        // transaction uncommitted, which rolls it back.
        tx.Commit();
    }

    /// <summary>
    /// The SQL column aliases below must match these positional names for Dapper to map the rows.
    /// </summary>
    public sealed record LinhaGradeRelatorio(string Produto, string Variacao, decimal Saldo, decimal Custo, string CodigoBarras);
    public sealed record VariacaoConsulta(int Id, int ProdutoId, string ProdutoNome, string Codigo, string Descricao, string CodigoBarras, decimal Saldo, decimal PrecoVenda, decimal PrecoProduto);

    /// <summary>
    /// Lists every variation, active or not, of products with ControlaGrade = 1; Custo comes from
    /// the product, and a null cost becomes 0.
    /// </summary>
    public static List<LinhaGradeRelatorio> TodasParaRelatorio()
    {
        using var cn = Db.Abrir();
        return cn.Query<LinhaGradeRelatorio>(
            @"
            SELECT p.Nome AS Produto, v.Descricao AS Variacao, v.Saldo AS Saldo,
                   COALESCE(p.Custo,0) AS Custo, v.CodigoBarras AS CodigoBarras
            FROM ProdutoVariacoes v
            JOIN Produtos p ON p.Id = v.ProdutoId
            WHERE COALESCE(p.ControlaGrade,0) = 1
            ORDER BY p.Nome, v.Descricao").ToList();
    }

    /// <summary>
    /// Exact, case-insensitive barcode match on active variations, capped at 20 rows; null or blank
    /// input returns an empty list without a query, and variations with an empty barcode never
    /// match.
    /// </summary>
    public static List<VariacaoConsulta> AcharPorBarras(string barras)
    {
        barras = (barras ?? "").Trim();
        if (barras.Length == 0) return new List<VariacaoConsulta>();
        using var cn = Db.Abrir();
        // A local static function, so the same query can run first with the given code and then
        // with the alternative.
        static List<VariacaoConsulta> q(System.Data.Common.DbConnection conn, string b) => conn.Query<VariacaoConsulta>(
            @"
            SELECT v.Id, v.ProdutoId, p.Nome AS ProdutoNome, p.Codigo AS Codigo, v.Descricao,
                   v.CodigoBarras, v.Saldo, v.PrecoVenda, p.PrecoVenda AS PrecoProduto
            FROM ProdutoVariacoes v
            JOIN Produtos p ON p.Id = v.ProdutoId
            WHERE v.Ativo = 1 AND v.CodigoBarras <> '' AND LOWER(v.CodigoBarras) = LOWER(@b)
            ORDER BY v.Descricao
            LIMIT 20", new { b }).ToList();
        var lista = q(cn, barras);
        if (lista.Count == 0)
        {
            // The alternative from ProdutoRepositorio.SemZeroSeLigado is tried only when nothing
            // matched; a null result means no retry, and the empty list is returned.
            var sz = ProdutoRepositorio.SemZeroSeLigado(barras);
            if (sz != null) lista = q(cn, sz);
        }
        return lista;
    }

    /// <summary>
    /// Non-positive and duplicate ids are dropped, and an empty set returns without a query. Only
    /// active variations are returned, each with its product's own PrecoVenda as PrecoProduto.
    /// </summary>
    public static List<VariacaoConsulta> DeProdutos(IEnumerable<int> produtoIds)
    {
        var ids = produtoIds.Where(i => i > 0).Distinct().ToArray();
        if (ids.Length == 0) return new List<VariacaoConsulta>();
        using var cn = Db.Abrir();
        return cn.Query<VariacaoConsulta>(
            @"
            SELECT v.Id, v.ProdutoId, p.Nome AS ProdutoNome, p.Codigo AS Codigo, v.Descricao,
                   v.CodigoBarras, v.Saldo, v.PrecoVenda, p.PrecoVenda AS PrecoProduto
            FROM ProdutoVariacoes v
            JOIN Produtos p ON p.Id = v.ProdutoId
            WHERE v.ProdutoId = ANY(@ids) AND v.Ativo = 1
            ORDER BY p.Nome, v.Descricao", new { ids }).ToList();
    }

    /// <summary>
    /// Non-positive ids return 0 without a query; a missing row also gives 0, because Dapper's
    /// ExecuteScalar returns default for no result. The value is read as double and converted to
    /// decimal.
    /// </summary>
    public static decimal SaldoDaVariacao(int variacaoId)
    {
        if (variacaoId <= 0) return 0;
        using var cn = Db.Abrir();
        return (decimal)cn.ExecuteScalar<double>(
            "SELECT COALESCE(Saldo,0) FROM ProdutoVariacoes WHERE Id=@id",
            new { id = variacaoId });
    }

    /// <summary>
    /// Sums, per product, the balances of variations that carry the given characteristic and value,
    /// compared case-insensitively. Products with no matching variation are absent from the
    /// dictionary, not mapped to 0.
    /// </summary>
    public static Dictionary<int, decimal> SaldoFiltrado(IEnumerable<int> produtoIds, string caracteristica, string valor)
    {
        var ids = produtoIds.Where(i => i > 0).Distinct().ToArray();
        var dict = new Dictionary<int, decimal>();
        if (ids.Length == 0) return dict;
        using var cn = Db.Abrir();
        var linhas = cn.Query<(int ProdutoId, decimal Saldo)>(
            @"SELECT v.ProdutoId, COALESCE(SUM(v.Saldo),0) AS Saldo
              FROM ProdutoVariacoes v
              JOIN ProdutoVariacaoValores vv ON vv.VariacaoId = v.Id
              WHERE v.ProdutoId = ANY(@ids) AND LOWER(vv.Caracteristica)=LOWER(@c) AND LOWER(vv.Valor)=LOWER(@val)
              GROUP BY v.ProdutoId", new { ids, c = caracteristica, val = valor });
        foreach (var l in linhas) dict[l.ProdutoId] = l.Saldo;
        return dict;
    }

    /// <summary>
    /// Adds the balances of matching variations to the product-level Saldo of products with
    /// ControlaGrade 0 whose ProdutoCaracteristicas match. Example: 4 units in a matching variation
    /// plus 6 in such a product give 10.
    /// </summary>
    public static decimal TotalFiltrado(string caracteristica, string valor)
    {
        using var cn = Db.Abrir();
        var grade = cn.ExecuteScalar<decimal>(
            @"SELECT COALESCE(SUM(v.Saldo),0)
              FROM ProdutoVariacoes v
              JOIN ProdutoVariacaoValores vv ON vv.VariacaoId = v.Id
              WHERE LOWER(vv.Caracteristica)=LOWER(@c) AND LOWER(vv.Valor)=LOWER(@val)",
            new { c = caracteristica, val = valor });
        var simples = cn.ExecuteScalar<decimal>(
            @"SELECT COALESCE(SUM(p.Saldo),0) FROM Produtos p
              WHERE COALESCE(p.ControlaGrade,0)=0
                AND p.Id IN (SELECT ProdutoId FROM ProdutoCaracteristicas
                             WHERE LOWER(Caracteristica)=LOWER(@c) AND LOWER(Valor)=LOWER(@val))",
            new { c = caracteristica, val = valor });
        return grade + simples;
    }

    /// <summary>
    /// Builds the variations in memory without saving them.
    /// </summary>
    public static List<ProdutoVariacao> GerarCombinacoes(int produtoId,
        IReadOnlyList<ProdutoCaracteristica> caracteristicas, IEnumerable<ProdutoVariacao> existentes)
    {
        // Blank pairs are dropped. Names are grouped case-insensitively and sorted, so axis order,
        // and with it Descricao, does not depend on input order. Values keep first-seen order and
        // are deduplicated case-sensitively after Trim.
        var eixos = caracteristicas
            .Where(c => !string.IsNullOrWhiteSpace(c.Caracteristica) && !string.IsNullOrWhiteSpace(c.Valor))
            .GroupBy(c => c.Caracteristica.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Nome: g.Key, Valores: g.Select(x => x.Valor.Trim()).Distinct().ToList()))
            .Where(e => e.Valores.Count > 0)
            .ToList();

        var existentesMap = existentes.ToDictionary(v => v.Chave, StringComparer.OrdinalIgnoreCase);
        var result = new List<ProdutoVariacao>();
        // With no usable axis there is no combination, so an empty list is returned.
        if (eixos.Count == 0) return result;

        // Starts from one empty combination and extends every combination with every value of each
        // axis in turn. Example: Cor {Azul, Preto} and Tamanho {P, M, G} give 2 × 3 = 6 lists, the
        // first being "Azul / P".
        var combos = new List<List<ProdutoCaracteristica>> { new() };
        foreach (var eixo in eixos)
        {
            var novo = new List<List<ProdutoCaracteristica>>();
            foreach (var baseC in combos)
                foreach (var val in eixo.Valores)
                {
                    // Copies the base list, so combinations that share a prefix do not share one
                    // list instance.
                    var lista = new List<ProdutoCaracteristica>(baseC)
                        { new ProdutoCaracteristica { Caracteristica = eixo.Nome, Valor = val } };
                    novo.Add(lista);
                }
            combos = novo;
        }

        foreach (var c in combos)
        {
            var v = new ProdutoVariacao
            {
                ProdutoId = produtoId,
                Descricao = string.Join(" / ", c.Select(x => x.Valor)),
                Valores = c
            };
            // A combination whose Chave matches an existing variation takes its Id, Saldo,
            // barcode, price and Ativo, so Salvar updates that row instead of inserting one.
            // Existing variations that match no combination are not returned.
            if (existentesMap.TryGetValue(v.Chave, out var ex))
            {
                v.Id = ex.Id;
                v.Saldo = ex.Saldo;
                v.CodigoBarras = ex.CodigoBarras;
                v.PrecoVenda = ex.PrecoVenda;
                v.Ativo = ex.Ativo;
            }
            result.Add(v);
        }
        return result;
    }
}
