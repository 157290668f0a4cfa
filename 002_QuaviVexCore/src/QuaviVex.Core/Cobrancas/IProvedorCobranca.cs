using QuaviVex.Core.Models;

namespace QuaviVex.Core.Cobrancas;

/// <summary>Status normalizado de uma cobrança no provedor (independente do dialeto do PSP).</summary>
public enum StatusCobranca { Indefinido, Pendente, Pago, Cancelado, Erro }

/// <summary>
/// Interface comum para provedores de cobrança. Cada banco/PSP implementa seu adaptador.
/// </summary>
public interface IProvedorCobranca
{
    /// <summary>Nome comercial do provedor.</summary>
    string Nome { get; }
    /// <summary>Se true, o provedor gera cobrança/PIX via API.</summary>
    bool SuportaApi { get; }
    /// <summary>Gera uma cobrança PIX e devolve o copia-e-cola + txid.</summary>
    CobrancaResultado GerarPix(ContaBancaria conta, decimal valor, string txid, string pagadorNome, string descricao);
    /// <summary>Consulta o status de uma cobrança pelo txid.</summary>
    StatusCobranca ConsultarPix(ContaBancaria conta, string txid);
}
