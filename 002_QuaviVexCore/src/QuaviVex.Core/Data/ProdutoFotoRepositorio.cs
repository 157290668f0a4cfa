/*
 * Keeps at most one image per product in ProdutoFotos. Salvar writes or deletes the image, and
 * readers fetch one image at a time or many at once for the product grid. ObterVersoes returns
 * only each row's Atualizado text, so a cache can tell whether it holds current bytes without
 * downloading any images. Salvar sets that text to the save time, to the minute, on every insert
 * or replacement.
 */
using System.Buffers;
using System.Data.Common;
using System.Linq;
using Dapper;

namespace QuaviVex.Core.Data;

/// <summary>Foto (imagem) de cada produto, armazenada no PostgreSQL.</summary>
public static class ProdutoFotoRepositorio
{
    public static byte[]? Obter(int produtoId)
    {
        // A non-positive id returns null without querying, and so does an id with no row.
        if (produtoId <= 0) return null;
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<byte[]?>("SELECT Imagem FROM ProdutoFotos WHERE ProdutoId=@id", new { id = produtoId });
    }

    /// <summary>Busca a foto de vários produtos de uma vez (para preencher a grade rapidamente).</summary>
    public static Dictionary<int, byte[]> ObterVarias(IEnumerable<int> ids)
    {
        var lista = ids.Where(i => i > 0).Distinct().ToArray();
        var resultado = new Dictionary<int, byte[]>();
        if (lista.Length == 0) return resultado;
        using var cn = Db.Abrir();
        var linhas = cn.Query<FotoRow>("SELECT ProdutoId, Imagem FROM ProdutoFotos WHERE ProdutoId = ANY(@ids)", new { ids = lista });
        foreach (var r in linhas)
            if (r.Imagem != null && r.Imagem.Length > 0) resultado[r.ProdutoId] = r.Imagem;
        return resultado;
    }

    /// <summary>Versão (timestamp) de cada foto — só ids/data, sem trazer os bytes (para o cache da grade).</summary>
    public static Dictionary<int, string> ObterVersoes()
    {
        using var cn = Db.Abrir();
        var linhas = cn.Query<VersaoRow>("SELECT ProdutoId, Atualizado FROM ProdutoFotos");
        // Rows with no Atualizado text get version "1", so every photo still has a non-empty value
        // for the cache to compare.
        return linhas.ToDictionary(r => r.ProdutoId, r => string.IsNullOrEmpty(r.Atualizado) ? "1" : r.Atualizado);
    }

    /// <summary>
    /// Row shapes for Dapper mapping; their property names match the selected columns.
    /// </summary>
    private sealed class FotoRow { public int ProdutoId { get; set; } public byte[]? Imagem { get; set; } }
    private sealed class VersaoRow { public int ProdutoId { get; set; } public string? Atualizado { get; set; } }

    public static bool Tem(int produtoId)
    {
        if (produtoId <= 0) return false;
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM ProdutoFotos WHERE ProdutoId=@id", new { id = produtoId }) > 0;
    }

    public static void Salvar(int produtoId, byte[]? imagem)
    {
        if (produtoId <= 0) return;
        using var cn = Db.Abrir();
        // A null or empty image removes the photo instead of storing an empty one.
        if (imagem == null || imagem.Length == 0)
        {
            cn.Execute("DELETE FROM ProdutoFotos WHERE ProdutoId=@id", new { id = produtoId });
            return;
        }
        // In PostgreSQL, ON CONFLICT (ProdutoId) depends on a unique constraint on that column.
        // When a row exists, it is overwritten in place and its Atualizado is set to the current
        // time, formatted as day/month/year hour:minute.
        cn.Execute(
            """

            INSERT INTO ProdutoFotos (ProdutoId, Imagem, Atualizado)
            VALUES (@id, @img, to_char(now(),'DD/MM/YYYY HH24:MI'))
            ON CONFLICT (ProdutoId) DO UPDATE SET Imagem=@img, Atualizado=to_char(now(),'DD/MM/YYYY HH24:MI');
            """, new { id = produtoId, img = imagem });
    }
}
