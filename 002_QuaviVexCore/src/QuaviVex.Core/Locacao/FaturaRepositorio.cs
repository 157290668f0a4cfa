/*
 * Reads and writes rental invoices (LocFaturas) and their items (LocFaturaItens) through Dapper,
 * and each method opens and disposes its own connection from Db.Abrir. ObterPorId loads a header
 * and then its items in Ordem order. Salvar writes the header and all items in one transaction; on
 * update it deletes every existing item and inserts the list again. Salvar stores whatever
 * Sequencial and Numero the object carries, so ProximoNumero's result has to be set on the invoice
 * before saving. The list queries return FaturaResumo rows with the issuer's RazaoSocial joined
 * from Empresas.
 */
using Dapper;
using QuaviVex.Core.Data;

namespace QuaviVex.Core.Locacao;

public sealed class FaturaRepositorio
{
    /// <summary>
    /// Column list for ObterPorId; Dapper maps each column by name onto a Fatura property, so a
    /// column missing here leaves that property at its default.
    /// </summary>
    private const string Colunas =
        "Id, EmpresaId, Numero, Sequencial, Ano, DataEmissao, DataSaida, HoraSaida, Vencimento, NaturezaOperacao, " +
        "Obra, ClienteId, DestNome, DestCpfCnpj, DestInscricaoEstadual, DestEndereco, DestBairro, DestMunicipio, " +
        "DestUf, DestCep, DestTelefone, ValorTotal, ValorPorExtenso, Medicao, PeriodoInicio, PeriodoFim, " +
        "InformacoesComplementares, TextoLegal, MostrarTransporte, TranspNome, TranspCnpj, TranspPlaca, " +
        "TranspUf, TranspMunicipio, FretePorConta, VolQuantidade, VolEspecie, VolPesoBruto, Situacao, ContratoId, TituloId, CriadoEm";

