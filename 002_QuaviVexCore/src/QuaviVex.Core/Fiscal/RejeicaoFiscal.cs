namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Transforma o "Rejeição: motivo" cru (ex.: "300 - EAN inválido", "213 - CNPJ do
/// destinatário inválido") numa frase PORTUGUÊS SIMPLES que o operador entende, e diz
/// ONDE corrigir. Assim o cliente corrige sozinho na hora em vez de procurar suporte.
/// </summary>
public static class RejeicaoFiscal
{
    public sealed record Ajuda(string Resumo, string OndeCorrigir);

    // Catálogo ORDENADO do mais específico pro mais genérico — a primeira chave que
    // casar com o motivo (em minúsculas) vence. Se não casar nada, devolve null e a
    // tela mostra o motivo original da SEFAZ.
    public static Ajuda? Explicar(string? motivo)
    {
        // Every key below must be written in lowercase, since only the motive is lowered.
        var m = (motivo ?? "").ToLowerInvariant();
        if (m.Length == 0) return null;

        if (m.Contains("cean") || m.Contains("gtin"))
            return new Ajuda("O código de barras (GTIN/EAN) do produto é inválido.",
                "Cadastros → Produtos → abra o produto → campo \"Código de barras\": corrija para um EAN válido OU deixe o campo em branco para emitir sem GTIN.");
        if (m.Contains("ncm"))
            return new Ajuda("O NCM do produto está ausente ou inválido (precisa ter 8 dígitos).",
                "Cadastros → Produtos → abra o produto → campo NCM.");
        if (m.Contains("cest"))
            return new Ajuda("O CEST do produto está ausente/inválido (obrigatório para produtos com Substituição Tributária).",
                "Cadastros → Produtos → campo CEST.");
        if (m.Contains("cfop"))
            return new Ajuda("O CFOP da operação está incorreto para esta venda.",
                "Configurações → Empresa (CFOP padrão) ou a tributação do produto.");
        // "tribut" is broad, so this check stays after the product-field ones. A message naming
        // both NCM and tributação is still explained as NCM.
        if (m.Contains("csosn") || m.Contains("cst") || m.Contains("tribut"))
            return new Ajuda("A situação tributária (CST/CSOSN) do produto ou da empresa está incorreta.",
                "Cadastros → Produtos → tributação, e Configurações → Empresa → regime tributário.");
        if (m.Contains("csc") || m.Contains("cidtoken") || m.Contains("id token") || m.Contains("idtoken"))
            return new Ajuda("O CSC (Código de Segurança do Contribuinte) da NFC-e está ausente ou errado.",
                "Configurações → Empresa → dados fiscais → CSC e ID do CSC (pegue no portal da SEFAZ do seu estado).");
        if (m.Contains("certificad"))
            return new Ajuda("Problema com o certificado digital (vencido, senha incorreta ou não instalado).",
                "Configurações → Empresa → Certificado digital (confira a validade no topo da tela).");
        // The word-boundary pattern matches "ie" only as a standalone word, not inside longer
        // words.
        if ((m.Contains("inscri") && m.Contains("estad")) || System.Text.RegularExpressions.Regex.IsMatch(m, @"\bie\b"))
            return new Ajuda("A Inscrição Estadual (da empresa ou do cliente) está inválida.",
                "Configurações → Empresa → Inscrição Estadual, ou o cadastro do cliente.");
        // Placed after the IE check, so a message citing the CNPJ's inscrição estadual gets the IE
        // help.
        if (m.Contains("cpf") || m.Contains("cnpj"))
            return new Ajuda("O CPF/CNPJ do destinatário é inválido.",
                "Confira o documento do cliente informado no cupom, ou o cadastro do cliente.");
        if (m.Contains("unidade") || m.Contains("ucom") || m.Contains("utrib"))
            return new Ajuda("A unidade de medida do produto está inválida.",
                "Cadastros → Produtos → campo Unidade.");
        if (m.Contains("vprod") || m.Contains("vnf") || m.Contains("valor total"))
            return new Ajuda("O valor de um item ou o total da nota está inconsistente.",
                "Revise a quantidade e o preço dos itens do cupom.");
        // && binds tighter than ||, so this matches dhemi, or data together with emiss, or any
        // message containing "hora".
        if (m.Contains("dhemi") || (m.Contains("data") && m.Contains("emiss") || m.Contains("hora")))
            return new Ajuda("A data/hora de emissão está fora da janela aceita pela SEFAZ.",
                "Verifique a data e a hora (relógio) do computador do caixa.");

        return null; // não reconhecido → mostra o motivo original (a tela faz esse fallback)
    }

    // Tira o nº do item do motivo da rejeição: "260 - erro ... nItem: 2 ..." → 2.
    // 0 = não veio número.
    public static int ItemDaMensagem(string? motivo)
    {
        // Case-insensitive, with an optional ':' or '=': "nItem: 2" gives 2 and "NITEM=15" gives
        // 15.
        var m = System.Text.RegularExpressions.Regex.Match(
            motivo ?? "", @"nItem\s*[:=]?\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // A digit run too large for int fails TryParse and also yields 0.
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
    }
}
