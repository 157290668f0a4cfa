// Substituto (stand-in) do QuestPDF para o QuaviVex: tipos básicos (documento, contêiner, estilo de texto, unidades, página, cores),
// escritos a partir dos chamadores do projeto. O layout e a renderização estão em Elementos.cs e Desenho.cs.
namespace QuestPDF.Infrastructure;

/// <summary>Documento composto de forma preguiçosa: a composição roda a cada geração.</summary>
public interface IDocument { }

/// <summary>Espaço que recebe um elemento; o comportamento vem das extensões de QuestPDF.Fluent.</summary>
public interface IContainer { }

public interface IDocumentContainer { }

public enum Unit { Point, Millimetre, Centimetre, Inch }

public enum LicenseType { Community, Professional, Enterprise }

public enum ImageFormat { Jpeg, Png, Webp }

public sealed class ImageGenerationSettings
{
    public int RasterDpi { get; set; } = 288;
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
}

/// <summary>Licença: aceita e ignorada (o substituto não exige licença).</summary>
public static class Settings
{
    public static LicenseType? License { get; set; }
}

/// <summary>Estilo de texto imutável; campos nulos herdam do estilo de fora (página → texto → trecho).</summary>
public sealed class TextStyle
{
    internal float? Tamanho, AlturaLinha, Espacamento;
    internal string? Cor;
    internal string[]? Familias;
    internal int? Peso;
    internal bool? Italico;

    internal static readonly TextStyle Vazio = new();
    internal static readonly TextStyle Padrao = new()
    { Tamanho = 12, Cor = "#000000", Familias = new[] { "Lato" }, Peso = 400, Italico = false, AlturaLinha = 1.2f, Espacamento = 0 };

    internal TextStyle Com(Action<TextStyle> mudar)
    {
        var t = (TextStyle)MemberwiseClone();
        mudar(t);
        return t;
    }

    /// <summary>Este estilo por cima de <paramref name="baixo"/>.</summary>
    internal TextStyle Sobre(TextStyle baixo) => new()
    {
        Tamanho = Tamanho ?? baixo.Tamanho, AlturaLinha = AlturaLinha ?? baixo.AlturaLinha, Espacamento = Espacamento ?? baixo.Espacamento,
        Cor = Cor ?? baixo.Cor, Familias = Familias ?? baixo.Familias, Peso = Peso ?? baixo.Peso, Italico = Italico ?? baixo.Italico
    };
}

internal static class Unidades
{
    internal static float Pt(this float v, Unit u) => u switch
    {
        Unit.Millimetre => v * 72f / 25.4f,
        Unit.Centimetre => v * 720f / 25.4f,
        Unit.Inch => v * 72f,
        _ => v
    };
}
