/*
 * Connects to PayGo through PGWebLib via P/Invoke. The constructor points the native DLL search at
 * the configured folder before Pagar makes the first native call. Pagar requires a capture point,
 * then calls PW_iInit and maps a missing DLL, the wrong architecture or a nonzero return into
 * TefException messages. Every path through Pagar, including a successful init, ends in a
 * TefException, and Cancelar always throws.
 */
using System.Runtime.InteropServices;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Tef;

/// <summary>
/// Integração nativa PayGo Integrado (PGWebLib) via P/Invoke. Roda no caixa (64 bits) e aciona o PinPad conectado a ele.
/// A PGWebLib é buscada no diretório configurado, via SetDllDirectory (kernel32). Por ora só inicializa a biblioteca;
/// a transação de cartão ainda não é concluída.
/// </summary>
public sealed class TefPayGoProvider : ITefProvider
{
    const string DLL = "PGWebLib.dll";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectory(string lpPathName);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    static extern int PW_iInit(string pszWorkingDir);

    private readonly string _endereco;
    private readonly string _pontoCaptura;
    private readonly string _operador;
    private readonly string _diretorio;

    public string Nome => TefFactory.ProvedorPayGo;

    public TefPayGoProvider(ConfiguracaoPdv cfg)
    {
        // Blank address defaults to loopback; the other settings become trimmed strings, with null
        // treated as empty.
        _endereco = string.IsNullOrWhiteSpace(cfg.PayGoEndereco) ? "127.0.0.1" : cfg.PayGoEndereco.Trim();
        _pontoCaptura = (cfg.PayGoPontoCaptura ?? "").Trim();
        _operador = (cfg.PayGoOperador ?? "").Trim();
        _diretorio = (cfg.PayGoDiretorio ?? "").Trim();
        // P/Invoke resolves PGWebLib lazily on the first call, so this must happen before Pagar
        // runs. Any failure is ignored, so construction does not throw here.
        if (_diretorio.Length > 0 && Directory.Exists(_diretorio))
        {
            try { SetDllDirectory(_diretorio); } catch { /* ignora */ }
        }
    }

    public TefResultado Pagar(TefPagamentoReq req)
    {
        if (_pontoCaptura.Length == 0)
            throw new TefException("PayGo não configurado: informe o Ponto de Captura em Configurações do PDV → TEF.");

        int ret;
        try
        {
            // The working directory is the configured folder, or the application's base directory
            // when none is set. A missing or wrong-architecture DLL surfaces at this first native
            // call.
            ret = PW_iInit(_diretorio.Length > 0 ? _diretorio : AppContext.BaseDirectory);
        }
        catch (DllNotFoundException)
        {
            throw new TefException("PayGo Integrado (PGWebLib) não encontrado. Instale o PayGo Integrado na máquina do caixa (ou informe a pasta em Configurações → TEF).");
        }
        catch (BadImageFormatException)
        {
            throw new TefException("PGWebLib com arquitetura errada (o app é 64 bits — use o PayGo 64 bits).");
        }
        // Only a return of 0 counts as a successful init.
        if (ret != 0)
            throw new TefException($"Falha ao iniciar o PayGo (código {ret}). Verifique o PayGo Integrado e o Ponto de Captura.");

        throw new TefException("PayGo conectado. A transação de cartão será concluída na homologação com o PGWebLib (SDK + PinPad).");
    }

    public bool Cancelar(string nsu, decimal valor)
        => throw new TefException("Cancelamento pelo PayGo: a habilitar na homologação.");
}
