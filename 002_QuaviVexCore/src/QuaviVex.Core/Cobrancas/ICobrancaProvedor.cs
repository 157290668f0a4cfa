namespace QuaviVex.Core.Cobrancas;

/// <summary>Resultado de uma operação de cobrança (Pix instantâneo ou boleto).</summary>
public sealed record CobrancaResultado(bool Ok, string Txid, string CopiaCola = "",
                                       string LinhaDigitavel = "", string CodigoBarras = "", string Mensagem = "");
