using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Financeiro
{
    /// <summary>
    /// Central de Conciliação de Cartões — unifica em um menu só as telas que estavam espalhadas
    /// (Painel 3 Pontas, Importar Extrato, Conciliação Rápida, Taxas de Cartão), uma aba para cada.
    /// </summary>
    public sealed class CentralConciliacaoView : UserControl
    {
        private static readonly (string Titulo, Func<Control> Criar)[] Paginas = new[]
        {
            ("Painel 3 Pontas", (Func<Control>)(() => new PainelConciliacaoView())),
            ("Importar Extrato", () => new ImportarExtratoCartaoView()),
            ("Conciliação Rápida", () => new ConciliacaoCartoesView()),
            ("Taxas de Cartão", () => new TaxasRecebimentoView()),
        };

        private readonly Panel _conteudo;
        private readonly List<BotaoArredondado> _abas = new();

        public CentralConciliacaoView()
        {
            Dock = DockStyle.Fill;
            BackColor = UiTheme.Fundo;

            // === HEADER com o título da central ===
            var header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
            header.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "💳", "Conciliação de Cartões"));

            // === BARRA DE ABAS: mesmo padrão BotaoArredondado() das abas de Configurações (navy/branco) ===
            var barra = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo,
                Padding = new Padding(24, 8, 24, 8), WrapContents = false, AutoScroll = true,
            };
            for (int i = 0; i < Paginas.Length; i++)
            {
                int idx = i;
                var b = new BotaoArredondado
                {
                    Text = Paginas[i].Titulo,
                    Raio = 18,
                    Height = 38,
                    AutoSize = false,
                    Width = 0, // recalculado por RecalcularLargura (mesma ALTURA).
                    Font = new Font("Segoe UI Semibold", 9.75f),
                    Cursor = Cursors.Hand,
                    BackColor = Color.White,
                    ForeColor = UiTheme.Sub,
                    CorBorda = UiTheme.Borda,
                    Padding = new Padding(18, 0, 18, 0),
                    Margin = new Padding(0, 0, 10, 0),
                };
                b.RecalcularLargura();
                b.Click += (_, _) => Selecionar(idx);
                _abas.Add(b);
                barra.Controls.Add(b);
            }

            // === ÁREA DE CONTEÚDO: a Página atual (UserControl cheio) é hospedada aqui ===
            _conteudo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };

            // Ordem de docking: Fill por último (recebe o que sobrar).
            Controls.Add(_conteudo);
            Controls.Add(barra);
            Controls.Add(header);

            Selecionar(0);
        }

        private void Selecionar(int idx)
        {
            for (int i = 0; i < _abas.Count; i++)
            {
                bool a = i == idx;
                _abas[i].BackColor = a ? UiTheme.Primaria : Color.White;
                _abas[i].ForeColor = a ? Color.White : UiTheme.Sub;
                _abas[i].CorBorda = a ? UiTheme.Primaria : UiTheme.Borda;
                _abas[i].Invalidate();
            }

            _conteudo.Controls.Clear();
            Control pagina = Paginas[idx].Criar();
            pagina.Dock = DockStyle.Fill;
            _conteudo.Controls.Add(pagina);
        }
    }
}
