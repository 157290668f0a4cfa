/*
 * Manages bank accounts stored in ContasBancarias: listing, fetching, inserting or updating,
 * deleting with an audit entry, and picking the account that receives Pix. A balance is not
 * stored; it is computed as the opening balance plus ENTRADA movements minus SAIDA movements from
 * MovimentosBancarios. Public methods open their own connection. The internal SaldoAtual overload
 * instead runs on a connection the caller already holds.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class ContaBancariaRepositorio
{
    public static IReadOnlyList<ContaBancaria> Listar(bool somenteAtivas = false)
    {
        using var c = Db.Abrir();
        // Only this fixed filter text is concatenated into the SQL; nothing supplied by the caller
        // enters the string.
        var w = somenteAtivas ? "WHERE Ativo=1" : "";
        return c.Query<ContaBancaria>("SELECT * FROM ContasBancarias " + w + " ORDER BY Nome, Banco").ToList();
    }

    public static ContaBancaria? Obter(int id)
    {
        using var c = Db.Abrir();
        // Returns null when no account has this Id.
        return c.QueryFirstOrDefault<ContaBancaria>("SELECT * FROM ContasBancarias WHERE Id=@id", new { id });
    }

    public static int Salvar(ContaBancaria c)
    {
        using var cn = Db.Abrir();
        // Id 0 marks a new account: the INSERT returns the generated Id through RETURNING, and the
        // update is skipped. Any other Id runs the UPDATE and returns that same Id, even if no row
        // matched.
        if (c.Id == 0)
        {
            return cn.ExecuteScalar<int>(@"
                INSERT INTO ContasBancarias
                    (Nome, Banco, Agencia, Conta, Tipo, SaldoInicial, Ativo, Observacoes,
                     ChavePix, PixTipoChave, RecebePix, BancoCodigo, Carteira, Convenio, NossoNumeroAtual, JurosMes, MultaPercent,
                     CobrancaApiHabilitada, ApiAmbiente, ApiClientId, ApiClientSecret, ApiChaveApp, ApiCertificadoPath, ApiCertificadoSenha,
                     ApiKeyPath, ApiChainPath, ApiBaseUrl)
                VALUES
                    (@Nome, @Banco, @Agencia, @Conta, @Tipo, @SaldoInicial, @Ativo, @Observacoes,
                     @ChavePix, @PixTipoChave, @RecebePix, @BancoCodigo, @Carteira, @Convenio, @NossoNumeroAtual, @JurosMes, @MultaPercent,
                     @CobrancaApiHabilitada, @ApiAmbiente, @ApiClientId, @ApiClientSecret, @ApiChaveApp, @ApiCertificadoPath, @ApiCertificadoSenha,
                     @ApiKeyPath, @ApiChainPath, @ApiBaseUrl) RETURNING Id;", c);
        }
        cn.Execute(@"UPDATE ContasBancarias SET Nome=@Nome, Banco=@Banco, Agencia=@Agencia, Conta=@Conta,
                     Tipo=@Tipo, SaldoInicial=@SaldoInicial, Ativo=@Ativo, Observacoes=@Observacoes,
                     ChavePix=@ChavePix, PixTipoChave=@PixTipoChave, RecebePix=@RecebePix, BancoCodigo=@BancoCodigo, Carteira=@Carteira,
                     Convenio=@Convenio, NossoNumeroAtual=@NossoNumeroAtual, JurosMes=@JurosMes, MultaPercent=@MultaPercent,
                     CobrancaApiHabilitada=@CobrancaApiHabilitada, ApiAmbiente=@ApiAmbiente, ApiClientId=@ApiClientId,
                     ApiClientSecret=@ApiClientSecret, ApiChaveApp=@ApiChaveApp, ApiCertificadoPath=@ApiCertificadoPath,
                     ApiCertificadoSenha=@ApiCertificadoSenha, ApiKeyPath=@ApiKeyPath, ApiChainPath=@ApiChainPath,
                     ApiBaseUrl=@ApiBaseUrl WHERE Id=@Id", c);
        return c.Id;
    }

    public static ContaBancaria? ContaPix()
    {
        using var c = Db.Abrir();
        // Picks the active, Pix-receiving account with the lowest Id. Any nonzero flag counts as
        // true, and null is returned when no account qualifies.
        return c.QueryFirstOrDefault<ContaBancaria>("SELECT * FROM ContasBancarias WHERE Ativo<>0 AND RecebePix<>0 ORDER BY Id LIMIT 1");
    }

    public static void Excluir(int id)
    {
        // exclui a conta e grava auditoria do que caiu.
        var conta = Obter(id);
        // The account is read before the delete so its Rotulo can appear in the audit text. If no
        // such account existed, conta is null and the message shows empty quotes.
        using var c = Db.Abrir();
        // This statement removes only the ContasBancarias row.
        c.Execute("DELETE FROM ContasBancarias WHERE Id=@id", new { id });
        // Auditing happens after the delete and runs even when nothing was deleted.
        AuditoriaRepositorio.Registrar(
            "Movimentação Bancária", "EXCLUIR", "Conta bancária", id,
            "Excluiu a conta \"" + (conta?.Rotulo) + "\"", "");
    }

    public static decimal SaldoAtual(int contaId)
    {
        using var c = Db.Abrir();
        return SaldoAtual(c, contaId);
    }

    /// <summary>
    /// Uses the caller's connection and does not dispose it. The three totals come from separate
    /// queries.
    /// </summary>
    internal static decimal SaldoAtual(System.Data.IDbConnection cn, int contaId)
    {
        // COALESCE turns a null SaldoInicial into 0.
        var inicial = cn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SaldoInicial,0) FROM ContasBancarias WHERE Id=@id", new { id = contaId });
        var entradas = cn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(Valor),0) FROM MovimentosBancarios WHERE ContaId=@id AND Tipo='ENTRADA'", new { id = contaId });
        // Only Tipo values exactly equal to 'ENTRADA' or 'SAIDA' are counted; movements of any
        // other Tipo do not affect the balance.
        var saidas = cn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(Valor),0) FROM MovimentosBancarios WHERE ContaId=@id AND Tipo='SAIDA'", new { id = contaId });
        // Example: SaldoInicial 1000, entries 250 and 50, and one exit of 120 give 1000 + 300 -
        // 120 = 1180.
        return inicial + entradas - saidas;
    }
}
