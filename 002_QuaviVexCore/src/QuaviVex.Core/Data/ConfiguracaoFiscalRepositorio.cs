/*
 * Stores and loads the fiscal configuration as a single database row with Id 1, using Dapper over
 * connections from Db.Abrir. Atual reads the row, fills defaults for empty columns and decrypts
 * the certificate password; Salvar upserts the whole row and encrypts the password again.
 * AtualParaImpressao layers this machine's printer choices from EstacaoLocal over the shared row.
 * The two Registrar methods advance the next document number, and GarantirCertificadoEmbarcado
 * copies an A1 certificate file into the row as Base64.
 */
using Dapper;
using QuaviVex.Core.Models;
using System.Security.Cryptography;
using System.Text;

namespace QuaviVex.Core.Data;

/// <summary>
/// Holds no state between calls, so nothing is cached and each method opens and disposes its own
/// connection.
/// </summary>
public static class ConfiguracaoFiscalRepositorio
{
    // Senha do certificado é guardada CRIPTOGRAFADA (AES) no banco.
    // Segredo de aplicação embutido. Não é defesa forense (segredo no binário), mas impede
    // ler a senha em claro no banco.
    private const string SegredoSenha = "SEGREDO_DA_APLICACAO_AQUI";

    /// <summary>
    /// Reads the row with Id 1 and maps it through FiscalRow, turning stored integer flags into
    /// booleans and empty columns into usable defaults.
    /// </summary>
    public static ConfiguracaoFiscal Atual()
    {
        using var cn = Db.Abrir();
        var r = cn.QueryFirstOrDefault<FiscalRow>(
            @"SELECT Ambiente, Serie, CertificadoTipo, CertificadoArquivo, CertificadoConteudo, CertificadoSenhaProtegida, CertificadoSerial, ProximoNumero, PedidoMovimenta,
                     SerieNfce, ProximoNumeroNfce, CscToken, CscId, CscTokenProd, CscIdProd, CupomImpressora, CupomLarguraMm, CupomImprimirAuto, CupomPapelA4, CupomImprimirLogo, CupomOcultarCabecalho, ReformaTributaria,
                     AliqIbsUf, AliqIbsMun, AliqCbs, RespTecCnpj, RespTecContato, RespTecEmail, RespTecFone
              FROM ConfiguracaoFiscal WHERE Id=1");

        // With no row yet, the caller gets a fresh ConfiguracaoFiscal with the model's own
        // defaults, so the defaults below do not apply.
        if (r == null) return new ConfiguracaoFiscal();

        // Any non-zero flag becomes true. A zero NFC-e series or next number becomes 1, and a zero
        // receipt width becomes 80, so a row with CupomLarguraMm = 0 reads back as 80. An empty
        // certificate type reads as "A1", and blank responsible-technician contact fields get
        // fixed fallback values.
        return new ConfiguracaoFiscal
        {
            Ambiente              = r.Ambiente,
            Serie                 = r.Serie,
            CertificadoTipo       = string.IsNullOrEmpty(r.CertificadoTipo) ? "A1" : r.CertificadoTipo,
            CertificadoArquivo    = r.CertificadoArquivo ?? "",
            CertificadoConteudo   = r.CertificadoConteudo ?? "",
            CertificadoSenha      = Desproteger(r.CertificadoSenhaProtegida),
            CertificadoSerial     = r.CertificadoSerial ?? "",
            ProximoNumero         = r.ProximoNumero,
            PedidoMovimentaEstoqueFinanceiro = r.PedidoMovimenta != 0,
            SerieNfce             = r.SerieNfce == 0 ? 1 : r.SerieNfce,
            ProximoNumeroNfce     = r.ProximoNumeroNfce == 0 ? 1 : r.ProximoNumeroNfce,
            CscToken              = r.CscToken ?? "",
            CscId                 = r.CscId,
            CscTokenProd          = r.CscTokenProd ?? "",
            CscIdProd             = r.CscIdProd,
            CupomImpressora       = r.CupomImpressora ?? "",
            CupomLarguraMm        = r.CupomLarguraMm == 0 ? 80 : r.CupomLarguraMm,
            CupomImprimirAuto     = r.CupomImprimirAuto != 0,
            CupomPapelA4          = r.CupomPapelA4 != 0,
            CupomImprimirLogo     = r.CupomImprimirLogo != 0,
            CupomOcultarCabecalho = r.CupomOcultarCabecalho ?? "",
            ReformaTributaria     = r.ReformaTributaria != 0,
            AliqIbsUf             = r.AliqIbsUf,
            AliqIbsMun            = r.AliqIbsMun,
            AliqCbs               = r.AliqCbs,
            RespTecCnpj           = r.RespTecCnpj ?? "",
            RespTecContato        = string.IsNullOrWhiteSpace(r.RespTecContato) ? "Responsável Exemplo" : r.RespTecContato,
            RespTecEmail          = string.IsNullOrWhiteSpace(r.RespTecEmail) ? "contato@suporte.example" : r.RespTecEmail,
            RespTecFone           = string.IsNullOrWhiteSpace(r.RespTecFone) ? "11900000000" : r.RespTecFone,
        };
    }

    /// <summary>
    /// Como <see cref="Atual"/>, mas sobrepõe as DECISÕES DE ESTAÇÃO desta máquina
    /// (<see cref="EstacaoLocal"/> — impressora e largura do papel): cada
    /// posto tem a sua, e a configuração compartilhada não é alterada.
    /// </summary>
    public static ConfiguracaoFiscal AtualParaImpressao()
    {
        // Only a non-blank station printer overrides the shared one, and only a width of exactly
        // 58 or 80 replaces it. A station width of 0 or 76 keeps the shared value. Passing this
        // result to Salvar would write the station values into the shared row.
        var fiscal = Atual();
        var estacao = EstacaoLocal.Atual;
        if (!string.IsNullOrWhiteSpace(estacao.CupomImpressora))
            fiscal.CupomImpressora = estacao.CupomImpressora;
        if (estacao.CupomLarguraMm is 58 or 80)
            fiscal.CupomLarguraMm = estacao.CupomLarguraMm;
        return fiscal;
    }

    public static void Salvar(ConfiguracaoFiscal c)
    {
        using var cn = Db.Abrir();
        // Upsert on Id 1: the first save inserts the row, and later saves overwrite every listed
        // column, so the caller must pass a fully loaded object, normally one from Atual. Booleans
        // are stored as 1/0 and the password only in Proteger's form. The technician fields are
        // trimmed, and the phone keeps only digits, so "(11) 4000-1234" is stored as "1140001234".
        cn.Execute(@"
            INSERT INTO ConfiguracaoFiscal
                (Id, Ambiente, Serie, CertificadoTipo, CertificadoArquivo, CertificadoConteudo, CertificadoSenhaProtegida, CertificadoSerial, ProximoNumero, PedidoMovimenta,
                 SerieNfce, ProximoNumeroNfce, CscToken, CscId, CscTokenProd, CscIdProd, CupomImpressora, CupomLarguraMm, CupomImprimirAuto, CupomPapelA4, CupomImprimirLogo, CupomOcultarCabecalho,
                 ReformaTributaria, AliqIbsUf, AliqIbsMun, AliqCbs, RespTecCnpj, RespTecContato, RespTecEmail, RespTecFone)
            VALUES
                (1, @Ambiente, @Serie, @CertificadoTipo, @CertificadoArquivo, @CertificadoConteudo, @Senha, @CertificadoSerial, @ProximoNumero, @PedidoMov,
                 @SerieNfce, @ProximoNumeroNfce, @CscToken, @CscId, @CscTokenProd, @CscIdProd, @CupomImpressora, @CupomLarguraMm, @CupomImprimirAuto, @CupomPapelA4, @CupomImprimirLogo, @CupomOcultarCabecalho,
                 @Reforma, @AliqIbsUf, @AliqIbsMun, @AliqCbs, @RespTecCnpj, @RespTecContato, @RespTecEmail, @RespTecFone)
            ON CONFLICT(Id) DO UPDATE SET
                Ambiente=@Ambiente, Serie=@Serie, CertificadoTipo=@CertificadoTipo,
                CertificadoArquivo=@CertificadoArquivo, CertificadoConteudo=@CertificadoConteudo, CertificadoSenhaProtegida=@Senha,
                CertificadoSerial=@CertificadoSerial, ProximoNumero=@ProximoNumero, PedidoMovimenta=@PedidoMov,
                SerieNfce=@SerieNfce, ProximoNumeroNfce=@ProximoNumeroNfce, CscToken=@CscToken, CscId=@CscId,
                CscTokenProd=@CscTokenProd, CscIdProd=@CscIdProd,
                CupomImpressora=@CupomImpressora, CupomLarguraMm=@CupomLarguraMm, CupomImprimirAuto=@CupomImprimirAuto, CupomPapelA4=@CupomPapelA4, CupomImprimirLogo=@CupomImprimirLogo, CupomOcultarCabecalho=@CupomOcultarCabecalho,
                ReformaTributaria=@Reforma, AliqIbsUf=@AliqIbsUf, AliqIbsMun=@AliqIbsMun, AliqCbs=@AliqCbs,
                RespTecCnpj=@RespTecCnpj, RespTecContato=@RespTecContato, RespTecEmail=@RespTecEmail, RespTecFone=@RespTecFone",
            new
            {
                c.Ambiente,
                c.Serie,
                c.CertificadoTipo,
                c.CertificadoArquivo,
                c.CertificadoConteudo,
                Senha              = Proteger(c.CertificadoSenha),
                c.CertificadoSerial,
                c.ProximoNumero,
                PedidoMov          = c.PedidoMovimentaEstoqueFinanceiro ? 1 : 0,
                c.SerieNfce,
                c.ProximoNumeroNfce,
                c.CscToken,
                c.CscId,
                c.CscTokenProd,
                c.CscIdProd,
                c.CupomImpressora,
                c.CupomLarguraMm,
                CupomImprimirAuto  = c.CupomImprimirAuto ? 1 : 0,
                CupomPapelA4       = c.CupomPapelA4 ? 1 : 0,
                CupomImprimirLogo  = c.CupomImprimirLogo ? 1 : 0,
                CupomOcultarCabecalho = c.CupomOcultarCabecalho ?? "",
                Reforma            = c.ReformaTributaria ? 1 : 0,
                c.AliqIbsUf,
                c.AliqIbsMun,
                c.AliqCbs,
                RespTecCnpj        = (c.RespTecCnpj ?? "").Trim(),
                RespTecContato     = (c.RespTecContato ?? "").Trim(),
                RespTecEmail       = (c.RespTecEmail ?? "").Trim(),
                RespTecFone        = new string((c.RespTecFone ?? "").Where(char.IsDigit).ToArray()),
            });
    }

    public static void RegistrarNumeroUsado(int numero)
    {
        using var cn = Db.Abrir();
        // Moves the counter only forward. With ProximoNumero 10, numero 12 sets it to 13, while
        // numero 8 matches no row and changes nothing. Repeating a call is therefore harmless.
        cn.Execute(@"UPDATE ConfiguracaoFiscal SET ProximoNumero=@prox WHERE Id=1 AND ProximoNumero<=@numero",
            new { prox = numero + 1, numero });
    }

    public static void RegistrarNumeroNfceUsado(int numero)
    {
        using var cn = Db.Abrir();
        // Same forward-only rule as RegistrarNumeroUsado, applied to the NFC-e counter.
        cn.Execute(@"UPDATE ConfiguracaoFiscal SET ProximoNumeroNfce=@prox WHERE Id=1 AND ProximoNumeroNfce<=@numero",
            new { prox = numero + 1, numero });
    }

    /// <summary>
    /// Garante que o certificado A1 esteja embutido no banco (para backup portátil).
    /// Se houver apenas caminho de arquivo (ex: vindo de restore antigo), lê o arquivo
    /// e salva o conteúdo em Base64. Não faz nada se já estiver embutido ou se for A3.
    /// </summary>
    public static void GarantirCertificadoEmbarcado()
    {
        try
        {
            var cfg = Atual();
            // The check ignores case. Because Atual maps an empty type to "A1", a row with no type
            // is treated as A1 here.
            if (!string.Equals(cfg.CertificadoTipo, "A1", StringComparison.OrdinalIgnoreCase)) return;
            if (!string.IsNullOrWhiteSpace(cfg.CertificadoConteudo)) return;

            // With no path, or a path whose file is gone, it returns quietly and the row stays
            // without embedded content.
            if (string.IsNullOrWhiteSpace(cfg.CertificadoArquivo) || !File.Exists(cfg.CertificadoArquivo))
                return;

            // Reads the whole file into memory. Salvar then rewrites every column, so the password
            // is encrypted again with a new IV, and a password Atual could not recover is stored
            // as empty.
            cfg.CertificadoConteudo = Convert.ToBase64String(File.ReadAllBytes(cfg.CertificadoArquivo));
            Salvar(cfg);
        }
        catch { /* nunca derruba a inicialização — apenas fica sem embutir */ }
    }

    // ============================================================
    // Criptografia da senha do certificado no banco
    // ============================================================

    private static byte[] ChaveSenha()
    {
        // SHA-256 always gives 32 bytes, so AES runs with a 256-bit key. Changing SegredoSenha
        // makes every stored "P2:" value unreadable, and Desproteger then returns "".
        return SHA256.HashData(Encoding.UTF8.GetBytes(SegredoSenha));
    }

    private static string Proteger(string senha)
    {
        // An empty or null password is stored as "", which Desproteger reads back as "".
        if (string.IsNullOrEmpty(senha)) return "";
        try
        {
            // AES-256-CBC. Prefix "P2:" para distinguir do formato legado DPAPI (Base64 puro).
            using var aes = Aes.Create();
            aes.Key = ChaveSenha();
            // A new random IV on each call means saving the same password twice gives different
            // stored text.
            aes.GenerateIV();
            using var enc = aes.CreateEncryptor();
            var bytes = Encoding.UTF8.GetBytes(senha);
            var cipher = enc.TransformFinalBlock(bytes, 0, bytes.Length);
            // Layout is the 16-byte IV followed by the ciphertext, which Desproteger splits at
            // byte 16. For an 8-byte password, PKCS7 padding gives 16 cipher bytes and 32 combined
            // bytes. That is 44 Base64 characters, 47 with the prefix.
            var combined = new byte[aes.IV.Length + cipher.Length];
            Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
            Buffer.BlockCopy(cipher, 0, combined, aes.IV.Length, cipher.Length);
            return "P2:" + Convert.ToBase64String(combined);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Text starting with "P2:" is decrypted with AES. Any other text is read as a Base64 DPAPI
    /// blob, only on Windows. Every failure or unsupported case returns "" and never throws.
    /// </summary>
    private static string Desproteger(string? protegido)
    {
        if (string.IsNullOrEmpty(protegido)) return "";

        // Formato v2 (AES). Prefix "P2:".
        if (protegido.StartsWith("P2:", StringComparison.Ordinal))
        {
            try
            {
                // Skips the three prefix characters. Bad Base64, fewer than 16 bytes, or a wrong
                // key or padding all reach the catch and yield "".
                var raw = Convert.FromBase64String(protegido[3..]);
                using var aes = Aes.Create();
                aes.Key = ChaveSenha();
                var iv = new byte[16];
                Buffer.BlockCopy(raw, 0, iv, 0, 16);
                aes.IV = iv;
                using var dec = aes.CreateDecryptor();
                // Reads only the bytes after the IV, matching the layout Proteger writes.
                var combined = dec.TransformFinalBlock(raw, 16, raw.Length - 16);
                return Encoding.UTF8.GetString(combined);
            }
            catch { return ""; }
        }

        // Formato legado (DPAPI) — apenas em Windows. Migra silenciosamente no próximo Salvar.
        if (OperatingSystem.IsWindows())
        {
#pragma warning disable CA1416
            try
            {
                // CurrentUser scope means only the same Windows user account can recover the
                // value. For any other account the call fails and "" is returned.
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protegido), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return ""; }
#pragma warning restore CA1416
        }

        // Não-Windows: se o registro é DPAPI num host que não é Windows, a senha fica
        // inacessível — propositalmente (não temos como decifrar). O usuário reinforma.
        return "";
    }

    /// <summary>
    /// Dapper fills these properties by matching column names. Flags are ints because the table
    /// stores 0/1, and text columns are nullable because they may hold NULL.
    /// </summary>
    private sealed class FiscalRow
    {
        public int Ambiente { get; set; }
        public int Serie { get; set; }
        public string? CertificadoTipo { get; set; }
        public string? CertificadoArquivo { get; set; }
        public string? CertificadoConteudo { get; set; }
        public string? CertificadoSenhaProtegida { get; set; }
        public string? CertificadoSerial { get; set; }
        public int ProximoNumero { get; set; }
        /// <summary>
        /// Read into PedidoMovimentaEstoqueFinanceiro by Atual and written from it by Salvar under
        /// the parameter name PedidoMov.
        /// </summary>
        public int PedidoMovimenta { get; set; }
        public int SerieNfce { get; set; }
        public int ProximoNumeroNfce { get; set; }
        public string? CscToken { get; set; }
        public int CscId { get; set; }
        public string? CscTokenProd { get; set; }
        public int CscIdProd { get; set; }
        public string? CupomImpressora { get; set; }
        /// <summary>
        /// Zero here means unset and is read as 80. Station widths other than 58 or 80 never
        /// replace it.
        /// </summary>
        public int CupomLarguraMm { get; set; }
        public int CupomImprimirAuto { get; set; }
        public int CupomPapelA4 { get; set; }
        public int CupomImprimirLogo { get; set; }
        public string? CupomOcultarCabecalho { get; set; }
        public int ReformaTributaria { get; set; }
        public decimal AliqIbsUf { get; set; }
        public decimal AliqIbsMun { get; set; }
        public decimal AliqCbs { get; set; }
        public string? RespTecCnpj { get; set; }
        public string? RespTecContato { get; set; }
        public string? RespTecEmail { get; set; }
        public string? RespTecFone { get; set; }
    }
}
