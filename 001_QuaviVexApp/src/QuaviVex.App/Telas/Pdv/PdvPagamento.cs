namespace QuaviVex.App.Telas.Pdv;

/// <summary>Um recebimento aplicado no PDV.</summary>
public sealed record PdvPagamento(
    string Meio, decimal Valor, bool Prazo, string Vencimento,
    string Operadora = "", int Parcelas = 1,
    string Nsu = "", string Autorizacao = "", string Bandeira = "");
