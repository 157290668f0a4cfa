/*
 * Reads and writes payment-method rows in FormasPagamento with Dapper, opening a connection per
 * call through Db.Abrir. Lists are ordered by Ordem and then Nome. Salvar stores the booleans as
 * 1/0 integers, which is the form the Ativo=1 filter in Listar expects. CodigoNfePorNome looks up
 * a method's NFe code by name, ignoring case.
 */
using Dapper;
using Npgsql;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class FormaPagamentoRepositorio
{
    public static IReadOnlyList<FormaPagamento> Listar(bool somenteAtivos = false)
    {
        using var conn = Db.Abrir();
        string s = somenteAtivos ? "WHERE Ativo=1" : "";
        // The filter is one of two literals, so nothing from a caller enters the interpolated SQL.
        return conn.Query<FormaPagamento>($"SELECT * FROM FormasPagamento {s} ORDER BY Ordem, Nome").ToList();
    }

    public static FormaPagamento? Obter(int id)
    {
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<FormaPagamento>("SELECT * FROM FormasPagamento WHERE Id=@id", new { id });
    }

    /// <summary>Código NFe (TPag) de uma forma pelo nome (f-6.13), sem
    /// diferenciar maiúsculas. null se o nome estiver vazio ou não casar
    /// com nenhuma forma.</summary>
    public static string? CodigoNfePorNome(string nome)
    {
        // Null becomes "", and blank names return null without touching the database.
        string n = (nome ?? "").Trim();
        if (n.Length == 0) return null;
        using var conn = Db.Abrir();
        // With no ORDER BY, the query does not fix which row comes back when several names match
        // case-insensitively.
        return conn.QueryFirstOrDefault<string?>(
            "SELECT CodigoNfe FROM FormasPagamento WHERE LOWER(Nome)=LOWER(@n) LIMIT 1",
            new { n });
    }

    public static int Salvar(FormaPagamento f)
    {
        using var conn = Db.Abrir();
        // On insert the new Id is only returned, and f.Id keeps 0.
        if (f.Id == 0)
        {
            return conn.ExecuteScalar<int>(
                @"
                INSERT INTO FormasPagamento (Nome, CodigoNfe, AVista, Ativo, Ordem)
                VALUES (@Nome, @CodigoNfe, @AV, @At, @Ordem) RETURNING Id;",
                new { f.Nome, f.CodigoNfe, AV = f.AVista ? 1 : 0, At = f.Ativo ? 1 : 0, f.Ordem });
        }
        // Updates overwrite every column with the values on f, located by f.Id.
        conn.Execute(
            @"UPDATE FormasPagamento SET Nome=@Nome, CodigoNfe=@CodigoNfe, AVista=@AV, Ativo=@At, Ordem=@Ordem WHERE Id=@Id",
            new { f.Id, f.Nome, f.CodigoNfe, AV = f.AVista ? 1 : 0, At = f.Ativo ? 1 : 0, f.Ordem });
        return f.Id;
    }

    public static void Excluir(int id)
    {
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM FormasPagamento WHERE Id=@id", new { id });
    }
}
