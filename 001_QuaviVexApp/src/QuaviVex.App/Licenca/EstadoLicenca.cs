namespace QuaviVex.App.Licenca;

/// <summary>
/// Os 5 estados possíveis da licença.
/// </summary>
public enum EstadoLicenca
{
    /// <summary>Período de avaliação.</summary>
    Trial,

    /// <summary>Trial esgotado, aguardando ação do operador.</summary>
    Expirado,

    /// <summary>Chave inserida pelo operador e validada.</summary>
    Ativado,

    /// <summary>A validade da chave expirou.</summary>
    Vencido,

    /// <summary>
    /// Falha de integridade da licença. Exige o bloqueio do sistema.
    /// </summary>
    Adulterado,
}
