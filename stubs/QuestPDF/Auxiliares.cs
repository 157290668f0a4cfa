// Substituto (stand-in) do QuestPDF para o QuaviVex: tamanhos de página e cores nomeadas que o projeto usa.
namespace QuestPDF.Helpers;

public sealed class PageSize
{
    public PageSize(float width, float height) { Width = width; Height = height; }
    public float Width { get; }
    public float Height { get; }
}

public static class PageSizes
{
    public static PageSize A4 => new(595.4f, 842f);
}

/// <summary>As cores que o projeto usa, como "#RRGGBB".</summary>
public static class Colors
{
    public const string Black = "#000000";

    public static class Grey
    {
        public const string Darken2 = "#616161";
        public const string Lighten3 = "#EEEEEE";
    }

    public static class Red
    {
        public const string Lighten4 = "#FFCDD2";
        public const string Medium = "#F44336";
        public const string Darken2 = "#D32F2F";
    }
}
