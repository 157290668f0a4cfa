/*
 * Returns one page of CFOP rows together with the total count matching a case-insensitive
 * substring filter on code or description.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class CfopRepositorio
{
    public static PaginaCfops Buscar(string termo, int pagina, int tamanho)
    {
        termo = (termo ?? "").Trim();
        pagina = Math.Max(1, pagina);
        // The page is clamped to at least 1. For example, pagina 3 with tamanho 20 gives offset
        // 40.
        int offset = (pagina - 1) * tamanho;
        string where = "";
        object prm;
        if (termo.Length > 0)
        {
            where = "WHERE LOWER(Codigo) LIKE LOWER(@like) OR LOWER(Descricao) LIKE LOWER(@like)";
            prm = new { like = "%" + termo + "%", tamanho, offset };
        }
        else
        {
            prm = new { tamanho, offset };
        }
        using var conn = Db.Abrir();
        // The count and the page query share the same filter, so the total reflects all matches,
        // not just this page.
        var total = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Cfops " + where, prm);
        var itens = conn.Query<Cfop>("SELECT * FROM Cfops " + where + " ORDER BY Codigo LIMIT @tamanho OFFSET @offset", prm).ToList();
        return new PaginaCfops(itens, total);
    }
}
