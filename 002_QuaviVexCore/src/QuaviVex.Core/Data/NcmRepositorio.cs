/*
 * Looks up and replaces the NCM code table in Ncms. Single lookups normalise codes to their
 * digits, searches match either a code prefix or a description fragment, and SubstituirTodos
 * reloads the whole table in one transaction with a binary COPY.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class NcmRepositorio
{
    public static int Contar()
    {
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Ncms");
    }

    public static string UltimaAtualizacao()
    {
        using var cn = Db.Abrir();
        // Reads Atualizado from any one row; SubstituirTodos writes the same value into every row
        // it loads.
        return cn.ExecuteScalar<string>("SELECT Atualizado FROM Ncms LIMIT 1") ?? "";
    }

    public static string DescricaoDe(string codigo)
    {
        // Only digits are kept, and the result must be exactly 8 of them: "1234.56.78" becomes
        // "12345678"; anything else returns "" without a query.
        var so = new string((codigo ?? "").Where(char.IsDigit).ToArray());
        if (so.Length != 8) return "";
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<string>("SELECT Descricao FROM Ncms WHERE Codigo=@cod",
            new { cod = so }) ?? "";
    }

    public static IReadOnlyList<Ncm> Buscar(string termo, int limite = 300)
    {
        using var cn = Db.Abrir();
        string t = (termo ?? "").Trim();
        // An empty term lists the first codes in code order.
        if (t.Length == 0)
            return cn.Query<Ncm>("SELECT Codigo, Descricao FROM Ncms ORDER BY Codigo LIMIT @limite",
                new { limite }).ToList();
        string so = new string(t.Where(char.IsDigit).ToArray());
        // The code match is a prefix of the term's digits, or of the raw term if it has none; the
        // description match is a case-insensitive substring. For "carne" both patterns use
        // "carne".
        return cn.Query<Ncm>(@"
            SELECT Codigo, Descricao FROM Ncms
            WHERE Codigo LIKE @cod OR LOWER(Descricao) LIKE LOWER(@desc)
            ORDER BY Codigo LIMIT @limite",
            new { cod = (so.Length > 0 ? so : t) + "%", desc = "%" + t + "%", limite }).ToList();
    }

    /// <summary>Substitui toda a tabela. Copia em massa.</summary>
    public static void SubstituirTodos(IReadOnlyList<Ncm> itens, string atualizado)
    {
        using var cn = (Npgsql.NpgsqlConnection)Db.Abrir();
        using var trans = cn.BeginTransaction();
        // The delete and the COPY share one transaction, so the old rows stay visible until
        // Commit.
        using (var del = new Npgsql.NpgsqlCommand("DELETE FROM Ncms", cn, trans)) del.ExecuteNonQuery();

        using var tx = cn.BeginBinaryImport("COPY Ncms (Codigo, Descricao, Atualizado) FROM STDIN (FORMAT BINARY)");
        foreach (var n in itens)
        {
            tx.StartRow();
            tx.Write(n.Codigo, NpgsqlTypes.NpgsqlDbType.Text);
            tx.Write(n.Descricao ?? "", NpgsqlTypes.NpgsqlDbType.Text);
            tx.Write(atualizado ?? "", NpgsqlTypes.NpgsqlDbType.Text);
        }
        // Complete must be called for Npgsql to keep the imported rows; the importer is disposed
        // before Commit so the COPY has ended on the connection first.
        tx.Complete();
        tx.Dispose();
        trans.Commit();
    }
}
