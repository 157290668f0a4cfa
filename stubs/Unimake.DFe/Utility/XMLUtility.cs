// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): serialização dos modelos XML.
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Unimake.Business.DFe.Utility;

public static class XMLUtility
{
    /// <summary>Serializa um modelo (XmlSerializer) no namespace do seu leiaute, sem declaração xsi/xsd,
    /// omitindo elementos opcionais vazios.</summary>
    public static XmlDocument Serializar<T>(T objeto, XmlSerializerNamespaces? nameSpaces = null)
    {
        var tipo = objeto?.GetType() ?? typeof(T);
        var ns = Xml.Leiaute.Namespace(tipo);
        var nss = nameSpaces ?? new XmlSerializerNamespaces();
        if (nameSpaces is null) nss.Add("", ns);
        var sb = new StringBuilder();
        using (var w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false }))
            Xml.Leiaute.Serializador(tipo).Serialize(w, objeto, nss);
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(sb.ToString());
        RemoverVazios(doc.DocumentElement!);
        return doc;
    }

    /// <summary>Lê um XML para o modelo indicado (mesmo namespace usado na serialização).</summary>
    internal static T Deserializar<T>(string xml)
    {
        using var r = new StringReader(xml);
        return (T)Xml.Leiaute.Serializador(typeof(T)).Deserialize(r)!;
    }

    private static void RemoverVazios(XmlElement el)
    {
        foreach (var filho in el.ChildNodes.OfType<XmlElement>().ToList())
        {
            if (filho.NamespaceURI == Xml.Leiaute.NsDsig) continue;
            RemoverVazios(filho);
            if (!filho.HasAttributes && !filho.HasChildNodes) el.RemoveChild(filho);
        }
    }
}
