/*
 * Stores price tables and their fixed prices per product and variation, which
 * PrecoContexto.CarregarTabela reads through Itens. Saving a table marked Padrao first clears the
 * flag on every table in the same transaction, so afterwards only the saved table carries it.
 * Deleting a table and replacing its items are also single transactions.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class TabelaPrecoRepositorio
{
    public static List<TabelaPreco> Listar(bool somenteAtivas = false)
    {
        using var cn = Db.Abrir();
        // Default tables sort first, then by name. somenteAtivas adds the Ativa=1 filter.
        var sql = "SELECT * FROM TabelasPreco" + (somenteAtivas ? " WHERE Ativa=1" : "") + " ORDER BY Padrao DESC, Nome";
        return cn.Query<TabelaPreco>(sql).ToList();
    }

    public static TabelaPreco? Obter(int id)
    {
        if (id <= 0) return null;
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<TabelaPreco>("SELECT * FROM TabelasPreco WHERE Id=@id", new { id });
    }

    public static TabelaPreco? Padrao()
    {
        using var cn = Db.Abrir();
        // Only an active default table qualifies. If several have the flag, the lowest id wins,
        // and null is returned when none exists.
        return cn.QueryFirstOrDefault<TabelaPreco>("SELECT * FROM TabelasPreco WHERE Padrao=1 AND Ativa=1 ORDER BY Id LIMIT 1");
    }

    public static int Salvar(TabelaPreco t)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // Clearing runs before the insert or update, so the saved row's own Padrao=1 is written
        // afterwards and kept.
        if (t.Padrao) cn.Execute("UPDATE TabelasPreco SET Padrao=0", transaction: tx);
        if (t.Id == 0)
        {
            // A new table's generated id is written into t. An existing table is updated by its
            // id.
            t.Id = cn.ExecuteScalar<int>("INSERT INTO TabelasPreco (Nome, Ativa, Padrao, AjustePct) VALUES (@Nome, @Ativa, @Padrao, @AjustePct) RETURNING Id",
                new { t.Nome, Ativa = t.Ativa ? 1 : 0, Padrao = t.Padrao ? 1 : 0, t.AjustePct }, tx);
        }
        else
            cn.Execute("UPDATE TabelasPreco SET Nome=@Nome, Ativa=@Ativa, Padrao=@Padrao, AjustePct=@AjustePct WHERE Id=@Id",
                new { t.Nome, Ativa = t.Ativa ? 1 : 0, Padrao = t.Padrao ? 1 : 0, t.AjustePct, t.Id }, tx);
        tx.Commit();
        return t.Id;
    }

    public static void Excluir(int id)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        cn.Execute("DELETE FROM TabelaPrecoItens WHERE TabelaId=@id", new { id }, tx);
        cn.Execute("DELETE FROM TabelasPreco WHERE Id=@id", new { id }, tx);
        tx.Commit();
    }

    public static List<TabelaPrecoItem> Itens(int tabelaId)
    {
        using var cn = Db.Abrir();
        return cn.Query<TabelaPrecoItem>("SELECT * FROM TabelaPrecoItens WHERE TabelaId=@id ORDER BY Id", new { id = tabelaId }).ToList();
    }

    /// <summary>Substitui os itens da tabela pelos fornecidos.</summary>
    public static void SalvarItens(int tabelaId, IEnumerable<TabelaPrecoItem> itens)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        cn.Execute("DELETE FROM TabelaPrecoItens WHERE TabelaId=@id", new { id = tabelaId }, tx);
        // Items with ProdutoId 0 or less are skipped. The old items are deleted in the same
        // transaction, so if an insert throws, the uncommitted transaction is rolled back and the
        // previous list stays.
        foreach (var i in itens.Where(i => i.ProdutoId > 0))
            cn.Execute("INSERT INTO TabelaPrecoItens (TabelaId, ProdutoId, VariacaoId, Preco) VALUES (@t, @p, @v, @preco)",
                new { t = tabelaId, p = i.ProdutoId, v = i.VariacaoId, preco = i.Preco }, tx);
        tx.Commit();
    }
}
