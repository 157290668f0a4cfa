/*
 * Stores characteristic/value pairs per product in the ProdutoCaracteristicas table and reads them
 * back for one product, for many products, or as a set of matching product ids. Each method works
 * on its own connection inside a using block, so no state is shared between calls. Salvar replaces
 * a product's whole set, so readers see the last saved list rather than an accumulation.
 */
using System.Linq;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class ProdutoCaracteristicaRepositorio
{
    /// <summary>
    /// Only the two text columns are selected, so the returned objects carry no product id; rows
    /// come sorted by characteristic, then by value.
    /// </summary>
    public static IReadOnlyList<ProdutoCaracteristica> Obter(int produtoId)
    {
        using var cn = Db.Abrir();
        return cn.Query<ProdutoCaracteristica>(
            "SELECT Caracteristica, Valor FROM ProdutoCaracteristicas WHERE ProdutoId=@id ORDER BY Caracteristica, Valor",
            new { id = produtoId }).AsList();
    }

    public static void Salvar(int produtoId, IEnumerable<ProdutoCaracteristica> caracteristicas)
    {
        // Ids of zero or less are ignored, so a product not yet saved gets no rows.
        if (produtoId <= 0) return;
        using var cn = Db.Abrir();
        // The existing set is removed first, which makes the input list the complete new set;
        // duplicate pairs in the input are not filtered here.
        cn.Execute("DELETE FROM ProdutoCaracteristicas WHERE ProdutoId=@id", new { id = produtoId });
        foreach (var c in caracteristicas)
        {
            string carac = (c.Caracteristica ?? "").Trim();
            string val = (c.Valor ?? "").Trim();
            // Pairs whose name or value is blank after trimming are skipped instead of stored.
            if (carac.Length == 0 || val.Length == 0) continue;
            cn.Execute("INSERT INTO ProdutoCaracteristicas (ProdutoId, Caracteristica, Valor) VALUES (@id, @carac, @val)",
                new { id = produtoId, carac, val });
        }
    }

    /// <summary>Ids de produtos que têm uma característica com determinado valor (para filtrar a busca).</summary>
    public static HashSet<int> IdsComValor(string caracteristica, string valor)
    {
        using var cn = Db.Abrir();
        // Matching is exact on both columns but ignores case.
        return cn.Query<int>(
            "SELECT ProdutoId FROM ProdutoCaracteristicas WHERE LOWER(Caracteristica)=LOWER(@c) AND LOWER(Valor)=LOWER(@v)",
            new { c = caracteristica, v = valor }).ToHashSet();
    }

    /// <summary>Características de vários produtos de uma vez (para preencher a grade rapidamente).</summary>
    public static Dictionary<int, List<ProdutoCaracteristica>> ObterVarios(IEnumerable<int> ids)
    {
        // Non-positive and repeated ids are dropped; if none remain, the empty dictionary is
        // returned without opening a connection.
        var lista = ids.Where(i => i > 0).Distinct().ToArray();
        var resultado = new Dictionary<int, List<ProdutoCaracteristica>>();
        if (lista.Length == 0) return resultado;
        using var cn = Db.Abrir();
        var linhas = cn.Query<(int ProdutoId, string Caracteristica, string Valor)>(
            "SELECT ProdutoId, Caracteristica, Valor FROM ProdutoCaracteristicas WHERE ProdutoId = ANY(@ids) ORDER BY Caracteristica", new { ids = lista });
        foreach (var (pid, carac, val) in linhas)
        {
            // Products with no rows get no key, so callers must treat a missing key as an empty
            // list.
            if (!resultado.TryGetValue(pid, out var l)) resultado[pid] = l = new List<ProdutoCaracteristica>();
            l.Add(new ProdutoCaracteristica { Caracteristica = carac, Valor = val });
        }
        return resultado;
    }
}
