using QuaviVex.Core.Models;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Dados para emissão de um MDF-e (Manifesto Eletrônico de Documentos Fiscais).
/// </summary>
public sealed class MdfeEmissao
{
    /// <summary>Número fiscal do MDF-e.</summary>
    public int Numero { get; set; }
    public int Serie { get; set; } = 1;
    /// <summary>
    /// Both dates are captured when the object is created, not when it is emitted.
    /// </summary>
    public DateTime DataEmissao { get; set; } = DateTime.Now;
    public DateTime DataInicioViagem { get; set; } = DateTime.Now;

    public int TipoEmitente { get; set; } = 2;       // 1=Prestador de serviço  2=Transportador de carga própria
    public int? TipoTransportador { get; set; }      // 1=ETC 2=TAC 3=CTC

    // Percurso
    public string UfIni { get; set; } = "";
    public string UfFim { get; set; } = "";
    public string CodMunCarrega { get; set; } = "";
    public string MunCarrega { get; set; } = "";
    public string CodMunDescarga { get; set; } = "";
    public string MunDescarga { get; set; } = "";
    public string CepCarrega { get; set; } = "";
    public string CepDescarga { get; set; } = "";

    // Carga
    public decimal ValorCarga { get; set; }
    /// <summary>
    /// The unit defaults to KG to match PesoKg.
    /// </summary>
    public string Unidade { get; set; } = "KG";
    public decimal PesoKg { get; set; }

    // Transportador
    public string Rntrc { get; set; } = "";

    // Contratante do serviço de transporte
    public string NomeContratante { get; set; } = "";
    public string DocContratante { get; set; } = "";

    // Veículo
    public Veiculo? Veiculo { get; set; }

    // Condutor (motorista)
    public Motorista? Condutor { get; set; }

    // Documentos relacionados (chaves dos CT-e + NF-e)
    public List<string> ChavesCte { get; set; } = new();
    public List<string> ChavesNfe { get; set; } = new();

    // Seguro da carga
    public int RespSeguro { get; set; } = 1;
    public string NomeSeguradora { get; set; } = "";
    public string CnpjSeguradora { get; set; } = "";
    public string NumeroApolice { get; set; } = "";
    public string NumeroAverbacao { get; set; } = "";

    // Produto predominante
    public string ProdutoPredominante { get; set; } = "";
    public string NcmProduto { get; set; } = "";

    // Informações adicionais
    public decimal ValorContrato { get; set; }
    public int TipoCarga { get; set; } = 5;
}
