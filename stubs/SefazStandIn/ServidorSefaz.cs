// Substituto (stand-in) da SEFAZ e do Ambiente Nacional da NFS-e: servidor HTTP (HttpListener) em 127.0.0.1.
// Recebe o XML de cada pedido por POST em /nfe/..., /mdfe/..., /nfse/...; confere assinatura, certificado, CNPJ e
// chave; guarda os documentos e eventos aceitos (em memória e, se indicado, num arquivo) e responde pelo conteúdo.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SefazStandIn;

public sealed partial class ServidorSefaz : IDisposable
{
    public const string UrlPadrao = "http://127.0.0.1:7645";
    public const string VerAplic = "SefazStandIn-1.0";
    private static readonly XNamespace NsNFe = "http://www.portalfiscal.inf.br/nfe";
    private static readonly XNamespace NsMDFe = "http://www.portalfiscal.inf.br/mdfe";
    private static readonly XNamespace NsNFSe = "http://www.sped.fazenda.gov.br/nfse";

    private readonly ServidorHttpLocal _http;
    private readonly string? _arquivo;
    private readonly object _trava = new();
    private Estado _estado = new();

    /// <param name="url">Endereço de escuta (ex.: http://127.0.0.1:7645).</param>
    /// <param name="arquivoEstado">Arquivo onde o estado é guardado; nulo = só em memória.</param>
    public ServidorSefaz(string url, string? arquivoEstado = null)
    {
        _http = new(url, "SefazStandIn", Atender);
        _arquivo = arquivoEstado;
        if (_arquivo is not null && File.Exists(_arquivo))
            using (var f = File.OpenRead(_arquivo)) _estado = (Estado)new XmlSerializer(typeof(Estado)).Deserialize(f)!;
    }

    public string Url => _http.Url;

    public void Iniciar() => _http.Iniciar();

    public void Dispose() => _http.Dispose();

