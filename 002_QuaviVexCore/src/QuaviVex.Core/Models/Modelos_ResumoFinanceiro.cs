namespace QuaviVex.Core.Models;

/// <summary>Resumo de uma lista filtrada de títulos — os KPIs calculados sobre o que está na tela.</summary>
public sealed record ResumoFinanceiro(decimal EmAberto, decimal Vencido, decimal Recebido);
