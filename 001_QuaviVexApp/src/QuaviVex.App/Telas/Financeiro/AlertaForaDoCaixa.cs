using System;
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Financeiro
{
    /// <summary>
    /// Faixa de aviso no topo da tela de Caixa quando há venda desta sessão que NÃO entrou
    /// nos totais — lançadas com data retroativa. Esse dinheiro real aparece como SOBRA no
    /// fechamento quando está na gaveta.
    /// </summary>
    public static class AlertaForaDoCaixa
    {
        /// <summary>Altura da faixa quando visível.</summary>
        public const int Altura = 46;

        /// <summary>
        /// Cria o painel do aviso (ou null se não houver nada fora do caixa). Dock = Top —
        /// adicionar ao painel-pai (Controls.Add; o dock acomoda).
        /// </summary>
        public static (Panel painel, decimal foraDinheiro) Criar(int sessaoId)
        {
            (int n, decimal dinheiro, decimal outras) = (0, 0m, 0m);
            // Any read failure is treated like "nothing outside", so the caller gets a zero cash
            // amount and Dica adds no hint.
            try { (n, dinheiro, outras) = CaixaSessaoRepositorio.ForaDoCaixaNaSessao(sessaoId); }
            catch { return (null!, 0m); }  // erro de leitura: nunca bloqueia o caixa
            // Returning a null panel when nothing fell outside means callers must check for null
            // before Controls.Add, even though the tuple type is non-nullable.
            if (n == 0) return (null!, 0m);

            // Formatting is pinned to pt-BR regardless of machine culture, so 1234.5 always shows
            // as "1.234,50".
            static System.Globalization.CultureInfo Br() => System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            var partes = new System.Collections.Generic.List<string>();
            if (dinheiro > 0) partes.Add($"R$ {dinheiro.ToString("N2", Br())} em dinheiro");
            if (outras > 0) partes.Add($"R$ {outras.ToString("N2", Br())} em outras formas");
            string texto = $"⚠  {n} venda(s) retroativa(s) lançada(s) neste caixa ficaram FORA dele "
                         + $"({string.Join(" + ", partes)}).";
            if (dinheiro > 0)  // a dica de "sobra" só faz sentido para o dinheiro na gaveta
                texto += "  Se esse dinheiro está na gaveta, vai aparecer como SOBRA.";

            var painel = new Panel
            {
                Dock = DockStyle.Top, Height = Altura,
                BackColor = Color.FromArgb(254, 243, 199),
                Padding = new Padding(16, 0, 16, 0)
            };
            painel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                Text = texto, ForeColor = Color.FromArgb(146, 64, 14),
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold)
            });

            // Only the cash part is returned, because Dica compares it against the drawer surplus.
            return (painel, dinheiro);
        }

        /// <summary>Sobra: acrescenta a dica de retroativa quando ela bate com o lançado à parte.</summary>
        public static string Dica(decimal dif, decimal foraDinheiro) =>
            foraDinheiro > 0 && dif > 0 && Math.Abs(dif - foraDinheiro) < 0.01m ? "  (= retroativa)" : "";
    }
}
