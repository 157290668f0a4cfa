namespace QuaviVex.Core.Models;

/// <summary>
/// Caminhão cadastrado em Gestão de Frota (espelho de GestaoDemandas/Models/Veiculo.cs). Dados
/// padronizados para uso em CT-e e MDF-e: placa, UF (emplacamento/covCTe), RNTC, marca/modelo.
/// Separado de <see cref="TransportadoraVeiculo"/>: esse é o Registro de Frota NOVO (TAC/ETC),
/// pode existir sem transportadora cadastrada e aparece no dropdown "Veículo rápido" das telas
/// de CT-e/MDF-e (nunca concorrendo com o cadastro existente da transportadora).
/// </summary>
public sealed class Veiculo
{
    public int Id { get; set; }
    public string Placa { get; set; } = "";
    public string Renavam { get; set; } = "";
    /// <summary>UF de emplacamento — preenche o covCTe/UF do veículo na SEFAZ (mesma regra do CT-e/MDF-e).</summary>
    public string Uf { get; set; } = "";
    /// <summary>
    /// This field is named Rntrc here but Rntc in TransportadoraVeiculo. Copying data between the
    /// two records has to map it by hand.
    /// </summary>
    public string Rntrc { get; set; } = "";
    public string Descricao { get; set; } = "";
    /// <summary>Tipo de rodado SEFAZ (campo `tpRodado` da MDF-e/CT-e — NÃO é enum de carga).</summary>
    public string TipoRodado { get; set; } = "01";
    /// <summary>Tipo de carroceria SEFAZ (campo `tpCar` da MDF-e/CT-e — NÃO é enum de carga).</summary>
    public string TipoCarroceria { get; set; } = "00";
    public int Tara { get; set; }
    public int CapacidadeKg { get; set; }
    /// <summary>
    /// The option tables below map the two-digit code stored in TipoRodado and TipoCarroceria to
    /// its label. Store the key, e.g. "03", not the label "03 - Cavalo Mecânico". The defaults "01"
    /// and "00" are both keys in those tables.
    /// </summary>
    public int CapacidadeM3 { get; set; }

    /// <summary>Opções do select "Tipo de rodado" (campo SEFAZ <c>tpRodado</c>).</summary>
    public static readonly IReadOnlyDictionary<string, string> RodadoOpcoes = new Dictionary<string, string>
    {
        ["01"] = "01 - Truck",
        ["02"] = "02 - Toco",
        ["03"] = "03 - Cavalo Mecânico",
        ["04"] = "04 - VAN",
        ["05"] = "05 - Utilitário",
        ["06"] = "06 - Outros",
    };

    /// <summary>Opções do select "Tipo de carroceria" (campo SEFAZ <c>tpCar</c>).</summary>
    public static readonly IReadOnlyDictionary<string, string> CarroceriaOpcoes = new Dictionary<string, string>
    {
        ["00"] = "00 - Não aplicável",
        ["01"] = "01 - Aberta",
        ["02"] = "02 - Fechada / Baú",
        ["03"] = "03 - Granelera",
        ["04"] = "04 - Porta Container",
        ["05"] = "05 - Sider",
    };
}
