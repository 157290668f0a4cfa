namespace QuaviVex.Core.Models;

/// <summary>
/// Forma de pagamento: descrição do usuário + código do meio oficial da NF-e (tag detPag/tPag),
/// que é o que vale na emissão. Na NFC-e todo recebimento tem meio obrigatório (&lt;tag tPag&gt;).
/// </summary>
public sealed class FormaPagamento
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";           // descrição exibida (definida pelo usuário)
    public string CodigoNfe { get; set; } = "01";    // cód. do meio oficial (TipoPagamento) — mapeia p/ tag tPag da emissão
    public bool AVista { get; set; } = true;         // à vista ou a prazo
    public bool Ativo { get; set; } = true;
    public int Ordem { get; set; }
}

public static class MeiosNfe
{
    /// <summary>
    /// Codes are two-digit strings compared exactly, so "1" will not match "01".
    /// </summary>
    public static readonly (string Codigo, string Descricao)[] Todos =
    {
        ("01","01 · Dinheiro"), ("02","02 · Cheque"), ("03","03 · Cartão de Crédito"), ("04","04 · Cartão de Débito"),
        ("05","05 · Crédito Loja"), ("10","10 · Vale Alimentação"), ("11","11 · Vale Refeição"), ("13","13 · Vale Combustível"),
        ("15","15 · Boleto Bancário"), ("17","17 · PIX"), ("18","18 · Transferência (TED/DOC)"), ("19","19 · Carteira Digital"),
        ("90","90 · Sem Pagamento"), ("99","99 · Outros"),
    };

    public static string Rotulo(string codigo)
    {
        foreach (var (c, d) in Todos) if (c == codigo) return d;
        return codigo;
    }
}
