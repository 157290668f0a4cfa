/*
 * Reads and writes rows of the Compromissos table, and each method opens its own connection
 * through Db.Abrir and disposes it on return. Salvar treats Id 0 as a new record and returns the
 * Id the database generates.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class CompromissoRepositorio
{
    public static IReadOnlyList<Compromisso> Listar(string? termo)
    {
        termo = (termo ?? "").Trim();
        // A blank term adds no WHERE, so every row comes back; otherwise " reunião " becomes
        // "%reunião%" and is matched case-insensitively against the title or the description.
        string where = termo.Length > 0 ? "WHERE LOWER(Titulo) LIKE LOWER(@like) OR LOWER(Descricao) LIKE LOWER(@like)" : "";
        using var conn = Db.Abrir();
        return conn.Query<Compromisso>("SELECT * FROM Compromissos " + where + " ORDER BY Concluido, Data, Hora",
            new { like = "%" + termo + "%" }).ToList();
    }

    public static Compromisso? Obter(int id)
    {
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Compromisso>("SELECT * FROM Compromissos WHERE Id=@id", new { id });
    }

    public static int Salvar(Compromisso c)
    {
        using var conn = Db.Abrir();
        if (c.Id == 0)
        {
            return conn.ExecuteScalar<int>(@"
                INSERT INTO Compromissos (Data, Hora, Titulo, Descricao, Concluido)
                VALUES (@Data, @Hora, @Titulo, @Descricao, @Concluido) RETURNING Id;", c);
        }
        conn.Execute("UPDATE Compromissos SET Data=@Data, Hora=@Hora, Titulo=@Titulo, Descricao=@Descricao, Concluido=@Concluido WHERE Id=@Id", c);
        return c.Id;
    }

    public static void AlternarConcluido(int id)
    {
        using var conn = Db.Abrir();
        // Flips the stored 0/1 value arithmetically, so 0 becomes 1 and 1 becomes 0; an unknown id
        // changes nothing.
        conn.Execute("UPDATE Compromissos SET Concluido = 1 - Concluido WHERE Id=@id", new { id });
    }

    public static void Excluir(int id)
    {
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Compromissos WHERE Id=@id", new { id });
    }
}
