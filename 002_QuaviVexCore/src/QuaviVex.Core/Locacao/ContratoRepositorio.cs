/*
 * Reads and writes rental contracts and their item lines through Dapper, opening a connection from
 * Db.Abrir for each call. Salvar recomputes every line total and the contract's ValorPeriodo. It
 * then inserts or updates the header and replaces all item rows, all inside one transaction.
 * ProximoNumero supplies the Sequencial and Numero a new contract should carry before Salvar.
 * ListarResumo feeds the ContratoResumo list, with item counts computed in SQL.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using QuaviVex.Core.Data;

namespace QuaviVex.Core.Locacao;

public sealed class ContratoRepositorio
{
    /// <summary>
    /// Column list used by ObterPorId; the names match Contrato properties, so Dapper maps them
    /// directly.
    /// </summary>
    private const string Colunas = @"Id, EmpresaId, Numero, Sequencial, Ano, ClienteId, DestNome, DestCpfCnpj, DestInscricaoEstadual, DestEndereco, DestBairro, DestMunicipio, DestUf, DestCep, DestTelefone, Obra, TipoCobranca, DiaVencimento, DataInicio, DataFimPrevista, DataFimReal, Status, ValorPeriodo, Observacoes, CriadoEm";

    public IReadOnlyList<ContratoResumo> ListarResumo(string? filtro = null, string? status = null)
    {
        using var conn = Db.Abrir();
        var sql = @"
SELECT c.Id, c.Numero, c.DestNome, c.Obra, c.TipoCobranca, c.Status, c.ValorPeriodo,
       c.DataInicio, c.DataFimPrevista, e.RazaoSocial AS EmitenteNome,
       (SELECT COUNT(*) FROM LocContratoItens ci WHERE ci.ContratoId = c.Id) AS ItensTotal,
       (SELECT COUNT(*) FROM LocContratoItens ci WHERE ci.ContratoId = c.Id AND ci.DataDevolucao <> '') AS ItensDevolvidos
FROM LocContratos c
LEFT JOIN Empresas e ON e.Id = c.EmpresaId
WHERE 1=1";

        // "EmAberto" is not a stored status. It selects active contracts with at least one item
        // that has left (non-empty DataSaida) and has an empty return date. Any other non-blank
        // value must match Status exactly.
        if (status == "EmAberto")
            sql += " AND c.Status = 'Ativo' AND EXISTS (SELECT 1 FROM LocContratoItens ci WHERE ci.ContratoId = c.Id AND ci.DataSaida <> '' AND ci.DataDevolucao = '')";
        else if (!string.IsNullOrWhiteSpace(status))
            sql += " AND c.Status = @status";
        if (!string.IsNullOrWhiteSpace(filtro))
            sql += " AND (c.Numero ILIKE @f OR c.DestNome ILIKE @f OR c.Obra ILIKE @f)";
        // The boolean sort puts active contracts first, then the newest year and sequence.
        sql += " ORDER BY (c.Status='Ativo') DESC, c.Ano DESC, c.Sequencial DESC";
        return conn.Query<ContratoResumo>(sql, new
        {
            status,
            f = string.IsNullOrWhiteSpace(filtro) ? null : "%" + filtro.Trim() + "%"
        }).AsList();
    }

    public Contrato? ObterPorId(int id)
    {
        using var conn = Db.Abrir();
        var c = conn.QuerySingleOrDefault<Contrato>($"SELECT {Colunas} FROM LocContratos WHERE Id = @id", new { id });
        // An unknown id returns null without querying items.
        if (c == null) return null;
        c.Itens = conn.Query<ContratoItem>(
            "SELECT Id, ContratoId, EquipamentoId, Ordem, Descricao, Unidade, Quantidade, ValorUnitario, ValorTotal, DataSaida, DataDevolucao FROM LocContratoItens WHERE ContratoId = @id ORDER BY Ordem",
            new { id }).AsList();
        return c;
    }

    public (int sequencial, string numero) ProximoNumero(int empresaId, int ano)
    {
        using var conn = Db.Abrir();
        int ultimo = conn.ExecuteScalar<int?>("SELECT MAX(Sequencial) FROM LocContratos WHERE EmpresaId=@empresaId AND Ano=@ano",
            new { empresaId, ano }) ?? 0;
        int seq = ultimo + 1;
        // MAX over no rows is NULL, so the first contract of a year gets 1. The number is padded
        // to three digits: a last value of 41 gives (42, "<ano>-042"), and 1000 would show four
        // digits.
        return (seq, $"{ano}-{seq:000}");
    }

    public int Salvar(Contrato c)
    {
        using var conn = Db.Abrir();
        using var tx = conn.BeginTransaction();

        foreach (var it in c.Itens)
            it.Recalcular();
        // The contract value is the sum of its rounded item totals, so a contract with no items is
        // saved with 0.
        c.ValorPeriodo = c.Itens.Sum(i => i.ValorTotal);

        if (c.Id == 0)
        {
            c.Id = conn.ExecuteScalar<int>(@"
INSERT INTO LocContratos
 (EmpresaId, Numero, Sequencial, Ano, ClienteId, DestNome, DestCpfCnpj, DestInscricaoEstadual,
  DestEndereco, DestBairro, DestMunicipio, DestUf, DestCep, DestTelefone, Obra, TipoCobranca,
  DiaVencimento, DataInicio, DataFimPrevista, DataFimReal, Status, ValorPeriodo, Observacoes)
VALUES
 (@EmpresaId, @Numero, @Sequencial, @Ano, @ClienteId, @DestNome, @DestCpfCnpj, @DestInscricaoEstadual,
  @DestEndereco, @DestBairro, @DestMunicipio, @DestUf, @DestCep, @DestTelefone, @Obra, @TipoCobranca,
  @DiaVencimento, @DataInicio, @DataFimPrevista, @DataFimReal, @Status, @ValorPeriodo, @Observacoes)
RETURNING Id;", c, tx);
        }
        else
        {
            conn.Execute(@"
UPDATE LocContratos SET
  EmpresaId=@EmpresaId, Numero=@Numero, Sequencial=@Sequencial, Ano=@Ano, ClienteId=@ClienteId,
  DestNome=@DestNome, DestCpfCnpj=@DestCpfCnpj, DestInscricaoEstadual=@DestInscricaoEstadual,
  DestEndereco=@DestEndereco, DestBairro=@DestBairro, DestMunicipio=@DestMunicipio, DestUf=@DestUf,
  DestCep=@DestCep, DestTelefone=@DestTelefone, Obra=@Obra, TipoCobranca=@TipoCobranca,
  DiaVencimento=@DiaVencimento, DataInicio=@DataInicio, DataFimPrevista=@DataFimPrevista,
  DataFimReal=@DataFimReal, Status=@Status, ValorPeriodo=@ValorPeriodo, Observacoes=@Observacoes
WHERE Id=@Id;", c, tx);
            // An update replaces the items instead of matching them: all rows are deleted and the
            // current list is reinserted. The insert below does not send Id, so existing item Ids
            // are not kept.
            conn.Execute("DELETE FROM LocContratoItens WHERE ContratoId=@Id", new { c.Id }, tx);
        }

        int ordem = 0;
        foreach (var it in c.Itens)
        {
            it.ContratoId = c.Id;
            // Ordem is renumbered from 0 in list order, which is the order ObterPorId reads back.
            it.Ordem = ordem++;
            it.Recalcular();
            conn.Execute(@"
INSERT INTO LocContratoItens (ContratoId, EquipamentoId, Ordem, Descricao, Unidade, Quantidade, ValorUnitario, ValorTotal, DataSaida, DataDevolucao)
VALUES (@ContratoId, @EquipamentoId, @Ordem, @Descricao, @Unidade, @Quantidade, @ValorUnitario, @ValorTotal, @DataSaida, @DataDevolucao);", it, tx);
        }

        // If any statement fails before Commit, disposing the uncommitted transaction rolls back
        // header and items together.
        tx.Commit();
        return c.Id;
    }

    public void AtualizarStatus(int id, string status, string? dataFimReal = null)
    {
        using var conn = Db.Abrir();
        conn.Execute("UPDATE LocContratos SET Status=@status, DataFimReal=@dataFimReal WHERE Id=@id",
            new { id, status, dataFimReal = dataFimReal ?? "" });
    }

    public void Excluir(int id)
    {
        using var conn = Db.Abrir();
        // Items are removed before the contract row, so none are left pointing at a deleted
        // contract.
        conn.Execute("DELETE FROM LocContratoItens WHERE ContratoId = @id", new { id });
        conn.Execute("DELETE FROM LocContratos WHERE Id = @id", new { id });
    }

    public int Contar() { using var conn = Db.Abrir(); return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM LocContratos"); }
    public int ContarAtivos() { using var conn = Db.Abrir(); return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM LocContratos WHERE Status='Ativo'"); }
}
