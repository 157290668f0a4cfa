/*
 * Builds HttpClients that present the account's client certificate over TLS 1.2. Criar calls
 * CarregarCertificado, which loads either a password-protected PFX/P12 or a PEM certificate with
 * its private key. The file is read again on every call, so each client gets its own certificate
 * object.
 */
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Cobrancas.Bancos;

/// <summary>
/// HttpClient com mTLS: apresenta ao banco o certificado de cliente
/// configurado na conta (A1 da empresa).
/// Aceita .pfx/.p12 ou PEM (cert + key separados).
/// </summary>
public static class HttpMtls
{
    public static X509Certificate2 CarregarCertificado(ContaBancaria c)
    {
        // A null or blank path throws InvalidOperationException, and a path to a missing file
        // throws FileNotFoundException.
        var path = (c.ApiCertificadoPath ?? "").Trim();
        if (path.Length == 0) throw new InvalidOperationException("Certificado da API não configurado nesta conta.");
        if (!File.Exists(path)) throw new FileNotFoundException("Certificado não encontrado: " + path);

        var ext = Path.GetExtension(path).ToLowerInvariant();
        // The extension check ignores case. A null password is passed as "", and the key goes to
        // the machine key store as exportable.
        if (ext == ".pfx" || ext == ".p12")
            return new X509Certificate2(path, c.ApiCertificadoSenha ?? "",
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);

        // PEM-based
        var keyPath = string.IsNullOrWhiteSpace(c.ApiKeyPath) ? path : c.ApiKeyPath.Trim();
        // When ApiKeyPath is blank, the key is read from the certificate file itself, which covers
        // a combined PEM.
        if (!File.Exists(keyPath)) throw new FileNotFoundException("Chave privada não encontrada: " + keyPath);
        using var cert = X509Certificate2.CreateFromPemFile(path, keyPath);
        // Exporting to PFX and re-importing gives a certificate whose key, on Windows, the TLS
        // stack can use, which a PEM-loaded ephemeral key may not allow.
        return new X509Certificate2(cert.Export(X509ContentType.Pfx));
    }

    public static HttpClient Criar(ContaBancaria c, int timeoutSegundos = 30)
    {
        // Manual mode makes the handler send exactly this certificate. Only TLS 1.2 is allowed.
        var handler = new HttpClientHandler
        {
            SslProtocols = SslProtocols.Tls12,
            ClientCertificateOptions = ClientCertificateOption.Manual,
            ClientCertificates = { CarregarCertificado(c) }
        };
        // The timeout defaults to 30 seconds, and the handler is owned by the returned client.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSegundos) };
    }
}
