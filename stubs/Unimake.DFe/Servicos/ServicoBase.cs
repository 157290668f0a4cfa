// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): base dos serviços — carrega o
// certificado, assina (XML-DSig) e envia o pedido ao servidor da SEFAZ/Ambiente Nacional configurado (o substituto
// local em stubs/SefazStandIn, endereço na variável QUAVIVEX_SEFAZ_URL ou na chave "QuaviVex.SefazUrl" do App.config).
using System.Configuration;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Unimake.Business.DFe.Servicos;

public abstract class ServicoBase
{
    protected ServicoBase(Configuracao configuracao) =>
        Configuracao = configuracao ?? throw new ArgumentNullException(nameof(configuracao));

    protected Configuracao Configuracao { get; }

    /// <summary>O XML do pedido, já assinado quando o serviço exige assinatura.</summary>
    public XmlDocument? ConteudoXMLAssinado { get; protected set; }

    /// <summary>O retorno do servidor, como texto.</summary>
    public string RetornoWSString { get; protected set; } = "";

    /// <summary>Caminho do serviço no servidor (ex.: "nfe/autorizacao").</summary>
    protected abstract string Servico { get; }

    /// <summary>Carrega o certificado (A1/A3) e assina os elementos indicados.</summary>
    protected void Preparar(XmlDocument xml, params string[] tagsAssinar)
    {
        var cert = Configuracao.Certificado();
        foreach (var tag in tagsAssinar) Assinatura.Assinar(xml, tag, cert);
        ConteudoXMLAssinado = xml;
    }

    /// <summary>Envia o pedido e interpreta o retorno.</summary>
    public virtual void Executar()
    {
        RetornoWSString = Transmissao.Enviar(Servico, ConteudoXMLAssinado!, Configuracao);
        TratarRetorno();
    }

    protected abstract void TratarRetorno();

    protected static XmlDocument Carregar(string xml)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        if (doc.FirstChild is XmlDeclaration d) doc.RemoveChild(d);
        return doc;
    }

    /// <summary>Primeiro elemento com o nome local indicado.</summary>
    protected static XmlElement? Elemento(XmlNode raiz, string nome) =>
        raiz.SelectSingleNode($"descendant-or-self::*[local-name()='{nome}']") as XmlElement;

    protected static string Texto(XmlNode raiz, string nome) => Elemento(raiz, nome)?.InnerText ?? "";

    /// <summary>Cópia independente de um elemento (para montar os XML de distribuição).</summary>
    protected static XmlElement Copia(XmlElement el)
    {
        var d = new XmlDocument { PreserveWhitespace = true };
        return (XmlElement)d.AppendChild(d.ImportNode(el, true))!;
    }
}

/// <summary>Endereço do servidor e envio por HTTP.</summary>
internal static class Transmissao
{
    public const string UrlPadrao = "http://127.0.0.1:7645";

    public static string UrlBase()
    {
        var url = Environment.GetEnvironmentVariable("QUAVIVEX_SEFAZ_URL");
        if (string.IsNullOrWhiteSpace(url))
        {
            try { url = ConfigurationManager.AppSettings["QuaviVex.SefazUrl"]; } catch { url = null; }
        }
        return (string.IsNullOrWhiteSpace(url) ? UrlPadrao : url!).TrimEnd('/');
    }

    public static string Enviar(string servico, XmlDocument xml, Configuracao cfg)
    {
        var req = (HttpWebRequest)WebRequest.Create(UrlBase() + "/" + servico);
        req.Method = "POST";
        req.ContentType = "application/xml; charset=utf-8";
        req.Timeout = req.ReadWriteTimeout = cfg.TimeOutWebServiceConnect > 0 ? cfg.TimeOutWebServiceConnect : 60000;
        // O certificado (parte pública) identifica o cliente, como a autenticação TLS dos webservices reais.
        req.Headers["X-Certificado"] = Convert.ToBase64String(cfg.Certificado().RawData);
        var corpo = Encoding.UTF8.GetBytes(xml.OuterXml);
        using (var s = req.GetRequestStream()) s.Write(corpo, 0, corpo.Length);
        try
        {
            using var resp = (HttpWebResponse)req.GetResponse();
            using var r = new StreamReader(resp.GetResponseStream()!, Encoding.UTF8);
            return r.ReadToEnd();
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse erro)
        {
            using var r = new StreamReader(erro.GetResponseStream()!, Encoding.UTF8);
            throw new WebException($"O servidor respondeu HTTP {(int)erro.StatusCode} em {servico}: {r.ReadToEnd()}", ex);
        }
    }
}

