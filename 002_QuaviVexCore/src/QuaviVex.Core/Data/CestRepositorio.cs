/*
 * Reads the Cests table and replaces its contents in PostgreSQL, opening a new connection from
 * Db.Abrir on each call. Lookups go through Dapper. SubstituirTodos deletes every row and
 * bulk-loads the new list with binary COPY inside a single transaction. It also stamps each row
 * with the same Atualizado string, which is why UltimaAtualizacao can read that value from any one
 * row.
 */
using Dapper;
using QuaviVex.Core.Models;
using Npgsql;

namespace QuaviVex.Core.Data;

public static class CestRepositorio
{
    public static int Contar()
    {
        using var c = Db.Abrir();
        return c.ExecuteScalar<int>("SELECT COUNT(*) FROM Cests");
    }

    public static string UltimaAtualizacao()
    {
        using var c = Db.Abrir();
        return c.ExecuteScalar<string>("SELECT Atualizado FROM Cests LIMIT 1") ?? "";
    }

    /// <summary>Descrição do CEST informado (7 dígitos) ou vazio se não existir.</summary>
    public static string DescricaoDe(string codigo)
    {
        // Non-digits are removed first, so "28.038.00" becomes "2803800" (7 digits). A null code
        // becomes "" and returns "".
        var d = new string((codigo ?? "").Where(char.IsDigit).ToArray());
        if (d.Length != 7) return "";
        using var c = Db.Abrir();
        return c.ExecuteScalar<string>("SELECT Descricao FROM Cests WHERE Codigo=@cod", new { cod = d }) ?? "";
    }

    /// <summary>Busca CEST por código ou por parte da descrição (até 'limite' resultados).</summary>
    public static IReadOnlyList<Cest> Buscar(string termo, int limite = 300)
    {
        using var c = Db.Abrir();
        termo = (termo ?? "").Trim();
        // An empty term lists the first limite codes in order.
        if (termo.Length == 0) return c.Query<Cest>("SELECT Codigo, Descricao FROM Cests ORDER BY Codigo LIMIT @limite", new { limite }).ToList();
        // If the term has any digits, only those digits form the code prefix, so "17.001" matches
        // "17001%". Otherwise the whole term is the prefix.
        var dig = new string(termo.Where(char.IsDigit).ToArray());
        return c.Query<Cest>(@"
            SELECT Codigo, Descricao FROM Cests
            WHERE Codigo LIKE @cod OR LOWER(Descricao) LIKE LOWER(@desc)
            ORDER BY Codigo LIMIT @limite",
            new { cod = (dig.Length > 0 ? dig : termo) + "%", desc = "%" + termo + "%", limite }).ToList();
    }

    /// <summary>
    /// Substitui toda a tabela pela lista informada.
    /// Usa COPY binário do PostgreSQL em vez de INSERT linha a linha.
    /// </summary>
    public static void SubstituirTodos(IReadOnlyList<Cest> itens, string atualizado)
    {
        // The cast requires Db.Abrir to return an NpgsqlConnection, which binary COPY needs.
        using var c = (NpgsqlConnection)Db.Abrir();
        using var trans = c.BeginTransaction();
        using (var del = new NpgsqlCommand("DELETE FROM Cests", c, trans))
            del.ExecuteNonQuery();

        // COPY runs in the open transaction, so a failure before Commit also undoes the DELETE.
        using var importador = c.BeginBinaryImport("COPY Cests (Codigo, Descricao, Atualizado) FROM STDIN (FORMAT BINARY)");
        foreach (var it in itens)
        {
            importador.StartRow();
            importador.Write(it.Codigo, NpgsqlTypes.NpgsqlDbType.Text);
            importador.Write(it.Descricao ?? "", NpgsqlTypes.NpgsqlDbType.Text);
            importador.Write(atualizado ?? "", NpgsqlTypes.NpgsqlDbType.Text);
        }
        // Complete finalizes the import. The importer is then disposed before Commit, because the
        // connection stays busy until the import closes.
        importador.Complete();
        importador.Dispose();
        trans.Commit();
    }
}