    /// <summary>Faturas para a grade, com filtro opcional por número, destinatário ou obra.</summary>
    public IReadOnlyList<FaturaResumo> ListarResumo(string? filtro = null)
    {
        using var conn = Db.Abrir();
        string sql = @"
SELECT f.Id, f.Numero, f.DataEmissao, f.Obra, f.DestNome, f.ValorTotal, f.Situacao,
       f.Vencimento, f.ContratoId, f.TituloId, e.RazaoSocial AS EmitenteNome
FROM LocFaturas f
LEFT JOIN Empresas e ON e.Id = f.EmpresaId";
        // With no filter the query runs with no parameters at all.
        object? param = null;
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // ILIKE is PostgreSQL's case-insensitive LIKE; the single @f is matched against
            // number, recipient name and site.
            sql += " WHERE f.Numero ILIKE @f OR f.DestNome ILIKE @f OR f.Obra ILIKE @f";
            // The input is trimmed and wrapped for a substring match, e.g. " obra 12 " becomes
            // "%obra 12%".
            param = new { f = "%" + filtro.Trim() + "%" };
        }
        // Newest year first, then the highest sequence within each year.
        sql += " ORDER BY f.Ano DESC, f.Sequencial DESC";
        return conn.Query<FaturaResumo>(sql, param).AsList();
    }

    /// <summary>Faturas emitidas num período (pela data de emissão), com filtros opcionais de cliente e obra.</summary>
    public IReadOnlyList<FaturaResumo> ListarPeriodo(string dataIni, string dataFim,
        int empresaId = 0, int clienteId = 0, string? obra = null)
    {
        using var conn = Db.Abrir();
        string sql = @"
SELECT f.Id, f.Numero, f.DataEmissao, f.Obra, f.DestNome, f.ValorTotal, f.Situacao,
       f.Vencimento, f.ContratoId, f.TituloId, e.RazaoSocial AS EmitenteNome
FROM LocFaturas f
LEFT JOIN Empresas e ON e.Id = f.EmpresaId
WHERE f.DataEmissao BETWEEN @dataIni AND @dataFim";
        // A zero id or an empty site means no filter. The unused parameters are still sent, which
        // is harmless because the SQL does not reference them.
        if (empresaId > 0) sql += " AND f.EmpresaId = @empresaId";
        if (clienteId > 0) sql += " AND f.ClienteId = @clienteId";
        if (!string.IsNullOrWhiteSpace(obra)) sql += " AND f.Obra ILIKE @obra";
        // BETWEEN includes both ends and compares DataEmissao exactly as it is stored.
        sql += " ORDER BY f.DataEmissao, f.Sequencial";

        return conn.Query<FaturaResumo>(sql, new
        {
            dataIni,
            dataFim,
            empresaId,
            clienteId,
            obra = string.IsNullOrWhiteSpace(obra) ? null : "%" + obra.Trim() + "%"
        }).AsList();
    }

    public Fatura? ObterPorId(int id)
    {
        using var conn = Db.Abrir();
        var f = conn.QuerySingleOrDefault<Fatura>(
            $"SELECT {Colunas} FROM LocFaturas WHERE Id = @id", new { id });
        // When the id does not exist, the item query is skipped and null is returned.
        if (f is null) return null;

        // Items come back in the 0-based Ordem that Salvar assigned.
        f.Itens = conn.Query<FaturaItem>(
            "SELECT Id, FaturaId, Ordem, Descricao, Unidade, Quantidade, ValorUnitario, ValorTotal FROM LocFaturaItens WHERE FaturaId = @id ORDER BY Ordem",
            new { id }).AsList();
        return f;
    }

    /// <summary>Próximo do Sequencial e do Número informativo, baseados na Série (empresa) e no Ano.</summary>
    public (int sequencial, string numero) ProximoNumero(int empresaId, int ano)
    {
        using var conn = Db.Abrir();
        // MAX yields NULL when the company has no invoice in that year, so the count starts from 0
        // and the first sequence is 1.
        int max = conn.ExecuteScalar<int?>(
            "SELECT MAX(Sequencial) FROM LocFaturas WHERE EmpresaId=@empresaId AND Ano=@ano",
            new { empresaId, ano }) ?? 0;
        int seq = max + 1;
        // For example, max 7 gives sequence 8 and number "<ano>-008"; :000 pads to at least three
        // digits, so 1234 stays 1234.
        return (seq, $"{ano}-{seq:000}");
    }

    public int Salvar(Fatura f)
    {
        using var conn = Db.Abrir();
        // Header and items commit together; if anything throws before Commit, the disposed
        // transaction is rolled back.
        using var tx = conn.BeginTransaction();

        // An Id of 0 marks an invoice that has not been saved yet.
        if (f.Id == 0)
        {
            // RETURNING gives back the generated key, which is stored on f so the items below can
            // reference it.
            f.Id = conn.ExecuteScalar<int>(@"
INSERT INTO LocFaturas
 (EmpresaId, Numero, Sequencial, Ano, DataEmissao, DataSaida, HoraSaida, Vencimento, NaturezaOperacao, Obra,
  ClienteId, DestNome, DestCpfCnpj, DestInscricaoEstadual, DestEndereco, DestBairro, DestMunicipio,
  DestUf, DestCep, DestTelefone, ValorTotal, ValorPorExtenso, Medicao, PeriodoInicio, PeriodoFim,
  InformacoesComplementares, TextoLegal,
  MostrarTransporte, TranspNome, TranspCnpj, TranspPlaca, TranspUf, TranspMunicipio, FretePorConta,
  VolQuantidade, VolEspecie, VolPesoBruto, Situacao, ContratoId, TituloId)
VALUES
 (@EmpresaId, @Numero, @Sequencial, @Ano, @DataEmissao, @DataSaida, @HoraSaida, @Vencimento, @NaturezaOperacao, @Obra,
  @ClienteId, @DestNome, @DestCpfCnpj, @DestInscricaoEstadual, @DestEndereco, @DestBairro, @DestMunicipio,
  @DestUf, @DestCep, @DestTelefone, @ValorTotal, @ValorPorExtenso, @Medicao, @PeriodoInicio, @PeriodoFim,
  @InformacoesComplementares, @TextoLegal,
  @MostrarTransporte, @TranspNome, @TranspCnpj, @TranspPlaca, @TranspUf, @TranspMunicipio, @FretePorConta,
  @VolQuantidade, @VolEspecie, @VolPesoBruto, @Situacao, @ContratoId, @TituloId)
RETURNING Id;", f, tx);
        }
        else
        {
            conn.Execute(@"
UPDATE LocFaturas SET
  EmpresaId=@EmpresaId, Numero=@Numero, Sequencial=@Sequencial, Ano=@Ano, DataEmissao=@DataEmissao,
  DataSaida=@DataSaida, HoraSaida=@HoraSaida, Vencimento=@Vencimento, NaturezaOperacao=@NaturezaOperacao, Obra=@Obra,
  ClienteId=@ClienteId, DestNome=@DestNome, DestCpfCnpj=@DestCpfCnpj, DestInscricaoEstadual=@DestInscricaoEstadual,
  DestEndereco=@DestEndereco, DestBairro=@DestBairro, DestMunicipio=@DestMunicipio, DestUf=@DestUf,
  DestCep=@DestCep, DestTelefone=@DestTelefone, ValorTotal=@ValorTotal, ValorPorExtenso=@ValorPorExtenso,
  Medicao=@Medicao, PeriodoInicio=@PeriodoInicio, PeriodoFim=@PeriodoFim,
  InformacoesComplementares=@InformacoesComplementares, TextoLegal=@TextoLegal,
  MostrarTransporte=@MostrarTransporte, TranspNome=@TranspNome, TranspCnpj=@TranspCnpj, TranspPlaca=@TranspPlaca,
  TranspUf=@TranspUf, TranspMunicipio=@TranspMunicipio, FretePorConta=@FretePorConta,
  VolQuantidade=@VolQuantidade, VolEspecie=@VolEspecie, VolPesoBruto=@VolPesoBruto, Situacao=@Situacao,
  ContratoId=@ContratoId, TituloId=@TituloId
WHERE Id=@Id;", f, tx);

            // Existing items are dropped and the full list is inserted again below, so each save
            // replaces every item row.
            conn.Execute("DELETE FROM LocFaturaItens WHERE FaturaId=@Id", new { f.Id }, tx);
        }

        // Ordem is rewritten from 0 in list order, which discards any value already set on the
        // items.
        int ordem = 0;
        foreach (var item in f.Itens)
        {
            item.FaturaId = f.Id;
            item.Ordem = ordem++;
            // Runs just before the insert, so the ValorTotal written is whatever Recalcular leaves
            // on the item.
            item.Recalcular();
            conn.Execute(@"
INSERT INTO LocFaturaItens (FaturaId, Ordem, Descricao, Unidade, Quantidade, ValorUnitario, ValorTotal)
VALUES (@FaturaId, @Ordem, @Descricao, @Unidade, @Quantidade, @ValorUnitario, @ValorTotal);", item, tx);
        }

        tx.Commit();
        return f.Id;
    }

    /// <summary>Vincula um título do Financeiro à fatura emitida.</summary>
    public void DefinirTitulo(int faturaId, int tituloId)
    {
        using var conn = Db.Abrir();
        // Changes only TituloId and leaves every other column untouched.
        conn.Execute("UPDATE LocFaturas SET TituloId=@tituloId WHERE Id=@faturaId", new { faturaId, tituloId });
    }

    public void Excluir(int id)
    {
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM LocFaturaItens WHERE FaturaId = @id", new { id });
        conn.Execute("DELETE FROM LocFaturas WHERE Id = @id", new { id });
    }

    public int Contar()
    {
        using var conn = Db.Abrir();
        return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM LocFaturas");
    }

    public int ContarPorContrato(int contratoId)
    {
        using var conn = Db.Abrir();
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM LocFaturas WHERE ContratoId = @contratoId", new { contratoId });
    }

    /// <summary>Data da emissão mais recente da fatura do contrato, ou vazio se nunca emitida.</summary>
    public string UltimaEmissaoContrato(int contratoId)
    {
        using var conn = Db.Abrir();
        // Returns "" when the contract has no invoices, because MAX then yields NULL.
        return conn.ExecuteScalar<string>(
            "SELECT MAX(DataEmissao) FROM LocFaturas WHERE ContratoId = @contratoId", new { contratoId }) ?? "";
    }

    public double SomaFaturamento(string dataIni, string dataFim)
    {
        using var conn = Db.Abrir();
        // COALESCE returns 0 when no invoice falls in the range, and ?? 0 also covers a null
        // result.
        return conn.ExecuteScalar<double?>(
            "SELECT COALESCE(SUM(ValorTotal),0) FROM LocFaturas WHERE DataEmissao BETWEEN @dataIni AND @dataFim",
            new { dataIni, dataFim }) ?? 0;
    }
}
