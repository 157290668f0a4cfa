using System.Globalization;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>Ajudantes que o construtor e os relatórios chamam pelos nomes curtos.</summary>
public sealed partial class RelatoriosView
{
    /// <summary>Registra um card de relatório na seção (aparece se a tela for dessa categoria ou "todos").</summary>
    private void Grupo(string secao, string icone, string emoji, string titulo, string descricao, Action gerar)
        => AdicionarCard(secao, icone, emoji, titulo, descricao, gerar, grade);

    /// <summary>Campo rotulado na barra do período (posição e largura).</summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int left, int width) => Campo(host, rotulo, ctrl, host.Padding.Left + left, host.Padding.Top, width);

    /// <summary>
    /// These are thin aliases, so behaviour lives entirely in the called helpers.
    /// </summary>
    private static string Brl(decimal v) => Moeda(v);

    /// <summary>
    /// Up to two decimals, with none when whole. Example: 1234.5 → "1.234,5", 2 → "2".
    /// </summary>
    private static string Num(decimal v) => v.ToString("#,##0.##", PtBr);

    private static bool CasaTitulo(RelatorioFiltro f, Titulo t) => TituloNoFiltro(f, t);

    /// <summary>Data (dd/MM/yyyy) de um "criado em" gravado como yyyy-MM-dd HH:mm:ss.</summary>
    private static string DataDe(string iso) => DataCriacao(iso);

    private static string HoraDe(string iso) => HoraCriacao(iso);

    /// <summary>Chave ordenável yyyy-MM do vencimento (dd/MM/yyyy).</summary>
    private static string MesOrd(string venc)
        => DateTime.TryParse((venc ?? "").Trim().Split(' ')[0], PtBr, DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM") : "0000-00";

    private static string FaixaDeAtraso(int dias) => FaixaAtraso(dias);

    private static string TipoDeConta(string tipo) => TipoConta(tipo);
}
