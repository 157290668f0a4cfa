namespace QuaviVex.App.Telas.Financeiro;

/// <summary>Intenção do usuário num card de alerta da Central Financeira.</summary>
public enum AlertaAcao
{
    /// <summary>
    /// Nenhuma is zero, so a default AlertaAcao means no action chosen.
    /// </summary>
    Nenhuma,
    Pagar,
    Receber,
}
