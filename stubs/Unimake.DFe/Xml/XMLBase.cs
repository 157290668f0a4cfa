// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): base dos modelos XML e formatação.
using System.Collections.Concurrent;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using Unimake.Business.DFe.Utility;

namespace Unimake.Business.DFe.Xml;

/// <summary>Base dos modelos XML: <see cref="GerarXML"/> devolve o documento serializado.</summary>
public abstract class XMLBase
{
    public virtual XmlDocument GerarXML() => XMLUtility.Serializar(this);
}

/// <summary>Namespaces dos leiautes e formatação de valores como o leiaute pede.</summary>
internal static class Leiaute
{
    public const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
    public const string NsMDFe = "http://www.portalfiscal.inf.br/mdfe";
    public const string NsNFSe = "http://www.sped.fazenda.gov.br/nfse";
    public const string NsDsig = "http://www.w3.org/2000/09/xmldsig#";
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly ConcurrentDictionary<Type, XmlSerializer> Cache = new();

    public static string Namespace(Type t) =>
        t.Namespace!.Contains(".NFSe") ? NsNFSe : t.Namespace!.Contains(".MDFe") ? NsMDFe : NsNFe;

    public static XmlSerializer Serializador(Type t) => Cache.GetOrAdd(t, x => new XmlSerializer(x, Namespace(x)));

    /// <summary>Número com o formato indicado (ex.: "0.00"); null quando opcional e zero.</summary>
    public static string? N(double v, string fmt = "0.00", bool opcional = false) =>
        opcional && v == 0 ? null : v.ToString(fmt, Inv);
    public static string? N(double? v, string fmt = "0.00") => v is null ? null : v.Value.ToString(fmt, Inv);
    public static double D(string? s) => double.TryParse(s, NumberStyles.Any, Inv, out var v) ? v : 0;
    public static string DataHora(DateTimeOffset d) => d.ToString("yyyy-MM-ddTHH:mm:sszzz", Inv);
    public static DateTimeOffset DataHora(string? s) =>
        DateTimeOffset.TryParse(s, Inv, DateTimeStyles.None, out var d) ? d : default;
    public static string Data(DateTimeOffset d) => d.ToString("yyyy-MM-dd", Inv);
    public static decimal Dec(string? s) => decimal.TryParse(s, NumberStyles.Any, Inv, out var v) ? v : 0;
    public static int I(string? s) => int.TryParse(s, out var v) ? v : 0;
}
