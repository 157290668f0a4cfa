using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Cobrancas;

public static class ProvedorCobrancaFactory
{
    // (codigo, nome) dos bancos com provedor de cobrança por API
    public static readonly IReadOnlyList<(string Codigo, string Nome)> BancosComApi = new List<(string Codigo, string Nome)>();

    /// <summary>Seleciona o provedor para a conta: o BR Code neutro, com nome e cidade da empresa atual.</summary>
    public static IProvedorCobranca Para(ContaBancaria conta)
    {
        var emp = EmpresaRepositorio.Atual();
        // BRASIL is used when the company has no municipality; the trade name falls back to the
        // legal name.
        var cidade = string.IsNullOrWhiteSpace(emp.Municipio) ? "BRASIL" : emp.Municipio;
        var nome = string.IsNullOrWhiteSpace(emp.NomeFantasia) ? emp.RazaoSocial : emp.NomeFantasia;
        return new ProvedorPixLocal(nome, cidade);
    }
}

/// <summary>Provedor genérico por QR local (PixCopiaECola). Funciona para qualquer banco sem depender de API.</summary>
public sealed class ProvedorPixLocal : IProvedorCobranca
{
    private readonly string _nomeRecebedor;
    private readonly string _cidade;

    public ProvedorPixLocal(string nomeRecebedor, string cidade)
    {
        _nomeRecebedor = nomeRecebedor;
        _cidade = cidade;
    }

    public string Nome => "Pix (QR local)";
    public bool SuportaApi => false;

    public CobrancaResultado GerarPix(ContaBancaria conta, decimal valor, string txid, string pagadorNome, string descricao)
    {
        // Without a Pix key the result fails but keeps the txid, with empty payload fields and the
        // error message.
        if (string.IsNullOrWhiteSpace(conta.ChavePix))
            return new CobrancaResultado(false, txid, "", "", "", "A conta não tem chave Pix cadastrada.");

        var copiaCola = PixBrCode.Gerar(conta.ChavePix, _nomeRecebedor, _cidade, valor, txid, descricao);
        return new CobrancaResultado(true, txid, copiaCola, "", "", "");
    }

    /// <summary>
    /// A locally generated QR has no remote state to query, so the status is always Indefinido.
    /// </summary>
    public StatusCobranca ConsultarPix(ContaBancaria conta, string txid) => StatusCobranca.Indefinido;
}
