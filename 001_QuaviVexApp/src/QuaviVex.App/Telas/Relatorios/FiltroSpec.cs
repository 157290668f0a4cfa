namespace QuaviVex.App.Telas.Relatorios;

/// <summary>Quais campos o filtro de um card de relatório mostra e as opções de cada um.</summary>
public sealed class FiltroSpec
{
    /// <summary>
    /// Bit flags: each CampoFiltro bit set here shows one field in the dialog. Situação and Ordenar
    /// also need a non-empty array.
    /// </summary>
    public CampoFiltro Campos { get; set; }
    /// <summary>Opções de "Situação" (a primeira é a escolhida de início).</summary>
    public string[] Situacoes { get; set; } = Array.Empty<string>();
    /// <summary>Opções de "Ordenar por" (a primeira é a escolhida de início).</summary>
    public string[] Ordenacoes { get; set; } = Array.Empty<string>();
    /// <summary>Rótulo do campo de pessoa (Cliente, Fornecedor...).</summary>
    public string RotuloPessoa { get; set; } = "Pessoa";
    /// <summary>O que o modo resumido agrupa (cliente, fornecedor, vendedor...).</summary>
    public string AgrupaPor { get; set; } = "";
}
