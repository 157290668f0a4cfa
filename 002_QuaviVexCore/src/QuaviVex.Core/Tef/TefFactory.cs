/*
 * Chooses the card-payment provider for a PDV configuration by name.
 */
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Tef;

public static class TefFactory
{
    public const string ProvedorSimulado = "Simulado";
    public const string ProvedorPayGo = "PayGo";
    public const string ProvedorSiTef = "SiTef";

    public static readonly string[] Provedores = [ProvedorSimulado, ProvedorPayGo, ProvedorSiTef];

    /// <summary>
    /// Returns null when the config is null or TEF is off. Names match case-sensitively, and any
    /// value other than the PayGo or SiTef constants, including null or empty, yields the simulated
    /// provider.
    /// </summary>
    public static ITefProvider? Obter(ConfiguracaoPdv cfg)
    {
        if (cfg is null || !cfg.TefAtivo) return null;
        return (cfg.TefProvedor ?? "") switch
        {
            ProvedorPayGo => new TefPayGoProvider(cfg),
            ProvedorSiTef => new TefSiTefProvider(cfg),
            _ => new TefSimuladoProvider()
        };
    }
}
