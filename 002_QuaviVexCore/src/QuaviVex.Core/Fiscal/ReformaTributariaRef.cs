namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Tabelas de referência — fonte ÚNICA para os combos de Config. Natureza de Operação
/// e do cadastro de Produto.
/// </summary>
public static class ReformaTributariaRef
{
    /// <summary>
    /// Base da UI: copia os DOIS campos (code, label).
    /// </summary>
    public static object[] ParaCombo((string Codigo, string Rotulo)[] tabela) =>
        tabela.Select(t => (object)$"{t.Codigo} - {t.Rotulo}").ToArray();

    /// <summary>
    /// Extrai só o código de um item no formato "620002 - Operações com insumos
    /// agropecuários" (o que o usuário vê no combo). Tolerador: se não tiver o " - ",
    /// usa o texto inteiro. Em ambos os casos ficam só letras e dígitos.
    /// </summary>
    public static string SoCodigo(string texto)
    {
        // A null input yields an empty code.
        var t = (texto ?? "").Trim();
        var traco = t.IndexOf(" - ", StringComparison.Ordinal);
        // Only a separator after the first character splits; otherwise the whole text is filtered.
        // "620002 - Operações..." gives "620002", and "62.00.02" also gives "620002".
        return new string((traco > 0 ? t[..traco] : t).Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Encontra o código numa tabela e devolve o item como está no combo
    /// ("COD - desc"). Se o código não estiver na tabela, devolve só o código.
    /// </summary>
    public static string RotuloDoCodigo((string Codigo, string Rotulo)[] tabela, string codigo)
    {
        var c = (codigo ?? "").Trim();
        // Ordinal, case-sensitive match on the trimmed code. With no match the default tuple has a
        // null Codigo, which is what the next line tests.
        var hit = tabela.FirstOrDefault(t => t.Codigo == c);
        return hit.Codigo is null ? c : $"{hit.Codigo} - {hit.Rotulo}";
    }

    // ---- CST IBS/CBS (2026+) ----
    //
    // Deriva de IbsCbsCalculo.Csts; só os SUPORTADOS aparecem para o usuário escolher.
    public static readonly (string Codigo, string Rotulo)[] CstIbsCbs = IbsCbsCalculo.Csts
        .Where(c => c.Suportado)
        .Select(c => (c.Codigo, c.Descricao))
        .ToArray();

    // cClassTrib: a MESMA lista serve o combo da Config. Natureza e o do Produto.
    public static readonly (string Codigo, string Rotulo)[] ClassTribIbsCbs =
        new[] { ("000001", "Situações tributadas integralmente pelo IBS e CBS") };

    // CST do IS — placeholders; nenhum deles gera IS sozinho.
    public static readonly (string Codigo, string Rotulo)[] CstIs =
    {
        ("000", "Não sujeito ao IS"),
        ("001", "Sujeito ao IS - alíquota ad valorem"),
        ("002", "Sujeito ao IS - alíquota específica (por unidade)")
    };
}
