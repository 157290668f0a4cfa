/*
 * Stores the equipment catalogue through Dapper and, on every read, adds how much of each item is
 * currently out on rental. Locado is computed by a correlated subquery rather than stored. Inserir
 * and Atualizar never write it, and Equipamento.Disponivel reflects contracts as they were at
 * query time.
 */
using System.Collections.Generic;
using Dapper;
using QuaviVex.Core.Data;

namespace QuaviVex.Core.Locacao;

public sealed class EquipamentoRepositorio
{
    private const string Colunas = "Id, Descricao, Unidade, ValorUnitario, Marca, Identificacao, Observacao, QuantidadeEstoque, CriadoEm";

    /// <summary>Subconsulta que calcula, por equipamento, quanto está em contratos ativos e ainda não devolvido.</summary>
    private const string LocadoSub =
        @"COALESCE((SELECT SUM(ci.Quantidade) FROM LocContratoItens ci " +
        @"JOIN LocContratos c ON c.Id = ci.ContratoId " +
        @"WHERE ci.EquipamentoId = e.Id AND c.Status = 'Ativo' AND (ci.DataDevolucao IS NULL OR ci.DataDevolucao = '')), 0) AS Locado";

    public IReadOnlyList<Equipamento> Listar(string? filtro = null)
    {
        using var conn = Db.Abrir();
        // Replace adds the e. alias to every column after the first, and the template adds it to
        // the first, so "Id, Descricao" becomes "e.Id, e.Descricao". The alias is needed because
        // LocadoSub refers to e.Id.
        var sql = $"SELECT e.{Colunas.Replace(", ", ", e.")}, {LocadoSub} FROM LocEquipamentos e";
        object? param = null;
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            sql += " WHERE e.Descricao ILIKE @f OR e.Marca ILIKE @f OR e.Identificacao ILIKE @f";
            // Contains match on the trimmed text; without a filter no parameter is sent.
            param = new { f = "%" + filtro.Trim() + "%" };
        }
        sql += " ORDER BY LOWER(e.Descricao)";
        return conn.Query<Equipamento>(sql, param).AsList();
    }

    public Equipamento? ObterPorId(int id)
    {
        using var conn = Db.Abrir();
        // Returns null for an unknown id. Locado comes from the same subquery as Listar, and
        // COALESCE makes it 0 when nothing is out.
        var sql = $"SELECT e.{Colunas.Replace(", ", ", e.")}, {LocadoSub} FROM LocEquipamentos e WHERE e.Id = @id";
        return conn.QuerySingleOrDefault<Equipamento>(sql, new { id });
    }

    public int Inserir(Equipamento e)
    {
        using var conn = Db.Abrir();
        return conn.ExecuteScalar<int>(@"
INSERT INTO LocEquipamentos (Descricao, Unidade, ValorUnitario, Marca, Identificacao, Observacao, QuantidadeEstoque)
VALUES (@Descricao, @Unidade, @ValorUnitario, @Marca, @Identificacao, @Observacao, @QuantidadeEstoque)
RETURNING Id;", e);
    }

    public void Atualizar(Equipamento e)
    {
        using var conn = Db.Abrir();
        conn.Execute(@"
UPDATE LocEquipamentos SET
  Descricao=@Descricao, Unidade=@Unidade, ValorUnitario=@ValorUnitario,
  Marca=@Marca, Identificacao=@Identificacao, Observacao=@Observacao, QuantidadeEstoque=@QuantidadeEstoque
WHERE Id=@Id;", e);
    }

    public int Salvar(Equipamento e)
    {
        // Id 0 means a new record; the generated Id is written back into the object before it is
        // returned.
        if (e.Id == 0) { e.Id = Inserir(e); return e.Id; }
        Atualizar(e);
        return e.Id;
    }

    public void Excluir(int id)
    {
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM LocEquipamentos WHERE Id = @id", new { id });
    }

    public int Contar() { using var conn = Db.Abrir(); return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM LocEquipamentos"); }
}
