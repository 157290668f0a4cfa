/*
 * Sends raw bytes to a printer queue, with Enviar choosing the path by platform: the Windows
 * spooler through winspool P/Invoke, or the lp command elsewhere. On Windows the order is open
 * printer, start document with datatype RAW, start page, write, end page, end document, and the
 * handle is closed in a finally even when a step throws. Elsewhere the bytes go to lp's standard
 * input, and a non-zero exit code becomes an exception that carries lp's error text.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaviVex.App.Ui;

/// <summary>Impressão "crua" (sem driver): bytes direto para a fila da impressora — comando de gaveta
/// ESC/POS da impressora de cupom e ZPL das etiquetas térmicas. No Windows vai pelo spooler (winspool,
/// tipo RAW); no Linux/Mono pela fila do CUPS com <c>lp -d &lt;fila&gt; -o raw</c>.</summary>
public static class RawPrinter
{
    /// <summary>Pulso de abertura da gaveta (ESC p 0 25 250) pela impressora de cupom.</summary>
    public static void AbrirGaveta(string impressora) => Enviar(impressora, new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, "Gaveta");

    /// <summary>Envia um texto (ZPL, ESC/POS…) como está, em Latin-1.</summary>
    public static void EnviarTexto(string impressora, string texto) => Enviar(impressora, Encoding.GetEncoding(28591).GetBytes(texto ?? ""), "Texto");

    public static void Enviar(string impressora, byte[] dados, string documento)
    {
        // A blank printer name fails early with a message for the user, before any platform call.
        if (string.IsNullOrWhiteSpace(impressora)) throw new InvalidOperationException("Nenhuma impressora configurada.");
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) Spooler(impressora, dados, documento);
        else Cups(impressora, dados, documento);
    }

    private static void Cups(string fila, byte[] dados, string documento)
    {
        var psi = new ProcessStartInfo("lp", $"-d \"{fila}\" -o raw -t \"{documento}\"")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        // Standard input is closed after the write so lp sees end of file and submits the job; the
        // exit code is read only after WaitForExit.
        p.StandardInput.BaseStream.Write(dados, 0, dados.Length);
        p.StandardInput.Close();
        var erro = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"lp ({fila}): {erro.Trim()}");
    }

    private static void Spooler(string impressora, byte[] dados, string documento)
    {
        // OpenPrinter fails when the name matches no installed printer; nothing is open yet, so it
        // throws before the try.
        if (!OpenPrinter(impressora, out var h, IntPtr.Zero)) throw new InvalidOperationException("Impressora não encontrada: " + impressora);
        try
        {
            // Datatype RAW tells the spooler to pass the bytes through without a driver rendering
            // them.
            var doc = new DocInfo { Nome = documento, Tipo = "RAW" };
            if (!StartDocPrinter(h, 1, doc)) throw new InvalidOperationException("O spooler recusou o documento.");
            StartPagePrinter(h);
            // WritePrinter needs unmanaged memory, so the array is copied into a CoTaskMem block
            // that is freed whether or not the write succeeds.
            var ptr = Marshal.AllocCoTaskMem(dados.Length);
            try { Marshal.Copy(dados, 0, ptr, dados.Length); WritePrinter(h, ptr, dados.Length, out _); }
            finally { Marshal.FreeCoTaskMem(ptr); }
            EndPagePrinter(h);
            EndDocPrinter(h);
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// Sequential Unicode layout of the spooler's level-1 document info, fields in order name,
    /// output file, datatype; Arquivo left null sends the job to the printer rather than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Nome = "";
        [MarshalAs(UnmanagedType.LPWStr)] public string? Arquivo;
        [MarshalAs(UnmanagedType.LPWStr)] public string Tipo = "RAW";
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinter(string nome, out IntPtr h, IntPtr padrao);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr h);
    /// <summary>
    /// The level passed here is 1, matching this three-field structure.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool StartDocPrinter(IntPtr h, int nivel, [In] DocInfo doc);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(IntPtr h, IntPtr dados, int tamanho, out int escritos);
}
