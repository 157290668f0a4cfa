namespace QuaviVex.App.Licenca;

/// <summary>Papel da máquina na rede.</summary>
public enum PapelLicenca
{
    /// <summary>Licença ausente, inválida ou vencida.</summary>
    SemLicenca,
    /// <summary>Máquina que guarda o banco de dados.</summary>
    Servidor,
    /// <summary>Máquina de estação de trabalho.</summary>
    Terminal,
}
