using System.Security.Cryptography;
using System.Text;

namespace QuaviVex.Core.Licenca;

/// <summary>
/// Verificação de licença.
///
/// A LICENÇA é um payload + assinatura RSA (SHA-256, PKCS#1 v1.5), esta em
/// Base64. Só a parte PÚBLICA do par está aqui: sem a chave privada não há
/// como emitir licença.
/// </summary>
public static class LicencaCrypto
{
    // Apenas a PÚBLICA.
    private const string ChavePublicaPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAumgvNduXjr7KBkpvlggi
        DI707gLg0zjPvEqcssrZYksztfcToKmMPH7vY1uPzdm/5vsuZf3e3AKCyinv8Ks+
        KCphqpX2hMEmzEK8K1upo4UjF4iD1MjVfPOgepUf29TTj/9SxGOBESNF4cHEAOHk
        JwnOkKDpfcA+NkI6a/1JVlzEQ9k7wY6hyf/pyAjVnz4CEKQp8aHrHKxP5UbpSfx6
        NTilikA0+Px0xWOrtlFTC8W1Q8But2iR6nnJlIEgh0J6lq2a6kCLg0pgyH8bPTvx
        xq122qlB9l0MmVcpu3uEJi2Lu37M6uKNuo4fxjk0h4MF8itfUNhwmFDDZaCNmmFB
        0QIDAQAB
        -----END PUBLIC KEY-----
        """;

    /// <summary>Valida a assinatura do payload. Tolera whitespace/quebras na
    /// assinatura Base64 (o cliente pode ter colado com formatação).</summary>
    public static bool Verificar(string payload, string assinaturaBase64)
    {
        // Blank signature is rejected before any decoding or key work.
        if (string.IsNullOrWhiteSpace(assinaturaBase64)) return false;
        try
        {
            // Trim only removes leading and trailing spaces; the Base64 decoder itself skips line
            // breaks and spaces inside the text.
            byte[] assinatura = Convert.FromBase64String(assinaturaBase64.Trim());
            using var rsa = RSA.Create();
            rsa.ImportFromPem(ChavePublicaPem);
            // The signature covers these exact UTF-8 bytes, so any change to the payload text,
            // even whitespace, makes verification fail.
            byte[] dados = Encoding.UTF8.GetBytes(payload);
            return rsa.VerifyData(dados, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false; // qualquer erro (base64 ruim, chave errada, assinatura adulterada) = rejeita
        }
    }
}
