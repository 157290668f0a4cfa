/*
 * Holds a static, settable Usuario string, empty until assigned.
 */
namespace QuaviVex.Core;

public static class Sessao
{
    public static string Usuario { get; set; } = "";
}