    private void Atender(HttpListenerContext ctx)
    {
        var rota = ctx.Request.Url!.AbsolutePath.Trim('/').ToLowerInvariant();
        int status = 200;
        string resposta, tipo = "application/xml; charset=utf-8";
        try
        {
            lock (_trava)
            {
                if (ctx.Request.HttpMethod == "GET")
                {
                    tipo = "text/plain; charset=utf-8";
                    resposta = Consultar(rota, ctx.Request.QueryString);
                }
                else
                {
                    string corpo;
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) corpo = r.ReadToEnd();
                    var doc = new XmlDocument { PreserveWhitespace = true };
                    // The body is read as the bare request XML with no SOAP envelope. The real
                    // SEFAZ web services expect a SOAP 1.2 envelope around the same content.
                    doc.LoadXml(corpo);
                    var cabecalho = ctx.Request.Headers["X-Certificado"];
                    // The client certificate is taken from a base64 X-Certificado header over
                    // plain HTTP. The real SEFAZ gets it from a mutual TLS handshake over HTTPS.
                    var cliente = string.IsNullOrEmpty(cabecalho) ? null : new X509Certificate2(Convert.FromBase64String(cabecalho));
                    resposta = rota switch
                    {
                        "nfe/autorizacao" => AutorizarNFe(doc),
                        "nfe/consultaprotocolo" => ConsultarProtocolo(doc),
                        "nfe/statusservico" => StatusServico(doc),
                        "nfe/recepcaoevento" => EventoNFe(doc),
                        "nfe/inutilizacao" => Inutilizar(doc),
                        "nfe/distribuicaodfe" => Distribuir(doc, cliente),
                        "mdfe/autorizacao" => AutorizarMDFe(doc),
                        "mdfe/recepcaoevento" => EventoMDFe(doc),
                        "nfse/dps" => GerarNFSe(doc),
                        "nfse/eventos" => EventoNFSe(doc),
                        _ => throw new KeyNotFoundException("Serviço desconhecido: " + rota),
                    };
                    Salvar();
                }
            }
        }
        catch (KeyNotFoundException ex) { status = 404; resposta = ex.Message; tipo = "text/plain; charset=utf-8"; }
        catch (Exception ex) { status = 400; resposta = "Pedido inválido: " + ex.Message; tipo = "text/plain; charset=utf-8"; }
        ServidorHttpLocal.Responder(ctx, status, tipo, resposta);
    }

    /// <summary>GET: página de consulta do QR Code / URL de consulta (situação da chave) e "ping" na raiz.</summary>
    private string Consultar(string rota, System.Collections.Specialized.NameValueCollection q)
    {
        if (rota == "") return "SEFAZ / NFS-e (substituto) em operação";
        var chave = Digitos((q["p"] ?? q["chNFe"] ?? q["chMDFe"] ?? q["chave"] ?? "").Split('|')[0]);
        var d = _estado.Documentos.FirstOrDefault(x => x.Chave == chave);
        return d is null ? $"Chave {chave}: documento não encontrado" : $"Chave {chave}: {d.Tipo} nº {d.Numero} série {d.Serie} — {d.Situacao} (protocolo {d.Protocolo})";
    }

    private void Salvar()
    {
        if (_arquivo is null) return;
        var tmp = _arquivo + ".tmp";
        using (var f = File.Create(tmp)) new XmlSerializer(typeof(Estado)).Serialize(f, _estado);
        if (File.Exists(_arquivo)) File.Delete(_arquivo);
        File.Move(tmp, _arquivo);
    }

    // ------------------------------------------------------------------ conferências comuns

    /// <summary>Confere a assinatura do elemento (pelo certificado do KeyInfo) e se o certificado é do CNPJ.
    /// Devolve null quando tudo confere, ou (cStat, motivo) da rejeição.</summary>
    private static (int, string)? ConferirAssinatura(XmlDocument doc, XmlElement assinado, string cnpj)
    {
        var id = assinado.GetAttribute("Id");
        var sig = assinado.ParentNode!.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Signature");
        if (sig is null) return (225, "Rejeição: Falha no Schema XML — documento sem assinatura digital");
        var sx = new SignedXml(doc);
        sx.LoadXml(sig);
        if (sx.SignedInfo.References.Count != 1 || ((Reference)sx.SignedInfo.References[0]!).Uri != "#" + id)
            return (298, "Rejeição: Assinatura difere do padrão do Sistema (a referência não é o Id do documento)");
        var x509 = sig.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
        if (x509 is null) return (290, "Rejeição: Certificado Assinatura inválido (ausente no KeyInfo)");
        var cert = new X509Certificate2(Convert.FromBase64String(x509.InnerText));
        // Passing true to CheckSignature checks only the signature value, not the certificate
        // chain. The real SEFAZ also requires an ICP-Brasil chain and checks revocation, so a
        // self-signed certificate with a matching CNPJ passes here.
        if (!sx.CheckSignature(cert, true)) return (297, "Rejeição: Assinatura difere do calculado");
        if (cert.NotAfter < DateTime.Now || cert.NotBefore > DateTime.Now) return (291, "Rejeição: Certificado Assinatura fora do prazo de validade");
        var doCert = CnpjDoCertificado(cert);
        if (doCert.Length != 14 || Digitos(cnpj).Length < 8 || doCert[..8] != Digitos(cnpj).PadLeft(14, '0')[..8])
            return (213, $"Rejeição: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital [cert: {doCert}]");
        return null;
    }

    /// <summary>CNPJ do titular do e-CNPJ: o número de 14 dígitos do nome ("RAZAO:CNPJ" ou serialNumber).</summary>
    internal static string CnpjDoCertificado(X509Certificate2 cert) => Regex.Match(cert.Subject, @"\d{14}").Value;

    internal static string Digitos(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    internal static int DV(string numeros)
    {
        int soma = 0, peso = 2;
        for (int i = numeros.Length - 1; i >= 0; i--) { soma += (numeros[i] - '0') * peso; peso = peso == 9 ? 2 : peso + 1; }
        var resto = soma % 11;
        return resto < 2 ? 0 : 11 - resto;
    }

    internal static bool CnpjValido(string cnpj)
    {
        cnpj = Digitos(cnpj);
        if (cnpj.Length != 14 || cnpj.Distinct().Count() == 1) return false;
        int Dig(string b, int[] p) { var r = b.Select((c, i) => (c - '0') * p[i]).Sum() % 11; return r < 2 ? 0 : 11 - r; }
        var p1 = new[] { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        var p2 = new[] { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        return Dig(cnpj[..12], p1) == cnpj[12] - '0' && Dig(cnpj[..13], p2) == cnpj[13] - '0';
    }

    /// <summary>Chave de 44 dígitos com DV certo.</summary>
    private static bool ChaveValida(string chave) => chave.Length == 44 && chave.All(char.IsDigit) && DV(chave[..43]) == chave[43] - '0';

    /// <summary>Número de protocolo de 15 dígitos: tipo + cUF + ano + sequencial.</summary>
    private string NovoProtocolo(string cUF) => $"1{Digitos(cUF).PadLeft(2, '0')[..2]}{DateTime.Now:yy}{++_estado.UltimoProtocolo:D10}";

    private static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

    /// <summary>Texto do primeiro descendente com o nome local indicado.</summary>
    private static string T(XmlNode? raiz, string nome) =>
        raiz?.SelectSingleNode($"descendant-or-self::*[local-name()='{nome}']")?.InnerText ?? "";

    private static XmlElement? El(XmlNode raiz, string nome) =>
        raiz.SelectSingleNode($"descendant-or-self::*[local-name()='{nome}']") as XmlElement;

    private static string Xml(XElement e) => e.ToString(SaveOptions.DisableFormatting);
}

/// <summary>Estado do substituto: documentos autorizados, eventos e inutilizações.</summary>
public class Estado
{
    public long UltimoProtocolo { get; set; }
    public List<Documento> Documentos { get; set; } = new();
    public List<EventoRegistrado> Eventos { get; set; } = new();
    public List<Inutilizacao> Inutilizacoes { get; set; } = new();
}

public class Documento
{
    public string Tipo { get; set; } = "";          // NFe, NFCe, MDFe, NFSe
    public string Chave { get; set; } = "";
    public string Cnpj { get; set; } = "";          // emitente / prestador
    public string DestCnpj { get; set; } = "";      // destinatário (NF-e): a quem a distribuição entrega
    public int Nsu { get; set; }                    // NSU na fila do destinatário
    public string Modelo { get; set; } = "";
    public string Serie { get; set; } = "";
    public string Numero { get; set; } = "";
    public string IdOrigem { get; set; } = "";      // Id da DPS (NFS-e)
    public string Protocolo { get; set; } = "";
    public string Situacao { get; set; } = "Autorizado";   // Autorizado, Cancelado, Encerrado
    public string Xml { get; set; } = "";           // XML de distribuição (nfeProc / mdfeProc / NFSe)
}

public class EventoRegistrado
{
    public string Chave { get; set; } = "";
    public string TpEvento { get; set; } = "";
    public int Seq { get; set; }
    public string Autor { get; set; } = "";
    public string Protocolo { get; set; } = "";
}

public class Inutilizacao
{
    public string Cnpj { get; set; } = "";
    public string Modelo { get; set; } = "";
    public string Serie { get; set; } = "";
    public int Inicio { get; set; }
    public int Fim { get; set; }
    public string Protocolo { get; set; } = "";
}
