/*
 * Models a registered service with codes, tax settings, ISS rate and prices, plus a paged result
 * pairing a list of services with a total count.
 */
namespace QuaviVex.Core.Models;

public sealed class Servico
{
    public int Id { get; set; }
    public string Codigo { get; set; } = "";
    /// <summary>
    /// New services are active unless Ativo is turned off.
    /// </summary>
    public bool Ativo { get; set; } = true;
    public string Nome { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string UnidadeSaida { get; set; } = "UN";
    public string Grupo { get; set; } = "";
    public string Atividade { get; set; } = "";
    public string CstIbsCbs { get; set; } = "";
    public string CctIbsCbs { get; set; } = "";
    public string TributacaoMunicipal { get; set; } = "";
    public string TributacaoFederal { get; set; } = "";
    public string CodTribNacional { get; set; } = "";
    public string CodTribMunicipal { get; set; } = "";
    public decimal AliquotaIss { get; set; }
    public decimal Custo { get; set; }
    public decimal PrecoVenda { get; set; }
    public decimal PrecoRevenda { get; set; }
    public string Observacoes { get; set; } = "";
    public string CriadoEm { get; set; } = "";
}

/// <summary>
/// Total is set independently of Itens, so nothing here keeps it equal to Itens.Count.
/// </summary>
public sealed record PaginaServicos(IReadOnlyList<Servico> Itens, int Total);
