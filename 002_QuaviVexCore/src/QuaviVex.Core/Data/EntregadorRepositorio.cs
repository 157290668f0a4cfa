/*
 * Reads and writes delivery-person rows in the Entregadores table with Dapper, opening a fresh
 * connection through Db.Abrir in each method. Salvar chooses insert or update by Id and, when the
 * saved row is marked Padrao, clears that flag on every other row so that Padrao() finds this one
 * while it stays active.
 */
using Dapper;
using Npgsql;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class EntregadorRepositorio
{
    public static IReadOnlyList<Entregador> Listar(bool somenteAtivos = false)
    {
        using var conn = Db.Abrir();
        // Both branches are fixed literals, so only the active filter can enter the interpolated
        // SQL.
        string sql = somenteAtivos ? "WHERE Ativo = 1" : "";
        return conn.Query<Entregador>($"SELECT * FROM Entregadores {sql} ORDER BY Nome").ToList();
    }

    public static Entregador? Obter(int id)
    {
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Entregador>("SELECT * FROM Entregadores WHERE Id=@id", new { id });
    }

    public static int Salvar(Entregador e)
    {
        using var conn = Db.Abrir();
        // Id 0 means a new row; RETURNING Id hands back the generated key, which is written into
        // e.
        if (e.Id == 0)
        {
            // CriadoEm vazio recebe a data/hora atual.
            if (string.IsNullOrWhiteSpace(e.CriadoEm))
                e.CriadoEm = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            e.Id = conn.ExecuteScalar<int>(@"
                INSERT INTO Entregadores (Nome, Telefone, Veiculo, Placa, Ativo, CriadoEm, TipoComissao, ValorComissao, Padrao)
                VALUES (@Nome, @Telefone, @Veiculo, @Placa, @Ativo, @CriadoEm, @TipoComissao, @ValorComissao, @Padrao) RETURNING Id;", e);
        }
        else
        {
            // CriadoEm is left out so the creation stamp is kept on update.
            conn.Execute(@"UPDATE Entregadores SET Nome=@Nome, Telefone=@Telefone, Veiculo=@Veiculo, Placa=@Placa, Ativo=@Ativo,
                         TipoComissao=@TipoComissao, ValorComissao=@ValorComissao, Padrao=@Padrao WHERE Id=@Id", e);
        }
        // Runs after insert or update so e.Id is real; saving Id 5 as default sets Padrao=0 on all
        // other rows.
        if (e.Padrao) conn.Execute("UPDATE Entregadores SET Padrao=0 WHERE Id<>@Id", new { e.Id });
        return e.Id;
    }

    /// <summary>Entregador padrão ativo.</summary>
    public static Entregador? Padrao()
    {
        using var conn = Db.Abrir();
        // A default row that is inactive gives null; ORDER BY Id picks the lowest Id if several
        // are flagged.
        return conn.QueryFirstOrDefault<Entregador>("SELECT * FROM Entregadores WHERE Padrao=1 AND Ativo=1 ORDER BY Id LIMIT 1");
    }

    public static void Excluir(int id)
    {
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Entregadores WHERE Id=@id", new { id });
    }
}
