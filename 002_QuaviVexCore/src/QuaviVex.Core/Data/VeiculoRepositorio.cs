/*
 * Reads, searches, saves and deletes rows of the Veiculos table through Dapper, opening and
 * disposing a connection from Db.Abrir in each method. Salvar chooses insert or update by whether
 * Id is zero and returns the row id. Excluir reads the vehicle first so the audit entry recorded
 * after the delete can quote its plate.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>CRUD dos veiculos (placa, RNTRC, capacidades e tipo de carroceria para o MDF-e).</summary>
public static class VeiculoRepositorio
{
    public static IReadOnlyList<Veiculo> Listar(string? termo = null)
    {
        using var cn = Db.Abrir();
        // A blank term lists every vehicle ordered by plate. Otherwise the trimmed term, wrapped
        // in %, matches Placa as stored or Descricao ignoring case.
        var where = string.IsNullOrWhiteSpace(termo) ? "" : "WHERE Placa LIKE @f OR LOWER(Descricao) LIKE LOWER(@f)";
        return cn.Query<Veiculo>("SELECT * FROM Veiculos " + where + " ORDER BY Placa", new { f = "%" + termo?.Trim() + "%" }).AsList();
    }

    public static Veiculo? Obter(int id)
    { using var cn = Db.Abrir(); return cn.QueryFirstOrDefault<Veiculo>("SELECT * FROM Veiculos WHERE Id=@id", new { id }); }

    public static int Salvar(Veiculo v)
    {
        using var cn = Db.Abrir();
        if (v.Id == 0)
            return cn.ExecuteScalar<int>(@"
                INSERT INTO Veiculos (Placa, Renavam, Uf, Tara, CapacidadeKg, CapacidadeM3, Rntrc, Descricao, TipoRodado, TipoCarroceria)
                VALUES (@Placa, @Renavam, @Uf, @Tara, @CapacidadeKg, @CapacidadeM3, @Rntrc, @Descricao, @TipoRodado, @TipoCarroceria)
                RETURNING Id;", v);
        // On update the caller's Id is returned unchanged, even when no row has that id.
        cn.Execute(@"
            UPDATE Veiculos SET Placa=@Placa, Renavam=@Renavam, Uf=@Uf, Tara=@Tara, CapacidadeKg=@CapacidadeKg,
              CapacidadeM3=@CapacidadeM3, Rntrc=@Rntrc, Descricao=@Descricao, TipoRodado=@TipoRodado, TipoCarroceria=@TipoCarroceria
            WHERE Id=@Id", v);
        return v.Id;
    }

    public static void Excluir(int id)
    {
        var ant = Obter(id);
        using var cn = Db.Abrir(); cn.Execute("DELETE FROM Veiculos WHERE Id=@id", new { id });
        AuditoriaRepositorio.Registrar("Configurações", "EXCLUIR", "Veículo", id, "Excluiu o veículo \"" + ant?.Placa + "\"", "");
    }
}
