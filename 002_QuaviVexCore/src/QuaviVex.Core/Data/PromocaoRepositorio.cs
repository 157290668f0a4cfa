/*
 * Persists promotions and their target items. Headers and items live in separate tables linked by
 * PromocaoId. Deletion and item replacement each run in one transaction, so header and items
 * change together. Ativas followed by ItensDe fetches every active promotion and its items in two
 * queries.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class PromocaoRepositorio
{
    public static List<Promocao> Listar()
    {
        using var cn = Db.Abrir();
        // Active promotions come first, then newest id.
        return cn.Query<Promocao>("SELECT * FROM Promocoes ORDER BY Ativa DESC, Id DESC").ToList();
    }

    public static Promocao? Obter(int id)
    {
        if (id <= 0) return null;
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<Promocao>("SELECT * FROM Promocoes WHERE Id=@id", new { id });
    }

    public static int Salvar(Promocao p)
    {
        using var cn = Db.Abrir();
        // Ativa is sent as 1 or 0. The same parameter object serves both the insert and the
        // update.
        var prm = new { p.Nome, Ativa = p.Ativa ? 1 : 0, p.DataInicio, p.DataFim, p.Tipo, p.SacolaQtd, p.SacolaPreco, p.SacolaModo, p.SacolaMaxPorProduto, p.Id };
        // Id 0 means a new row, and the generated id is written back into p and returned. Any
        // other id updates that row, and an id that matches no row changes nothing but is still
        // returned.
        if (p.Id == 0)
            return p.Id = cn.ExecuteScalar<int>(@"INSERT INTO Promocoes (Nome, Ativa, DataInicio, DataFim, Tipo, SacolaQtd, SacolaPreco, SacolaModo, SacolaMaxPorProduto)
                  VALUES (@Nome, @Ativa, @DataInicio, @DataFim, @Tipo, @SacolaQtd, @SacolaPreco, @SacolaModo, @SacolaMaxPorProduto) RETURNING Id", prm);
        cn.Execute(@"UPDATE Promocoes SET Nome=@Nome, Ativa=@Ativa, DataInicio=@DataInicio, DataFim=@DataFim,
                     Tipo=@Tipo, SacolaQtd=@SacolaQtd, SacolaPreco=@SacolaPreco, SacolaModo=@SacolaModo, SacolaMaxPorProduto=@SacolaMaxPorProduto WHERE Id=@Id", prm);
        return p.Id;
    }

    public static void Excluir(int id)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // Items are deleted before the header inside one transaction, so a failure leaves both in
        // place.
        cn.Execute("DELETE FROM PromocaoItens WHERE PromocaoId=@id", new { id }, tx);
        cn.Execute("DELETE FROM Promocoes WHERE Id=@id", new { id }, tx);
        tx.Commit();
    }

    public static List<PromocaoItem> Itens(int promocaoId)
    {
        using var cn = Db.Abrir();
        return cn.Query<PromocaoItem>("SELECT * FROM PromocaoItens WHERE PromocaoId=@id ORDER BY Id", new { id = promocaoId }).ToList();
    }

    public static void SalvarItens(int promocaoId, IEnumerable<PromocaoItem> itens)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        cn.Execute("DELETE FROM PromocaoItens WHERE PromocaoId=@id", new { id = promocaoId }, tx);
        foreach (var i in itens.Where(i => i.Alvo == "TODOS" || i.ProdutoId > 0 || !string.IsNullOrWhiteSpace(i.Grupo)))
            cn.Execute(@"INSERT INTO PromocaoItens (PromocaoId, Alvo, ProdutoId, Grupo, TipoDesconto, Valor)
                         VALUES (@p, @Alvo, @ProdutoId, @Grupo, @TipoDesconto, @Valor)",
                new { p = promocaoId, i.Alvo, i.ProdutoId, i.Grupo, i.TipoDesconto, i.Valor }, tx);
        tx.Commit();
    }

    public static List<Promocao> Ativas()
    {
        using var cn = Db.Abrir();
        return cn.Query<Promocao>("SELECT * FROM Promocoes WHERE Ativa=1").ToList();
    }

    public static List<PromocaoItem> ItensDe(IEnumerable<int> promocaoIds)
    {
        // Non-positive and repeated ids are removed, and an empty result returns without a query.
        var ids = promocaoIds.Where(i => i > 0).Distinct().ToArray();
        if (ids.Length == 0) return new List<PromocaoItem>();
        using var cn = Db.Abrir();
        return cn.Query<PromocaoItem>("SELECT * FROM PromocaoItens WHERE PromocaoId = ANY(@ids)", new { ids }).ToList();
    }
}
