/*
 * Produces an always-approved card result without any device. The NSU comes from the current time
 * to the second, the authorization from the clock ticks and the brand from the current
 * millisecond. MontarComprovante then formats a fixed-layout receipt, and Cancelar always returns
 * true.
 */
using System.Globalization;

namespace QuaviVex.Core.Tef;

public sealed class TefSimuladoProvider : ITefProvider
{
    public string Nome => TefFactory.ProvedorSimulado;

    public TefResultado Pagar(TefPagamentoReq req)
    {
        var agora = DateTime.Now;
        var nsu = agora.ToString("yyMMddHHmmss");
        // Last six digits of the tick count, zero-padded, so ticks ending in 000042 give "000042".
        var aut = (agora.Ticks % 1_000_000).ToString("D6");
        // The millisecond (0 to 999) modulo four picks one of the four brands; millisecond 7 gives
        // index 3, HIPERCARD.
        var bandeira = Bandeiras[Math.Abs(agora.Millisecond) % Bandeiras.Length];
        var rede = "SIMULADO";
        var parcelas = req.Tipo == TefTipoCartao.Debito ? 1 : Math.Max(1, req.Parcelas);
        var comprovante = MontarComprovante(req, nsu, aut, bandeira, rede, parcelas, agora);
        return new TefResultado(true, nsu, aut, bandeira, rede, parcelas, req.Valor, req.Tipo, comprovante, "APROVADA (SIMULADO)");
    }

    public bool Cancelar(string nsu, decimal valor) => true;

    private static string MontarComprovante(TefPagamentoReq req, string nsu, string aut, string bandeira,
        string rede, int parc, DateTime agora)
    {
        var tipo = req.Tipo == TefTipoCartao.Credito ? "CREDITO" : "DEBITO";
        // Debit always shows "A VISTA"; credit with 3 installments shows "PARCELADO 3x".
        var modal = req.Tipo == TefTipoCartao.Credito
            ? (parc > 1 ? $"PARCELADO {parc}x" : "A VISTA")
            : "A VISTA";
        // Lines are joined with "\n", and the amount uses pt-BR grouping, so 1234.5 prints as
        // "1.234,50".
        return string.Join("\n",
            "= = = = COMPROVANTE TEF = = = =",
            "** TRANSACAO SIMULADA **",
            "REDE: " + rede,
            "BANDEIRA: " + bandeira,
            tipo + "  -  " + modal,
            "VALOR: R$ " + req.Valor.ToString("N2", PtBr),
            "NSU: " + nsu,
            "AUTORIZACAO: " + aut,
            $"DATA: {agora:dd/MM/yyyy HH:mm:ss}",
            "CARTAO: **** **** **** 0000",
            "APROVADA",
            "= = = = = = = = = = = = = = = =");
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly string[] Bandeiras = ["VISA", "MASTERCARD", "ELO", "HIPERCARD"];
}
