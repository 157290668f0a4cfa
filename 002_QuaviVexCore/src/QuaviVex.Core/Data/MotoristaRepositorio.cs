/*
 * Reads, searches, saves and deletes rows of the Motoristas table through Dapper, and each method
 * opens its own connection from Db.Abrir and disposes it. Salvar inserts when Id is zero and
 * updates otherwise, returning the row id either way. Excluir loads the driver before deleting so
 * the audit entry written afterwards can quote the name.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>CRUD dos motoristas (condutores do cavalo mecanico, para o MDF-e).</summary>
public static class MotoristaRepositorio
{
    public static IReadOnlyList<Motorista> Listar(string? termo = null)
    {
        using var cn = Db.Abrir();
        // A blank or whitespace term lists every driver. Otherwise the trimmed term, wrapped in %,
        // matches Nome ignoring case or Cpf exactly as stored, so 'silva' finds 'Silva'.
        var where = string.IsNullOrWhiteSpace(termo) ? "" : "WHERE LOWER(Nome) LIKE LOWER(@f) OR Cpf LIKE @f";
        return cn.Query<Motorista>("SELECT * FROM Motoristas " + where + " ORDER BY Nome", new { f = "%" + termo?.Trim() + "%" }).AsList();
    }

    public static Motorista? Obter(int id)
    { using var cn = Db.Abrir(); return cn.QueryFirstOrDefault<Motorista>("SELECT * FROM Motoristas WHERE Id=@id", new { id }); }

    public static int Salvar(Motorista m)
    {
        using var cn = Db.Abrir();
        if (m.Id == 0)
            return cn.ExecuteScalar<int>(@"INSERT INTO Motoristas (Nome, Cpf, Telefone) VALUES (@Nome, @Cpf, @Telefone) RETURNING Id;", m);
        cn.Execute(@"UPDATE Motoristas SET Nome=@Nome, Cpf=@Cpf, Telefone=@Telefone WHERE Id=@Id", m);
        return m.Id;
    }

    public static void Excluir(int id)
    {
        // Read before the delete so the audit text can still name the driver. If no row exists,
        // the quoted name comes out empty.
        var ant = Obter(id);
        using var cn = Db.Abrir(); cn.Execute("DELETE FROM Motoristas WHERE Id=@id", new { id });
        AuditoriaRepositorio.Registrar("Configurações", "EXCLUIR", "Condutor", id, "Excluiu o condutor \"" + ant?.Nome + "\"", "");
    }
}