/// <summary>Assinatura XML-DSig envelopada (RSA-SHA1, C14N) do elemento com atributo Id, como pedem os leiautes.</summary>
internal static class Assinatura
{
    public static void Assinar(XmlDocument doc, string tag, X509Certificate2 cert)
    {
        foreach (var el in doc.GetElementsByTagName(tag).OfType<XmlElement>().ToList())
        {
            var id = el.GetAttribute("Id");
            if (string.IsNullOrEmpty(id)) throw new InvalidOperationException($"O elemento {tag} não tem o atributo Id a assinar.");
            var pai = (XmlElement)el.ParentNode!;
            foreach (var velha in pai.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Signature").ToList())
                pai.RemoveChild(velha);
            var sx = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            sx.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            sx.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            var r = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA1Url };
            r.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            r.AddTransform(new XmlDsigC14NTransform());
            sx.AddReference(r);
            var ki = new KeyInfo();
            ki.AddClause(new KeyInfoX509Data(cert));
            sx.KeyInfo = ki;
            sx.ComputeSignature();
            pai.AppendChild(doc.ImportNode(sx.GetXml(), true));
        }
    }
}

/// <summary>Chave de acesso de 44 dígitos (NF-e/NFC-e/MDF-e) e QR Codes.</summary>
internal static class ChaveAcesso
{
    /// <summary>Dígito verificador módulo 11 (pesos 2 a 9 da direita para a esquerda).</summary>
    public static int DV(string numeros)
    {
        int soma = 0, peso = 2;
        for (int i = numeros.Length - 1; i >= 0; i--)
        {
            soma += (numeros[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }
        var resto = soma % 11;
        return resto < 2 ? 0 : 11 - resto;
    }

    /// <summary>Código numérico de 8 dígitos derivado do documento (o mesmo número gera a mesma chave; nunca igual ao número).</summary>
    public static string CodigoNumerico(string cnpj, int modelo, int serie, int numero)
    {
        using var sha = System.Security.Cryptography.SHA1.Create();
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes($"{cnpj}|{modelo}|{serie}|{numero}"));
        var c = (BitConverter.ToUInt32(h, 0) % 100000000).ToString("D8");
        return c == (numero % 100000000).ToString("D8") ? ((int.Parse(c) + 1) % 100000000).ToString("D8") : c;
    }

    /// <summary>Monta a chave: cUF + AAMM + CNPJ + modelo + série + número + tpEmis + código + DV.</summary>
    public static string Montar(int cUF, DateTimeOffset emissao, string cnpj, int modelo, int serie, int numero, int tpEmis, string codigo)
    {
        var b = $"{cUF:D2}{emissao:yyMM}{Digitos(cnpj).PadLeft(14, '0')}{modelo:D2}{serie:D3}{numero:D9}{tpEmis}{codigo}";
        if (b.Length != 43) throw new InvalidOperationException($"Não foi possível montar a chave de acesso (campos fora do tamanho): {b}");
        return b + DV(b);
    }

    public static string Digitos(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>QR Code da NFC-e, versão 2 (emissão on-line): chave|2|tpAmb|idCSC|SHA1(chave|2|tpAmb|idCSC + CSC).</summary>
    public static string QrCodeNfce(string chave, int tpAmb, int idToken, string csc)
    {
        var p = $"{chave}|2|{tpAmb}|{idToken}";
        using var sha = System.Security.Cryptography.SHA1.Create();
        var hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(p + csc)).Select(b => b.ToString("X2")));
        return $"{Transmissao.UrlBase()}/nfce/qrcode?p={p}|{hash}";
    }
}
