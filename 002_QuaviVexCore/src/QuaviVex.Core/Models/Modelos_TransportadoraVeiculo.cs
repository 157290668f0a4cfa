namespace QuaviVex.Core.Models;

/// <summary>
/// Caminhão cadastrado em Gestão de Frota. Dados padronizados para uso em CT-e e MDF-e:
/// placa, UF (onde foi emplacado), RNTC e marca/modelo. Vinculado à transportadora dona do veículo.
/// </summary>
public sealed class TransportadoraVeiculo
{
    /// <summary>
    /// This differs from Veiculo in that a record here always belongs to a transportadora through
    /// TransportadoraId. A Veiculo can exist with no transportadora at all.
    /// </summary>
    public int Id { get; set; }
    /// <summary>Id da transportadora dona do caminhão.</summary>
    public int TransportadoraId { get; set; }
    /// <summary>Placa normalizada (só letras/números, maiúscula, sem hífen) — ex.: ABC1D23.</summary>
    public string Placa { get; set; } = "";
    /// <summary>UF de emplacamento (2 letras) — preenche o covCTe/UF do veículo na SEFAZ.</summary>
    public string Uf { get; set; } = "";
    /// <summary>RNTRC do proprietário do veículo (ANTT RC-VPO).</summary>
    public string Rntc { get; set; } = "";
    /// <summary>Marca/modelo do caminhão (opcional).</summary>
    public string MarcaModelo { get; set; } = "";
    /// <summary>RENAVAM do caminhão (opcional).</summary>
    public string Renavam { get; set; } = "";
}
