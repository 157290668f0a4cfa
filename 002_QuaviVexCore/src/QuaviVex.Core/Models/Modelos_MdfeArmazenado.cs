using System.Text.Json;

namespace QuaviVex.Core.Models;

/// <summary>
/// MDF-e emitido/em edição, persistido em app/mdfe.sqlite. Espelha GestaoDemandas.Mdfe,
/// sem o Empresa* (single-tenant). Transmite/consulta/imprime/cancela/encerra via
/// <see cref="MdfeService"/> (Unimake) + Driver.Sefaz (AN-ONLY) direto no servidor.
/// DadosJson: MdfeDados (UIs + cStat/xMotivo/nProt + NFe autorizadas da rota).
/// XmlAssinado/XmlAutorizado ficam em colunas separadas (fora daquele JSON).
/// </summary>
public sealed class MdfeArmazenado
{
    public int Id { get; set; }
    public int Numero { get; set; }
    public int Serie { get; set; } = 1;
    public string Chave { get; set; } = "";
    public string DataEmissao { get; set; } = "";

    /// <summary>
    /// Percurso joins UfIni and UfFim exactly as they are, so with both blank it shows only " → ".
    /// </summary>
    public string UfIni { get; set; } = "";
    public string UfFim { get; set; } = "";
    public string Placa { get; set; } = "";
    public string Condutor { get; set; } = "";

    public int QtdCte { get; set; }
    public int QtdNfe { get; set; }
    public double ValorCarga { get; set; }
    public double PesoKg { get; set; }

    /// <summary>Em Digitação | Autorizado | Rejeitado | Cancelado | Encerrado.</summary>
    public string Situacao { get; set; } = "Em Digitação";

    public int CStat { get; set; }
    public string Motivo { get; set; } = "";
    public string Protocolo { get; set; } = "";

    public string XmlAssinado { get; set; } = "";
    public string XmlAutorizado { get; set; } = "";

    public int Ambiente { get; set; } = 1;

    /// <summary>Percurso "UFIni → UFFim" para os cards/grid.</summary>
    public string Percurso => UfIni + " → " + UfFim;

    /// <summary>
    /// This flag is separate from Situacao, which also has an "Encerrado" value. The two are stored
    /// independently, so code that closes an MDF-e has to update both.
    /// </summary>
    public bool Encerrado { get; set; }

    /// <summary>MdfeDados serializado (UIs + NFes autorizadas/pendentes + NFes importadas).</summary>
    public string DadosJson { get; set; } = "";
}
