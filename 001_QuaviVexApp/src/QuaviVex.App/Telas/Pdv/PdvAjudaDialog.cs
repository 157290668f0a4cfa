/*
 * Builds a help window that lists the PDV keyboard shortcuts in four colored sections, all stacked
 * in one scrolling body instead of tabs. The shortcut panel sits inside an auto-scrolling body. A
 * white footer holds Fechar and a button that hands off to the help center. PdvModal adds the
 * header and limits the window to the screen only after every control has been added. The Shown
 * handler runs last to reset the scroll and move the focus.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ajuda;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv
{
    /// <summary>Atalhos do PDV (tela única, tudo visível com rolagem — sem abas escondidas sem querer).</summary>
    public sealed class PdvAjudaDialog : Form
    {
        public PdvAjudaDialog()
        {
            Text = "Atalhos do PDV";
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Fundo;
            Font = UiTheme.Base;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            var ic = UiTheme.IconeApp(); if (ic != null) { Icon = ic; ShowIcon = true; }
            MinimizeBox = false;
            MaximizeBox = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            // The window starts at 1080×680 but can be shrunk to 560×420. When it is shorter than
            // the content, the body's AutoScroll supplies a scrollbar.
            ClientSize = new Size(1080, 680);
            MinimumSize = new Size(560, 420);

            // Each Secao takes a title, an accent color and (key, description) tuples. The same
            // key can appear in two sections with different meanings, as F5 does under Finalizar
            // and Sem venda aberta, depending on whether a sale is open.
            var atalhos = new PdvAtalhosPainel(
                new PdvAtalhosPainel.Secao("Durante a venda", UiTheme.Primaria,
                    ("Bipe / Digite", "Adiciona o produto (barras, código ou nome)"),
                    ("↑ ↓", "Navega os itens do cupom"),
                    ("Enter", "Edita a quantidade do item selecionado"),
                    ("Insert", "Quantidade do próximo item"),
                    ("−", "Desconto geral na venda"),
                    ("Ctrl+−", "Desconto só no item selecionado"),
                    ("Del", "Cancela o item selecionado"),
                    ("Ctrl+Z", "Desfaz a última alteração"),
                    ("Ctrl+Shift+Z", "Refaz a última alteração"),
                    ("F6", "Cancela o cupom (pede confirmação)"),
                    ("Ctrl+O", "Observação do cupom"),
                    ("Ctrl+G", "Guarda o cupom para depois"),
                    ("Ctrl+L", "Recupera um cupom guardado"),
                    ("Alt+← / Alt+→", "Aumenta / diminui a lista de produtos")),
                new PdvAtalhosPainel.Secao("Finalizar", UiTheme.Verde,
                    ("F5", "Pagamento (finalizar a venda)"),
                    ("F11", "Finalizar rápido em dinheiro"),
                    ("Enter / F5", "Confirmar nos modais (pagamento, variação…)")),
                new PdvAtalhosPainel.Secao("Sempre disponível", Color.FromArgb(14, 116, 144),
                    ("F1", "Esta ajuda de atalhos"),
                    ("F2", "Selecionar vendedor"),
                    ("F3", "Selecionar cliente"),
                    ("F4", "Consulta de preço"),
                    ("F7", "Buscar produtos"),
                    ("F8", "Importar orçamento / pedido"),
                    ("F9", "Supervisor (sangria, suprimento, caixa)"),
                    ("Ctrl+R", "Reimprime a última venda"),
                    ("Esc", "Fecha o PDV (só o F6 cancela a venda)")),
                new PdvAtalhosPainel.Secao("Sem venda aberta", UiTheme.Laranja,
                    ("F5", "Abre uma nova venda"),
                    ("F10", "Receber (contas a receber)"),
                    ("F12", "Devolução de venda")))
            {
                // Docked to the top of the auto-scrolling body so the panel keeps its own height,
                // and the body scrolls instead of squeezing it.
                Dock = DockStyle.Top
            };
            var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 18, 20, 18), BackColor = UiTheme.Fundo, AutoScroll = true };
            corpo.Controls.Add(atalhos);

            var rodape = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
            rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var btnFechar = UiTheme.BotaoSecundario("Fechar");
            btnFechar.Click += (_, _) => Close();
            var btnAjuda = UiTheme.BotaoPrimario("❓  Central de Ajuda", UiTheme.Primaria);
            btnAjuda.Click += (_, _) =>
            {
                // Owner is read into a local before Close so the help center opens with the same
                // parent this dialog had, on the topic key "pdv-visao-geral".
                var dono = Owner;
                Close();
                AjudaCentralForm.Abrir(dono, "pdv-visao-geral");
            };
            rodape.Controls.Add(UiTheme.BarraDireita(new Control[] { btnFechar, btnAjuda }));
            // corpo (Fill) is added before rodape (Bottom) so docking gives the footer its 58
            // pixels first and the body fills the rest.
            Controls.Add(corpo);
            Controls.Add(rodape);
            // Esc and Enter both map to Fechar, so either key just closes the window.
            CancelButton = btnFechar;
            AcceptButton = btnFechar;

            PdvModal.Cabecalho(this, "Atalhos do PDV", "⌨️", UiTheme.Primaria);
            PdvModal.LimitarATela(this);
            Shown += (_, _) =>
            {
                // The scroll is reset on every show so the list starts at the top, and focus goes
                // to Fechar so Enter closes it at once.
                corpo.AutoScrollPosition = Point.Empty;
                btnFechar.Focus();
            };
        }
    }
}
