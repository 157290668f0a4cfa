using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Cobrancas.Bancos;

public static class BancoPixFactory
{
    /// <summary>
    /// Conectores Pix por API disponíveis. As demais instituições recebem
    /// Pix pelo QR estático/conciliação manual, sem consulta automática.
    /// </summary>
    public static readonly IReadOnlyList<(string Codigo, string Nome)> Suportados = new[]
    {
        ("077", "Banco Inter"),
        ("237", "Bradesco"),
        ("001", "Banco do Brasil"),
    };

    /// <summary>Cria o conector da conta, ou <c>null</c> se o banco não tem API ou ela está desligada.</summary>
    public static IBancoPix Para(ContaBancaria c) => !c.CobrancaApiHabilitada ? null
        : ((c.BancoCodigo ?? "").Trim().ToLowerInvariant()) switch
        {
            "077" or "inter"    => new InterPix(c),
            "237" or "bradesco" => new BradescoPix(c),
            "001" or "bb"       => new BancoDoBrasilPix(c),
            _                   => null
        };

    /// <summary>
    /// Builds a connector only to test whether one exists.
    /// </summary>
    public static bool TemApi(ContaBancaria c) => Para(c) is not null;

    /// <summary>
    /// Confere se já entrou na conta, desde o momento informado, um Pix com o valor exato
    /// e ainda não vinculado a uma cobrança. Retorna o Pix encontrado ou <c>null</c>.
    /// </summary>
    public static PixRecebido VerificarPagamento(ContaBancaria conta, decimal valor, DateTime desde)
    {
        var banco = Para(conta);
        if (banco is null) return null;
        // The query window starts 15 minutes before desde and ends 5 minutes after now; the Quando
        // filter uses the same widened start.
        var inicio = desde.AddMinutes(-15);
        var lista = banco.ListarPixRecebidos(inicio, DateTime.Now.AddMinutes(5));
        // Value must match exactly; the oldest candidate is checked first.
        foreach (var p in lista.Where(p => p.Valor == valor && p.Quando >= inicio).OrderBy(p => p.Quando))
        {
            // A Pix already linked to a charge by its E2eId is skipped.
            if (CobrancaRepositorio.PorE2e(p.E2eId) is null) return p;
        }
        return null;
    }
}
