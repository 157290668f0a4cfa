/*
 * Persists the point-of-sale settings as one row with Id 1 in ConfiguracaoPdv. Atual returns the
 * stored row, or a default-constructed object when no row exists yet. Salvar normalises the input
 * before writing: booleans become 1 or 0, most text fields are trimmed, and two fields get
 * fallback values when blank. Every column is written on each save, both in the insert and in the
 * conflict update. Each method opens and disposes its own connection.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class ConfiguracaoPdvRepositorio
{
    public static ConfiguracaoPdv Atual()
    {
        using var c = Db.Abrir();
        // A missing row yields a fresh object with model defaults, never null.
        return c.QueryFirstOrDefault<ConfiguracaoPdv>("SELECT * FROM ConfiguracaoPdv WHERE Id=1") ?? new();
    }

    /// <summary>
    /// A blank or whitespace BalancaPrefixo is stored as "2", and a blank TefProvedor is stored as
    /// "Simulado". Otherwise both are trimmed, so " X " is saved as "X". GruposOcultosPdv and the
    /// SiTef and PayGo fields are trimmed, with null saved as an empty string. MensagemRotativa and
    /// MensagemCupom are passed through unchanged, null included.
    /// </summary>
    public static void Salvar(ConfiguracaoPdv c)
    {
        using var cn = Db.Abrir();
        // Most parameters use short aliases declared in the anonymous object below. For example,
        // CliSiTefPath is bound from SiDll and BalancaPrefixo from BalPrefixo. Adding a column
        // means editing the column list, VALUES, the SET clause and the object together. The SET
        // clause lists columns in a different order from INSERT, which is harmless because Dapper
        // binds by name.
        cn.Execute(
            @"INSERT INTO ConfiguracaoPdv (Id, MensagemRotativa, SolicitarQuantidade, PerguntarVendedor, SomAoAdicionar, ExibirEstoqueNaBusca, OcultarEstoqueZeradoNaBusca, PermitirEstoqueNegativo, MensagemCupom, AbrirGaveta, NaoFiscal, PerguntarNfceNoDnf, PermitirDataRetroativa, GruposOcultosPdv, MostrarEnderecoEntregaCupom, BalancaAtiva, BalancaPrefixo, BalancaModoPreco, RemoverZeroEsquerdaCodigoBarras, TefAtivo, TefProvedor, TelaClienteAtiva, ExigirClienteNaEntrega, SiTefEndereco, SiTefLoja, SiTefTerminal, SiTefOperador, CliSiTefPath, PayGoEndereco, PayGoPontoCaptura, PayGoOperador, PayGoDiretorio)
            VALUES (1, @MensagemRotativa, @SolQtd, @PergVend, @Som, @Estq, @OcZero, @EstqNeg, @MensagemCupom, @Gaveta, @NaoFiscal, @PergNfceDnf, @DataRetro, @GruposOcultos, @MostrarEndEntrega, @BalAtiva, @BalPrefixo, @BalModoPreco, @RemZeroCb, @TefAtivo, @TefProvedor, @TelaCli, @ExigCliEntrega, @SiEnd, @SiLoja, @SiTerm, @SiOper, @SiDll, @PgEnd, @PgPonto, @PgOper, @PgDir)
            ON CONFLICT(Id) DO UPDATE SET
                MensagemRotativa=@MensagemRotativa, SolicitarQuantidade=@SolQtd, PerguntarVendedor=@PergVend, SomAoAdicionar=@Som,
                ExibirEstoqueNaBusca=@Estq, OcultarEstoqueZeradoNaBusca=@OcZero, PermitirEstoqueNegativo=@EstqNeg, MensagemCupom=@MensagemCupom, AbrirGaveta=@Gaveta, NaoFiscal=@NaoFiscal, PerguntarNfceNoDnf=@PergNfceDnf, PermitirDataRetroativa=@DataRetro, GruposOcultosPdv=@GruposOcultos, MostrarEnderecoEntregaCupom=@MostrarEndEntrega,
                RemoverZeroEsquerdaCodigoBarras=@RemZeroCb,
                BalancaAtiva=@BalAtiva, BalancaPrefixo=@BalPrefixo, BalancaModoPreco=@BalModoPreco, TefAtivo=@TefAtivo, TefProvedor=@TefProvedor, TelaClienteAtiva=@TelaCli, ExigirClienteNaEntrega=@ExigCliEntrega,
                SiTefEndereco=@SiEnd, SiTefLoja=@SiLoja, SiTefTerminal=@SiTerm, SiTefOperador=@SiOper, CliSiTefPath=@SiDll,
                PayGoEndereco=@PgEnd, PayGoPontoCaptura=@PgPonto, PayGoOperador=@PgOper, PayGoDiretorio=@PgDir",
            new
            {
                c.MensagemRotativa, c.MensagemCupom,
                SolQtd = c.SolicitarQuantidade ? 1 : 0, PergVend = c.PerguntarVendedor ? 1 : 0, Som = c.SomAoAdicionar ? 1 : 0,
                Estq = c.ExibirEstoqueNaBusca ? 1 : 0, OcZero = c.OcultarEstoqueZeradoNaBusca ? 1 : 0, EstqNeg = c.PermitirEstoqueNegativo ? 1 : 0,
                Gaveta = c.AbrirGaveta ? 1 : 0, NaoFiscal = c.NaoFiscal ? 1 : 0, PergNfceDnf = c.PerguntarNfceNoDnf ? 1 : 0, DataRetro = c.PermitirDataRetroativa ? 1 : 0,
                GruposOcultos = (c.GruposOcultosPdv ?? "").Trim(), MostrarEndEntrega = c.MostrarEnderecoEntregaCupom ? 1 : 0,
                BalAtiva = c.BalancaAtiva ? 1 : 0, BalPrefixo = string.IsNullOrWhiteSpace(c.BalancaPrefixo) ? "2" : c.BalancaPrefixo.Trim(), BalModoPreco = c.BalancaModoPreco ? 1 : 0, RemZeroCb = c.RemoverZeroEsquerdaCodigoBarras ? 1 : 0,
                TefAtivo = c.TefAtivo ? 1 : 0, TefProvedor = string.IsNullOrWhiteSpace(c.TefProvedor) ? "Simulado" : c.TefProvedor.Trim(),
                TelaCli = c.TelaClienteAtiva ? 1 : 0, ExigCliEntrega = c.ExigirClienteNaEntrega ? 1 : 0,
                SiEnd = (c.SiTefEndereco ?? "").Trim(), SiLoja = (c.SiTefLoja ?? "").Trim(), SiTerm = (c.SiTefTerminal ?? "").Trim(),
                SiOper = (c.SiTefOperador ?? "").Trim(), SiDll = (c.CliSiTefPath ?? "").Trim(),
                PgEnd = (c.PayGoEndereco ?? "").Trim(), PgPonto = (c.PayGoPontoCaptura ?? "").Trim(),
                PgOper = (c.PayGoOperador ?? "").Trim(), PgDir = (c.PayGoDiretorio ?? "").Trim()
            });
    }
}
