/*
 * Runs a card sale through CliSiTef's interactive API via P/Invoke. Pagar calls Configurar first,
 * then starts the function with the amount in cents. It loops on ContinuaFuncaoSiTefInterativo to
 * collect NSU, authorization, brand and receipt text, and finally calls
 * FinalizaFuncaoSiTefInterativo with a confirm flag before returning or throwing. The start and
 * finish calls receive the same cupom, date and time strings, taken from a single clock reading.
 * Native-load failures surface in Configurar, which makes the first native call.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Tef;

/// <summary>
/// Integração nativa SiTef (CliSiTef) via P/Invoke — funciona no caixa em DLL de 64 bits (.NET x64) e aciona o PinPad.
/// Exige: SiTef cadastrado, PinPad configurado, código de loja + terminal e a CliSiTefI.dll (x64) acessível.
/// Os campos/status dependem da versão do CliSiTef; os códigos abaixo são os mais comuns.
/// </summary>
public sealed class TefSiTefProvider : ITefProvider
{
    const string DLL = "CliSiTefI.dll";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// Declared StdCall with ANSI strings, unlike the Cdecl PGWebLib import.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    static extern short ConfiguraIntSiTefInterativo(string enderecoIP, string codigoLoja, string numeroTerminal, string reservado);

    [DllImport(DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    static extern int IniciaFuncaoSiTefInterativo(int modalidade, string valor, string cupomFiscal,
        string dataFiscalAAAAMMDD, string horaHHMMSS, string operador, string restricoes);

    /// <summary>
    /// The same ref variables are passed on every loop pass, so values set by the library carry
    /// into the next call; buffer receives the field text, and tamBuffer gives its size.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    static extern int ContinuaFuncaoSiTefInterativo(ref int proximoComando, ref int tipoCampo,
        ref int tamMinimo, ref int tamMaximo, StringBuilder buffer, int tamBuffer, int continua);

    [DllImport(DLL, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    static extern int FinalizaFuncaoSiTefInterativo(int confirma, string cupomFiscal,
        string dataFiscalAAAAMMDD, string horaHHMMSS);

    private readonly string _endereco;
    private readonly string _loja;
    private readonly string _terminal;
    private readonly string _operador;

    public string Nome => TefFactory.ProvedorSiTef;

    public TefSiTefProvider(ConfiguracaoPdv cfg)
    {
        // Blank address defaults to loopback, and a blank operator defaults to "0000".
        _endereco = string.IsNullOrWhiteSpace(cfg.SiTefEndereco) ? "127.0.0.1" : cfg.SiTefEndereco.Trim();
        _loja = (cfg.SiTefLoja ?? "").Trim();
        _terminal = (cfg.SiTefTerminal ?? "").Trim();
        _operador = string.IsNullOrWhiteSpace(cfg.SiTefOperador) ? "0000" : cfg.SiTefOperador.Trim();
        // Must run before the first CliSiTef call so the DLL resolves from this folder. Errors are
        // ignored.
        if (!string.IsNullOrWhiteSpace(cfg.CliSiTefPath) && Directory.Exists(cfg.CliSiTefPath))
        {
            try { SetDllDirectory(cfg.CliSiTefPath.Trim()); } catch { /* ignora */ }
        }
    }

    public TefResultado Pagar(TefPagamentoReq req)
    {
        Configurar();

        var agora = DateTime.Now;
        // cupom is built from the same HHmmss pattern as hora, so a clock reading of 14:05:09
        // gives "140509" for both.
        var cupom = agora.ToString("HHmmss");
        var data = agora.ToString("yyyyMMdd");
        var hora = agora.ToString("HHmmss");
        // Amount in whole cents as text: 10.50m gives "1050". 12.345m becomes 1234.5, and
        // Math.Round's default banker's rounding takes it to the even value 1234.
        var valorCentavos = ((long)Math.Round(req.Valor * 100m)).ToString();
        int modalidade = 0; // venda / pagamento com cartão

        int r0 = IniciaFuncaoSiTefInterativo(modalidade, valorCentavos, cupom, data, hora, _operador, "");
        if (r0 != 0)
            throw new TefException($"SiTef não iniciou a transação (código {r0}). Confira o CliSiTef, o PinPad e o credenciamento.");

        // Loop de continuação: o SiTef conversa com o PinPad e devolve os campos que precisam ser exibidos/coletados.
        string nsu = "", aut = "", bandeira = "";
        var comp = new StringBuilder();
        int prox = 0, tipo = 0, n0 = 0, n1 = 0, status;
        while (true)
        {
            // A fresh 20000-character buffer is created on each pass, and its capacity is passed
            // as the size limit.
            var buf = new StringBuilder(20000);
            status = ContinuaFuncaoSiTefInterativo(ref prox, ref tipo, ref n0, ref n1, buf, buf.Capacity, 0);
            if (status != 10000) break;                 // 10000 = continuar; senão é o status final
            var campo = buf.ToString();
            // For 121 and 134 the last value received wins, for 122 the first. Receipt fields 29
            // and 30 are appended in arrival order, and other field types are ignored.
            switch (tipo)
            {
                case 121: nsu = campo; break;           // campo 121 = NSU
                case 122: if (aut.Length == 0) aut = campo; break; // 122 = autorização
                case 134: bandeira = campo; break;      // 134 = bandeira/rede
                case 29:
                case 30: comp.AppendLine(campo); break; // 29 = cupom do cliente, 30 = cupom do estabelecimento
            }
        }

        // Only a final status of 0 means approval. The finalize call runs for both outcomes,
        // passing 1 or 0, before any exception is thrown.
        bool aprovada = status == 0;
        FinalizaFuncaoSiTefInterativo(aprovada ? 1 : 0, cupom, data, hora); // confirma/grava na SiTef

        if (!aprovada)
            throw new TefException($"Transação não aprovada pelo SiTef (status {status}).");

        // Debit is forced to one installment; credit uses at least one, so Parcelas 0 becomes 1.
        int parcelas = req.Tipo == TefTipoCartao.Debito ? 1 : Math.Max(1, req.Parcelas);
        // When no field 29 or 30 arrived, the receipt falls back to a fixed text.
        return new TefResultado(true, nsu, aut, bandeira, "SiTef",
            parcelas, req.Valor, req.Tipo,
            comp.Length > 0 ? comp.ToString() : "COMPROVANTE SiTef",
            "APROVADA");
    }

    public bool Cancelar(string nsu, decimal valor)
        => throw new TefException("Cancelamento pelo SiTef usa a função de cancelamento (a habilitar na homologação).");

    /// <summary>
    /// Throws before any native call when the store or terminal code is blank.
    /// EntryPointNotFoundException arises when the DLL loads but lacks this export, and the result
    /// is a TefException with guidance in every failure case.
    /// </summary>
    private void Configurar()
    {
        if (_loja.Length == 0 || _terminal.Length == 0)
            throw new TefException("SiTef não configurado: informe Código da Loja e Código do Terminal em Configurações do PDV → TEF.");

        short ret;
        try
        {
            ret = ConfiguraIntSiTefInterativo(_endereco, _loja, _terminal, "");
        }
        catch (DllNotFoundException)
        {
            throw new TefException("CliSiTef não encontrado. Instale o CliSiTef na máquina do caixa (ou informe a pasta em Configurações → TEF).");
        }
        catch (EntryPointNotFoundException)
        {
            throw new TefException("Versão do CliSiTef incompatível — verifique se é a DLL de 64 bits (CliSiTefI.dll).");
        }
        catch (BadImageFormatException)
        {
            throw new TefException("CliSiTef com arquitetura errada (o app é 64 bits — use o CliSiTef 64 bits).");
        }
        if (ret != 0)
            throw new TefException($"Falha ao configurar o SiTef (código {ret}). Confira endereço/loja/terminal e o servidor SiTef.");
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
