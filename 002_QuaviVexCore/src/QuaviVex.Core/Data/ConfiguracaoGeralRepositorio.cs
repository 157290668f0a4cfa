/*
 * Reads and writes the single general-settings row, which is kept under Id 1 in ConfiguracaoGeral.
 * Each call opens its own connection from Db.Abrir and disposes it when the method returns. Atual
 * returns that row mapped by Dapper. Salvar upserts the row, so the first save inserts it and
 * later saves overwrite every column with the values of the object passed in.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class ConfiguracaoGeralRepositorio
{
    public static ConfiguracaoGeral Atual()
    {
        using var c = Db.Abrir();
        // If the row has never been saved, the ?? new() fallback returns a default-constructed
        // object instead of null. The caller cannot tell stored settings from defaults.
        return c.QueryFirstOrDefault<ConfiguracaoGeral>("SELECT * FROM ConfiguracaoGeral WHERE Id=1") ?? new();
    }

    /// <summary>
    /// Booleans are sent as 1 or 0 under the aliases NfseAuto, Confirmar and ExigirColab. Each
    /// alias appears in both the VALUES list and the UPDATE SET list, so renaming one means editing
    /// both.
    /// </summary>
    public static void Salvar(ConfiguracaoGeral c)
    {
        using var cn = Db.Abrir();
        // Id is fixed at 1 in VALUES and is never read from the object. Together with ON
        // CONFLICT(Id), this keeps the table at one settings row whatever Id the caller's object
        // carries.
        cn.Execute(
            "INSERT INTO ConfiguracaoGeral " +
            "(Id, ProdutoCfopPadrao, ProdutoUnidadePadrao, ProdutoCstIbsPadrao, ProdutoClassTribPadrao, " +
            " ServicoLc116Padrao, ServicoAliquotaIssPadrao, ServicoCodTribMunPadrao, NfseAutoFaturamento, " +
            " JurosMoraMensal, MultaAtraso, DiasVencimentoPadrao, OrcamentoValidadeDias, MensagemRodape, ConfirmarSaida, " +
            " ExigirColaboradorProducao) " +
            "VALUES " +
            "(1, @ProdutoCfopPadrao, @ProdutoUnidadePadrao, @ProdutoCstIbsPadrao, @ProdutoClassTribPadrao, " +
            " @ServicoLc116Padrao, @ServicoAliquotaIssPadrao, @ServicoCodTribMunPadrao, @NfseAuto, " +
            " @JurosMoraMensal, @MultaAtraso, @DiasVencimentoPadrao, @OrcamentoValidadeDias, @MensagemRodape, @Confirmar, " +
            " @ExigirColab) " +
            "ON CONFLICT(Id) DO UPDATE SET " +
            "  ProdutoCfopPadrao=@ProdutoCfopPadrao, ProdutoUnidadePadrao=@ProdutoUnidadePadrao, " +
            "  ProdutoCstIbsPadrao=@ProdutoCstIbsPadrao, ProdutoClassTribPadrao=@ProdutoClassTribPadrao, " +
            "  ServicoLc116Padrao=@ServicoLc116Padrao, ServicoAliquotaIssPadrao=@ServicoAliquotaIssPadrao, " +
            "  ServicoCodTribMunPadrao=@ServicoCodTribMunPadrao, NfseAutoFaturamento=@NfseAuto, " +
            "  JurosMoraMensal=@JurosMoraMensal, MultaAtraso=@MultaAtraso, DiasVencimentoPadrao=@DiasVencimentoPadrao, " +
            "  OrcamentoValidadeDias=@OrcamentoValidadeDias, MensagemRodape=@MensagemRodape, ConfirmarSaida=@Confirmar, " +
            "  ExigirColaboradorProducao=@ExigirColab",
            new
            {
                c.ProdutoCfopPadrao, c.ProdutoUnidadePadrao, c.ProdutoCstIbsPadrao, c.ProdutoClassTribPadrao,
                c.ServicoLc116Padrao, c.ServicoAliquotaIssPadrao, c.ServicoCodTribMunPadrao, NfseAuto = c.NfseAutoFaturamento ? 1 : 0,
                c.JurosMoraMensal, c.MultaAtraso, c.DiasVencimentoPadrao, c.OrcamentoValidadeDias,
                c.MensagemRodape, Confirmar = c.ConfirmarSaida ? 1 : 0, ExigirColab = c.ExigirColaboradorProducao ? 1 : 0
            }
        );
    }
}
