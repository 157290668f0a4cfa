/*
 * Lets the user search the service register and pick one entry, which is returned through
 * Selecionado. The constructor builds a search box with a Buscar button, a grid with a hidden Id
 * column and a footer, then runs Recarregar once with the still-empty text. Recarregar replaces
 * all grid rows with the results ServicoRepositorio.Buscar gives for the typed text. It runs from
 * Buscar, from Enter and at startup, not on each keystroke. Confirmar reads the hidden Id of the
 * current row and loads that service from the repository before closing with OK.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using static QuaviVex.App.Ui.UiTheme;
using Svc = QuaviVex.Core.Data.ServicoRepositorio;

namespace QuaviVex.App.Telas.Fiscal;

/// <summary>
/// Picker de busca no cadastro de Serviços.
/// </summary>
public sealed class ServicoSeletorDialog : Form
{
    private readonly TextBox _busca;
    private readonly DataGridView _grid;

    /// <summary>Serviço escolhido (cópia do cadastro), ou null.</summary>
    public Servico? Selecionado { get; private set; }

    public ServicoSeletorDialog()
    {
        _busca = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 11f),
            PlaceholderText = "Digite o nome ou código do serviço e Enter",
        };
        // The braced block that follows is a plain scope that groups the form, panel and grid
        // setup; its locals such as topo, caixa and rodape are not visible after it.
        _grid = new DataGridView();
        {
            Text = "Selecionar serviço do cadastro";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(680, 440);
            BackColor = Fundo;
            // If the icon cannot be loaded, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = UiTheme.IconeApp(); } catch { /* recurso de ícone opcional */ }

            var topo = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = Fundo,
                Padding = new Padding(16, 10, 16, 6),
            };
            var caixa = new PainelArredondado
            {
                Dock = DockStyle.Fill,
                Raio = 10,
                CorBorda = Borda,
                BackColor = Color.White,
            };
            var btnBuscar = UiTheme.BotaoPrimario("Buscar");
            // Clearing the minimum size lets the fixed height of 32 take effect inside the rounded
            // box.
            btnBuscar.MinimumSize = new Size(0, 0);
            btnBuscar.Height = 32;
            btnBuscar.Click += (_, _) => Recarregar();
            caixa.Controls.Add(_busca);
            caixa.Controls.Add(btnBuscar);
            caixa.Resize += (_, _) =>
            {
                // Places the button and text box by hand on every resize. The 32-high button is
                // centred vertically, so its top is cy - 16, and it sits 14 px from the right
                // edge. The text box starts at 14 px and stops 10 px before the button. For a 648
                // px box and a 100 px button, the button's left edge is 534 and the text width is
                // 510, and the width never drops below 120.
                var cy = caixa.Height / 2;
                var botaoLargura = btnBuscar.Width;
                btnBuscar.SetBounds(caixa.Width - 14 - botaoLargura, cy - 16, botaoLargura, 32);
                _busca.SetBounds(14, cy - _busca.Height / 2, Math.Max(120, btnBuscar.Left - 24), _busca.Height);
            };
            _busca.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // SuppressKeyPress keeps the Enter from also reaching the text box as a
                    // character press.
                    e.SuppressKeyPress = true;
                    Recarregar();
                }
            };
            topo.Controls.Add(caixa);

            var corpo = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Fundo,
                Padding = new Padding(16, 0, 16, 8),
            };
            _grid.Dock = DockStyle.Fill;
            UiTheme.EstilizarGrade(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.MultiSelect = false;
            // Confirmar reads this hidden Id column by name, and Recarregar passes row values by
            // position, so it must keep the name Id and stay first.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", FillWeight = 14, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nome", HeaderText = "Serviço", FillWeight = 56, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Preco",
                HeaderText = "Preço",
                FillWeight = 16,
                ReadOnly = true,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight },
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Atividade", HeaderText = "Atividade (LC116)", FillWeight = 14, ReadOnly = true });
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { Confirmar(); } };
            corpo.Controls.Add(_grid);

            var rodape = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                BackColor = Color.White,
            };
            rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Borda });
            var btnOk = UiTheme.BotaoPrimario("Selecionar");
            btnOk.Width = 140;
            var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
            btnCancelar.Width = 110;
            btnOk.Click += (_, _) => Confirmar();
            btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            rodape.Controls.Add(UiTheme.BarraDireita(btnOk, btnCancelar));

            Controls.Add(corpo);
            Controls.Add(topo);
            Controls.Add(rodape);
            // Enter anywhere on the form clicks Buscar rather than Selecionar, so the keyboard
            // reruns the search; picking a service takes the button or a double-click. Escape
            // clicks Cancelar.
            AcceptButton = btnBuscar;
            CancelButton = btnCancelar;
        }

        Recarregar();
    }

    private void Recarregar()
    {
        var pagina = Svc.Buscar(_busca.Text, "Todos", 1, 200);
        _grid.Rows.Clear();
        foreach (var s in pagina.Itens)
        {
            // Values follow the column order Id, Codigo, Nome, Preco, Atividade. The price is
            // formatted with two decimals in pt-BR, so 1234.5 shows as 1.234,50.
            _grid.Rows.Add(s.Id, s.Codigo, s.Nome, s.PrecoVenda.ToString("N2", PtBr), s.Atividade);
        }
    }

    private void Confirmar()
    {
        // With no current row or a null Id cell, a message is shown and the dialog stays open.
        if (_grid.CurrentRow?.Cells["Id"].Value is not { } idValor)
        {
            MessageBox.Show(this, "Selecione um serviço na lista.", "Serviço",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The service is loaded again from the repository by Id instead of being built from the
        // grid cells. Convert.ToInt32 turns the boxed Id stored in the row into the int key.
        Selecionado = Svc.Obter(Convert.ToInt32(idValor));
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Culture created once and shared by every price format call in Recarregar.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
