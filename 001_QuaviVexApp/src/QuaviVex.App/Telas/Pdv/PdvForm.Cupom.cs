/*
 * Draws the cupom header and keeps the status stage and the customer-facing display in step with
 * the shared _itens list, _descontoCupom and the client, seller, note and date fields. Shortcut
 * handlers cancel, park, import, annotate, redate or reprint the current cupom. Handlers that
 * discard the sale clear _itens, set _estado to Livre and call AtualizarEstado. Handlers that
 * change its content call AtualizarCupom. Imported source documents are only recorded in
 * _origensImportadas here; MarcarOrigensImportadasComoFaturadas marks them billed later and
 * empties the list. Calls to the customer display sit inside empty catches, so a display failure
 * never interrupts the sale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Dapper;
using QuaviVex.App.Telas;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>PDV — caixa: topo com data/número, cupom em centro e indicadores do cupom.</summary>
public sealed partial class PdvForm : Form
{
    // ---------------------------------------------------------------- TOPO DO CUPOM
    private void PintarTopoCupom(PaintEventArgs e)
    {
        // Paints the header in layers: a rounded background, then three text rows (type; number
        // with the date and time on the right; detail line), then a bottom separator.
        var g = e.Graphics;
        var r = _cupTitulo.ClientRectangle;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var fundo = PdvUi.Arredondar(new Rectangle(0, 0, r.Width, r.Height + 1), 17, true, false))
        using (var br = new SolidBrush(Barra)) g.FillPath(br, fundo);

        // x2 is the width of the text column, not its right edge: client width minus 44, but at
        // least 40. For example, width 400 gives x2 = 356, spanning x 22 to 378.
        int x = 22, x2 = Math.Max(40, r.Width - 44);
        var ff = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        using var fTipo = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
        using var fNum = new Font("Segoe UI Semibold", 15f, FontStyle.Bold);
        using var fSub = new Font("Segoe UI", 9.5f);
        // Row heights are measured on "Ag" so each row reserves room for ascenders and descenders
        // whatever text it will hold.
        int hTipo = TextRenderer.MeasureText(g, "Ag", fTipo).Height;
        int hNum = TextRenderer.MeasureText(g, "Ag", fNum).Height;
        int hSub = TextRenderer.MeasureText(g, "Ag", fSub).Height;
        // Centers the block of three rows plus a 6px gap vertically, with a minimum top of 6. For
        // example, height 80 and rows 15, 27 and 17 give (80 − 59 − 6) / 2 = 7.
        int yTipo = Math.Max(6, (r.Height - hTipo - hNum - hSub - 6) / 2);
        TextRenderer.DrawText(g, _topoTipo, fTipo, new Rectangle(x, yTipo, x2, hTipo), Teal, ff);
        string dataHora = DateTime.Now.ToString("dd/MM  HH:mm");
        int larguraData = TextRenderer.MeasureText(g, dataHora, fSub).Width;
        // The date is right-aligned in the column. The (hNum − hSub) / 2 offset centers it
        // vertically against the larger number row.
        TextRenderer.DrawText(g, dataHora, fSub, new Rectangle(x + x2 - larguraData, yTipo + hTipo + (hNum - hSub) / 2, larguraData, hSub), Sub, ff);
        // The number's width is reduced by the date width plus 10px, so its ellipsis stops before
        // the date.
        TextRenderer.DrawText(g, _topoNumero, fNum, new Rectangle(x, yTipo + hTipo, x2 - larguraData - 10, hNum), Txt, ff);
        int yLin = yTipo + hTipo + hNum + 6;
        int larguraDest = _topoDestaque.Length > 0 ? TextRenderer.MeasureText(g, _topoDestaque.Replace("\uE000", "    "), fSub).Width : 0;
        // The highlight gets its own right-aligned slot only while it is under half the column.
        // Otherwise it is appended to the detail line after a dot separator instead of being
        // squeezed into a narrow slot.
        if (larguraDest > 0 && larguraDest < x2 / 2)
        {
            PdvUi.TextoComIcone(g, _topoDestaque, fSub, new Rectangle(x + x2 - larguraDest, yLin, larguraDest, hSub), Teal, true);
            TextRenderer.DrawText(g, _topoLinha, fSub, new Rectangle(x, yLin, x2 - larguraDest - 14, hSub), Sub, ff);
        }
        else
        {
            string linha = _topoLinha + (larguraDest > 0 ? "   ·   " + _topoDestaque : "");
            PdvUi.TextoComIcone(g, linha, fSub, new Rectangle(x, yLin, x2, hSub), Sub, false);
        }
        using var sep = new Pen(LinhaSep);
        // The separator sits on the last pixel row of the panel.
        g.DrawLine(sep, 0, r.Height - 1, r.Width, r.Height - 1);
    }

    // ------------------------------------------------------------------------------------------------- BARRA DE ESTADO
    /// <summary>Atualiza o palco do cupom: último item em destaque + indicadores fixos do cupom.</summary>
    private void AtualizarPalcoCupom(decimal subtotal, decimal total, decimal pecas)
    {
        // ultimo stays null when the cupom is empty, so the stage shows only the indicators and
        // the info line.
        PdvPalco.Item? ultimo = null;
        if (_itens.Count > 0)
        {
            var it = _itens[^1];
            string aviso = "";
            // Only one notice is shown for the last item, in priority order: validity warning,
            // then bag discount, then item discount.
            if (it.AvisoValidade.Length > 0)
            {
                aviso = ("⚠ " + it.AvisoValidade + " " + it.AvisoData).Trim();
            }
            else if (it.DescontoSacola > 0)
            {
                // When the bag promotion covers only part of the quantity, the count is shown;
                // otherwise the promotion name is shown. For example, QtdSacola 2 with Quantidade
                // 3 gives "2 de 3 na sacola · −R$ …".
                string detalhe = it.QtdSacola > 0 && it.Quantidade > it.QtdSacola ? $"{PdvUi.Icone} {it.QtdSacola} de {it.Quantidade.ToString("0.##", PtBr)} na sacola  ·  −R$ {it.DescontoSacola.ToString("N2", PtBr)}" : $"{PdvUi.Icone} {it.PromocaoSacola}  ·  −R$ {it.DescontoSacola.ToString("N2", PtBr)}";
                aviso = detalhe;
            }
            else if (it.DescontoValor > 0)
            {
                aviso = "Desconto no item  −R$ " + it.DescontoValor.ToString("N2", PtBr);
            }
            // The variation is appended only when it is not blank and not already contained in the
            // description. This avoids repeating it.
            string nome = it.Descricao + (string.IsNullOrWhiteSpace(it.VariacaoDescricao) || it.Descricao.Contains(it.VariacaoDescricao) ? "" : " · " + it.VariacaoDescricao);
            string detLinha = $"{it.Quantidade.ToString("0.###", PtBr)} {it.Unidade}  ×  R$ {it.ValorUnitario.ToString("N2", PtBr)}";
            // The last argument flags the notice as a validity warning, so the stage can treat it
            // differently from discount notices.
            ultimo = new PdvPalco.Item(nome, detLinha, it.Total.ToString("N2", PtBr), aviso, it.AvisoValidade.Length > 0);
        }
        // Savings add each item's DescontoTotal to the cupom-level discount.
        decimal economia = _itens.Sum(i => i.DescontoTotal) + _descontoCupom;
        // The fourth indicator is ECONOMIA whenever there is any saving and TOTAL otherwise, so
        // the total is not among the indicators while savings are positive.
        var indicadores = new List<PdvPalco.Indicador>
        {
            new("ITENS", _itens.Count.ToString(PtBr), Txt),
            new("PEÇAS", pecas.ToString("0.##", PtBr), Txt),
            new("SUBTOTAL", "R$ " + subtotal.ToString("N2", PtBr), Txt),
            economia > 0 ? new PdvPalco.Indicador("ECONOMIA", "R$ " + economia.ToString("N2", PtBr), PdvUi.Esmeralda) : new PdvPalco.Indicador("TOTAL", "R$ " + total.ToString("N2", PtBr), Teal),
        };
        var infos = new List<string> { "Cliente: " + _clienteNome };
        if (!string.IsNullOrWhiteSpace(_vendedorNome))
        {
            infos.Add("Vendedor: " + _vendedorNome);
        }

        if (_entrega.Entrega)
        {
            infos.Add("Entrega");
        }

        if (!string.IsNullOrWhiteSpace(_observacao))
        {
            infos.Add("Observação");
        }

        // The date appears only when DefinirDataVenda has moved the sale away from today.
        if (_dataVenda.Date != DateTime.Today)
        {
            infos.Add("Data: " + _dataVenda.ToString("dd/MM/yyyy"));
        }

        _lblStatus.DefinirCupom(ultimo, indicadores, infos);
    }

    // ---------------------------------------------------------------------------------------------- TELA DO CLIENTE
    /// <summary>Tela voltada ao cliente: itens do cupom e total. Falha em silêncio se não estiver disponível.</summary>
    private void AtualizarTelaCliente(decimal total)
    {
        // Does nothing when the customer display is disabled in the PDV settings or reported
        // unavailable.
        if (!_cfgPdv.TelaClienteAtiva || !Cobranca.CustomerDisplay.Disponivel)
        {
            return;
        }

        try
        {
            if (_itens.Count == 0)
            {
                // An empty cupom puts the display back into its idle screen.
                Cobranca.CustomerDisplay.Ocioso();
            }
            else
            {
                var linhas = _itens.Select(i => new Cobranca.CustomerDisplay.ItemCliente(i.Descricao, i.Quantidade.ToString("0.##", PtBr), "R$ " + i.ValorUnitario.ToString("N2", PtBr), "R$ " + i.Total.ToString("N2", PtBr))).ToList();
                // The subtotal sums the item totals. The cupom discount and the final total go as
                // separate arguments.
                decimal subtotal = _itens.Sum(i => i.Total);
                Cobranca.CustomerDisplay.Venda(linhas, subtotal, _descontoCupom, total);
            }
        }
        catch
        {
        }
    }

    private void MostrarPagamentoCliente(List<VendaPagamento> pagamentos, decimal total, decimal troco)
    {
        if (!_cfgPdv.TelaClienteAtiva || !Cobranca.CustomerDisplay.Disponivel)
        {
            return;
        }

        try
        {
            // Joins the distinct, non-blank payment method names. For example, two cash entries
            // and one Pix entry become "Dinheiro + Pix".
            string meios = string.Join(" + ", pagamentos.Select(p => p.Meio).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct());
            // The amount received is the total plus any positive change. For example, total 47.50
            // with change 2.50 shows 50.00 received; zero or negative change adds nothing.
            Cobranca.CustomerDisplay.Pagamento(meios, total, total + (troco > 0 ? troco : 0), troco);
        }
        catch
        {
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            if (_cfgPdv.TelaClienteAtiva)
            {
                // The display is started only when enabled, and only after base.OnShown has run.
                Cobranca.CustomerDisplay.Iniciar();
            }
        }
        catch
        {
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        try
        {
            // Fechar is called whatever the setting. Its failure is swallowed so base.OnFormClosed
            // always runs.
            Cobranca.CustomerDisplay.Fechar();
        }
        catch
        {
        }

        base.OnFormClosed(e);
    }

    // --------------------------------------------------------------------------------------------- ATALHOS DE TELA
    private void CancelarCupom()
    {
        // Works only while a cupom is open.
        if (_estado != Estado.Cupom)
        {
            return;
        }

        // An empty cupom is cancelled without a permission check or confirmation.
        if (_itens.Count > 0 && SemPermissao("Cancelar Cupom"))
        {
            return;
        }

        // The default button is No, so pressing Enter by accident does not discard the items.
        if (_itens.Count > 0 && MessageBox.Show(this, $"Cancelar o cupom atual? Os {_itens.Count} item(ns) serão descartados.\n\nEsta ação não pode ser desfeita.", "PDV — Cancelar Cupom (F6)", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        // Items are cleared before the state change so AtualizarEstado sees an empty, closed
        // cupom.
        _itens.Clear();
        _estado = Estado.Livre;
        AtualizarEstado();
        _txtProduto.Clear();
    }

    /// <summary>Busca visual de produtos; o produto escolhido é adicionado ao cupom.</summary>
    private void BuscarProdutos()
    {
        if (!GarantirCupomAberto())
        {
            return;
        }

        // The callback runs for each product chosen, so several items can be added while the
        // dialog stays open.
        using var dlg = new PdvProdutosDialog((prod, qtd) => AdicionarProduto(prod, qtd));
        dlg.ShowDialog(this);
        _txtProduto.Focus();
    }

    /// <summary>Consulta de preço sem registrar venda (não exige caixa nem cupom).</summary>
    private void ConsultarPreco()
    {
        using var dlg = new PdvConsultaPrecoDialog();
        dlg.ShowDialog(this);
        _txtProduto.Focus();
    }

    /// <summary>Reimprime o último cupom emitido nesta sessão.</summary>
    private void ReimprimirUltima()
    {
        if (_ultimaVenda is null)
        {
            AvisoDialog.Atencao(this, "Reimprimir", "Nenhuma venda foi finalizada ainda nesta sessão para reimprimir.");
            return;
        }

        if (SemPermissao("Reimprime Documento Fiscal"))
        {
            return;
        }

        try
        {
            // When the last sale produced an NFC-e note, that note is reprinted. Otherwise a
            // non-fiscal document is printed with the sale number.
            if (_ultimaNota != null)
            {
                CupomNfcePrinter.Imprimir(_ultimaNota, _ultimaVenda, _ultimosPagamentos, 0m, false, false);
            }
            else
            {
                CupomNfcePrinter.ImprimirDnf(_ultimaVenda, _ultimosPagamentos, 0m, _ultimaVenda.Numero, false, false);
            }

            // The status shows the note number when one exists and the sale number otherwise.
            _lblStatus.Text = $"2ª VIA REIMPRESSA — Nº {_ultimaNota?.Numero ?? _ultimaVenda.Numero}";
        }
        catch (Exception ex)
        {
            AvisoDialog.Erro(this, "Reimprimir", "Erro ao reimprimir:\n\n" + ex.Message);
        }

        _txtProduto.Focus();
    }

    private void Ajuda()
    {
        using var dlg = new PdvAjudaDialog();
        dlg.ShowDialog(this);
        _txtProduto.Focus();
    }

    /// <summary>Orçamento com validade: se passou da validade, exige autorização de supervisor antes de entrar na venda. Retorna true se é para bloquear.</summary>
    private bool OrcamentoVencidoBloqueado(Venda origem)
    {
        // Only quotes can expire; false means the import goes ahead.
        if (origem.Tipo != "ORCAMENTO")
        {
            return false;
        }

        // A validity of zero or fewer days turns expiry off.
        int dias = ConfiguracaoGeralRepositorio.Atual().OrcamentoValidadeDias;
        if (dias <= 0)
        {
            return false;
        }

        string dataTxt = (origem.Data ?? "").Trim();
        // Data is stored as text. The time after the first space is dropped, and a date that does
        // not parse never blocks the import.
        string so = dataTxt.Split(' ')[0];
        if (!DateTime.TryParseExact(so, "dd/MM/yyyy", PtBr, DateTimeStyles.None, out DateTime emissao))
        {
            return false;
        }

        // The quote expires at the end of the last valid day. For example, issued 01/03 with 10
        // days, vence is 11/03; the block starts on 12/03 with atraso 1.
        DateTime vence = emissao.AddDays(dias).Date;
        if (DateTime.Today <= vence)
        {
            return false;
        }

        int atraso = (DateTime.Today - vence).Days;

        // A supervisor is an administrator or a user with the administrative menu permission. The
        // dialog uses this rule to accept an authorizer.
        bool Supervisor(Usuario u) => u.Administrador || Permissoes.PdvDe(u, "Acessa menu Administrativo");
        using var dlg = new PdvAutorizacaoDialog($"Orçamento nº {origem.Numero} VENCIDO em {vence:dd/MM/yyyy} (há {atraso} dia(s)).\nOs preços podem ter mudado — revise antes de faturar. Um supervisor precisa autorizar.", Supervisor);
        // Any result other than OK, including closing the dialog, keeps the block.
        return dlg.ShowDialog(this) != DialogResult.OK;
    }

    /// <summary>Marca como faturados os documentos de origem importados para a venda.</summary>
    private void MarcarOrigensImportadasComoFaturadas()
    {
        // Each failure is swallowed so one bad id does not stop the others.
        foreach (int id in _origensImportadas)
        {
            try
            {
                VendaRepositorio.MarcarFaturada(id);
            }
            catch
            {
            }
        }

        // The list is cleared even for ids whose marking failed, so those are not retried.
        _origensImportadas.Clear();
    }

    /// <summary>Abre a busca de orçamentos/pré-vendas/pedidos e traz os itens da origem para o cupom atual.</summary>
    private void Importar(string termoInicial = "")
    {
        if (SemPermissao("Importar Documentos"))
        {
            return;
        }

        // The search lambda turns each importable document into an id, a label of type, number and
        // client, and a formatted total.
        using var dlg = new PdvBuscaDialog("Importar — Orçamento / Pré-Venda / Pedido", termo => VendaRepositorio.BuscarImportaveis(termo).Select(v => (v.Id, $"{TipoVenda.Singular(v.Tipo)} nº {v.Numero} — {v.ClienteNome}", "R$ " + v.ValorTotal.ToString("N2", PtBr))).ToList(), "Total", null, "+ Cadastrar", termoInicial);
        // An id of zero or less is treated as nothing chosen.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Id <= 0)
        {
            return;
        }

        var origem = VendaRepositorio.Obter(dlg.Id);
        if (origem is null)
        {
            return;
        }

        // Orçamento com validade vencida: bloqueia até um supervisor autorizar.
        if (OrcamentoVencidoBloqueado(origem))
        {
            return;
        }

        // The cupom is opened only after the expiry check, so a blocked import does not leave an
        // empty cupom open.
        if (!GarantirCupomAberto())
        {
            return;
        }

        // Client and seller from the origin replace the current ones only when the origin has them
        // set.
        if (origem.ClienteId > 0)
        {
            _clienteId = origem.ClienteId;
            _clienteNome = origem.ClienteNome;
        }

        if (origem.VendedorId > 0)
        {
            _vendedorId = origem.VendedorId;
            _vendedorNome = origem.VendedorNome;
        }

        // Only lines of type "P" are brought in.
        foreach (VendaItem it in VendaRepositorio.Itens(dlg.Id).Where(i => i.TipoItem == "P"))
        {
            // The product lookup supplies the barcode and group. When no product is found, both
            // become empty strings.
            var prod = it.RefId > 0 ? ProdutoRepositorio.Obter(it.RefId) : null;
            // PrecoBase starts at the imported unit price, and a blank unit defaults to UN.
            _itens.Add(new Linha { ProdutoId = it.RefId, VariacaoId = it.VariacaoId, VariacaoDescricao = it.VariacaoDescricao, Codigo = it.Codigo, CodigoBarras = prod?.CodigoBarras ?? "", Descricao = it.Descricao, Unidade = string.IsNullOrWhiteSpace(it.Unidade) ? "UN" : it.Unidade, Quantidade = it.Quantidade, ValorUnitario = it.ValorUnitario, PrecoBase = it.ValorUnitario, Grupo = prod?.Grupo ?? "" });
        }

        // A origem não é consumida aqui: fica registrada para ser marcada como faturada depois.
        if (!_origensImportadas.Contains(origem.Id))
        {
            // Importing the same origin again adds its items again, but its id is recorded only
            // once.
            _origensImportadas.Add(origem.Id);
        }

        AtualizarCupom();
        _lblStatus.Text = $"IMPORTADO Nº {origem.Numero}";
        _txtProduto.Focus();
    }

    // ------------------------------------------------------------------------------------------------- NOTIFICAÇÕES
    /// <summary>Avisa na tela e com som quando a loja virtual traz pedido novo — o clique no aviso abre a importação.</summary>
    public void NotificarPedidoLoja(int criados, int numero)
    {
        // Does nothing once the form is being or has been disposed.
        if (IsDisposed || Disposing)
        {
            return;
        }

        try
        {
            System.Media.SystemSounds.Asterisk.Play();
        }
        catch
        {
        }

        // Any previous toast is closed first, so at most one store toast is open.
        FecharToastLoja();
        // A single order gets a singular title; otherwise the count is shown.
        string titulo = criados == 1 ? "Novo pedido da loja virtual" : $"{criados} novos pedidos da loja";
        string corpo = numero > 0 ? $"Clique para importar o orçamento nº {numero}." : "Clique para importar no PDV.";
        try
        {
            // Clicking the toast restores and raises the window, then opens Importar with the
            // order number as the initial search term when one is known.
            _toastLoja = ToastPedido.Mostrar(this, titulo, corpo, () =>
            {
                try
                {
                    if (WindowState == FormWindowState.Minimized)
                    {
                        WindowState = FormWindowState.Normal;
                    }

                    Activate();
                    BringToFront();
                }
                catch
                {
                }

                Importar(numero > 0 ? numero.ToString() : "");
            }, true);
        }
        catch
        {
        }
    }

    private void FecharToastLoja()
    {
        if (_toastLoja != null && !_toastLoja.IsDisposed)
        {
            try
            {
                _toastLoja.Close();
            }
            catch
            {
            }
        }

        // The reference is cleared even if closing failed or the toast was already disposed.
        _toastLoja = null;
    }

    // ------------------------------------------------------------------- OBSERVAÇÃO, DATA E CUPOM GUARDADO
    private void Observacao()
    {
        if (!GarantirCupomAberto())
        {
            return;
        }

        using var dlg = new PdvTextoDialog("Observação do Cupom", _observacao, true);
        // The dialog is owned by the active form, falling back to this form.
        if (dlg.ShowDialog(Form.ActiveForm ?? (IWin32Window)this) == DialogResult.OK)
        {
            _observacao = dlg.Texto;
            AtualizarCupom();
        }
    }

    /// <summary>Define a data da venda. Data futura é bloqueada; data antiga fora do caixa exige permissão e é auditada.</summary>
    private void DefinirDataVenda()
    {
        // With retroactive dates disabled, only a status hint is shown.
        if (!_cfgPdv.PermitirDataRetroativa)
        {
            _lblStatus.Text = "Data retroativa desativada — ligue em Configurações do PDV › Fiscal.";
            return;
        }
        using var dlg = new PdvTextoDialog("Data da venda (dd/MM/aaaa)", _dataVenda.ToString("dd/MM/yyyy"), false);
        if (dlg.ShowDialog(Form.ActiveForm ?? this) != DialogResult.OK)
        {
            return;
        }

        // Only the exact dd/MM/yyyy format is accepted, after trimming.
        if (DateTime.TryParseExact(dlg.Texto.Trim(), "dd/MM/yyyy", PtBr, DateTimeStyles.None, out DateTime data))
        {
            // Future dates are rejected before _dataVenda changes.
            if (data.Date > DateTime.Today)
            {
                _lblStatus.Text = "Data futura não é permitida.";
                return;
            }

            _dataVenda = data.Date;
            if (_dataVenda < DateTime.Today)
            {
                // Yes is the default button, so the payment counts in today's open cash session
                // unless the operator deliberately picks No.
                DialogResult confirmacao = MessageBox.Show(this, $"Venda com data de {_dataVenda:dd/MM/yyyy}.\n\n" + $"O pagamento desta venda está sendo recebido AGORA (o dinheiro vai para a gaveta)?\n\n" + $"• SIM (normal)  →  entra no caixa aberto e confere no fechamento de hoje.\n\n" + $"• NÃO  →  só se o dinheiro JÁ FOI RECEBIDO ANTES, num caixa que já foi fechado.\n" + $"              A venda fica registrada em {_dataVenda:dd/MM/yyyy}, mas NÃO entra em nenhum caixa.\n\n" + $"Na dúvida, responda SIM.", "Venda com data retroativa", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                _dataVendaNoCaixa = confirmacao == DialogResult.Yes;
                if (!_dataVendaNoCaixa)
                {
                    // If the operator lacks the permission, the choice is reverted to in-cash and
                    // the operator is told why.
                    if (SemPermissao("Venda Retroativa Fora do Caixa"))
                    {
                        _dataVendaNoCaixa = true;
                        MessageBox.Show(this, "Não autorizado.\n\nO pagamento desta venda vai ENTRAR no caixa aberto (conta no fechamento de hoje).\n\nPara lançar fora do caixa, peça a um supervisor/gerente.", "Venda com data retroativa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        try
                        {
                            // The audit entry uses id 0 because the sale is not saved yet. An
                            // audit failure does not undo the choice.
                            AuditoriaRepositorio.Registrar("PDV", "RETROATIVA FORA DO CAIXA", "Venda", 0, $"Venda com data {_dataVenda:dd/MM/yyyy} marcada para NÃO contar no caixa", "Operador: " + _usuario);
                        }
                        catch
                        {
                        }
                    }
                }

                _lblStatus.Text = $"Data da venda: {_dataVenda:dd/MM/yyyy} (retroativa) · dinheiro {(_dataVendaNoCaixa ? "ENTRA" : "NÃO entra")} no caixa de hoje.";
            }
            else
            {
                // Setting today again restores in-cash even after an earlier out-of-cash choice.
                _dataVendaNoCaixa = true;
                _lblStatus.Text = "Data da venda: hoje.";
            }

            AtualizarCupom();
        }
        else
        {
            _lblStatus.Text = "Data inválida. Use o formato dd/MM/aaaa.";
        }
    }

    private void GuardarCupom()
    {
        // Without an open, non-empty cupom, it only beeps.
        if (_estado != Estado.Cupom || _itens.Count == 0)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }

        if (SemPermissao("Guardar Cupom"))
        {
            return;
        }

        // The identification field starts with the client name.
        using var dlg = new PdvTextoDialog("Guardar Cupom — identificação (nome / mesa / cliente)", _clienteNome, false);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Each item saves its identity, quantity and unit price. Discounts, PrecoBase and group
        // are not part of the DTO.
        List<PdvItemDto> itensDto = _itens.Select(i => new PdvItemDto { ProdutoId = i.ProdutoId, VariacaoId = i.VariacaoId, VariacaoDescricao = i.VariacaoDescricao, Codigo = i.Codigo, CodigoBarras = i.CodigoBarras, Descricao = i.Descricao, Unidade = i.Unidade, Quantidade = i.Quantidade, ValorUnitario = i.ValorUnitario }).ToList();
        // A blank identification falls back to the client name. The stored total sums item totals
        // without the cupom discount.
        CupomGuardadoRepositorio.Guardar(new CupomGuardado { Nome = string.IsNullOrWhiteSpace(dlg.Texto) ? _clienteNome : dlg.Texto, ClienteId = _clienteId, ClienteNome = _clienteNome, VendedorId = _vendedorId, VendedorNome = _vendedorNome, Observacao = _observacao, ItensJson = System.Text.Json.JsonSerializer.Serialize(itensDto), Total = _itens.Sum(i => i.Total) });
        // After saving, the cupom is cleared and closed in the same way as CancelarCupom.
        _itens.Clear();
        _estado = Estado.Livre;
        AtualizarEstado();
        _txtProduto.Clear();
        _lblStatus.Text = "CUPOM GUARDADO";
    }
}
