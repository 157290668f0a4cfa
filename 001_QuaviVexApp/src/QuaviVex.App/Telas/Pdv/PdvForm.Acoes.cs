using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv
{
    using Permissoes = QuaviVex.Core.Permissoes;
    public sealed partial class PdvForm : Form
    {
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        // Paleta do PDV (vem de PdvUi).
        private static readonly Color Fundo = PdvUi.Fundo;
        private static readonly Color Painel = PdvUi.Painel;
        private static readonly Color Barra = PdvUi.Barra;
        private static readonly Color Teal = PdvUi.Teal;
        private static readonly Color Txt = PdvUi.Txt;
        private static readonly Color Sub = PdvUi.Sub;
        private static readonly Color LinhaSep = PdvUi.LinhaSep;

        // Orçamento: transforma o cupom em um ORCAMENTO salvo (não vende, não baixa estoque).
        private void SalvarOrcamento()
        {
            if (_estado != Estado.Cupom || _itens.Count == 0) { AvisoDialog.Atencao(this, "Orçamento", "Adicione itens ao cupom antes de salvar o orçamento."); return; }
            if (MessageBox.Show(this,
                "Transformar este cupom em ORÇAMENTO?\n\nOs produtos NÃO serão vendidos agora — não baixa estoque nem lança no caixa.\nO orçamento fica salvo (Saídas → Orçamentos) e pode virar venda depois.",
                "Confirmar orçamento", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            decimal subtotal = _itens.Sum(i => i.Total);
            decimal total = Math.Max(0, subtotal - _descontoCupom);
            var venda = new Venda
            {
                Tipo = "ORCAMENTO",
                Numero = VendaRepositorio.ProximoNumero("ORCAMENTO"),
                Data = DateTime.Now.ToString("dd/MM/yyyy"),
                ClienteId = _clienteId, ClienteNome = _clienteNome, ClienteDoc = _docNota,
                VendedorId = _vendedorId, VendedorNome = _vendedorNome,
                DepositoId = _depositoPdvId,
                NaturezaOperacao = "ORÇAMENTO", OrigemTipo = "PDV",
                ValorProdutos = subtotal, DescontoValor = _descontoCupom, ValorTotal = total,
                Observacoes = _observacao, Status = "ABERTO",
            };
            var itensV = _itens.Select((it, i) => new VendaItem
            {
                Ordem = i + 1, TipoItem = "P", RefId = it.ProdutoId, Codigo = it.Codigo, Descricao = it.Descricao,
                Unidade = it.Unidade, Quantidade = it.Quantidade, ValorUnitario = it.ValorUnitario, ValorTotal = it.Total,
                DescontoPct = it.DescontoPct, DescontoPromocao = it.DescontoSacola,
                Promocao = it.PromocaoSacola, QtdPromocao = it.QtdSacola,
                VariacaoId = it.VariacaoId, VariacaoDescricao = it.VariacaoDescricao,
            }).ToList();
            int id;
            try { id = VendaRepositorio.Salvar(venda, itensV, new List<VendaPagamento>()); }
            catch (Exception ex) { AvisoDialog.Erro(this, "Orçamento", "Erro ao salvar o orçamento:\n\n" + ex.Message); return; }
            venda.Id = id;
            _itens.Clear(); _observacao = ""; _qtdPendente = 1; _descontoCupom = 0;
            AtualizarHintQtd(); _estado = Estado.Livre; AtualizarEstado(); _txtProduto.Clear();
            _lblStatus.Text = $"ORÇAMENTO Nº {venda.Numero} SALVO";
            try { CupomNfcePrinter.ImprimirOrcamento(venda, venda.Numero); } catch (Exception ex) { AvisoDialog.Atencao(this, "Orçamento", "Orçamento salvo, mas houve erro ao imprimir:\n\n" + ex.Message); }
        }

        // Romaneio de entrega: lista as vendas com entrega pendente pra imprimir a rota do dia (sem abrir outra tela).
        private void AbrirRomaneio()
        {
            List<Venda> pend;
            try { pend = VendaRepositorio.Entregas().Where(v => v.StatusEntrega != "ENTREGUE").ToList(); }
            catch (Exception ex) { AvisoDialog.Erro(this, "Romaneio", "Erro ao buscar as entregas:\n\n" + ex.Message); return; }
            if (pend.Count == 0) { AvisoDialog.Atencao(this, "Romaneio", "Não há entregas pendentes no momento."); return; }
            try { RomaneioPdf.AbrirComEscolha(this, pend); }
            catch (Exception ex) { AvisoDialog.Erro(this, "Romaneio", "Erro ao gerar o romaneio:\n\n" + ex.Message); }
        }

        // de dentro do PDV, "Supervisor" (vendedor sem acesso puxa o gerente)
        // cuida das funções de gestão — equivale ao menu Administrativo.
        private void Supervisor()
        {
            if (SemPermissao("Acessa menu Administrativo")) return;
            using var dlg = new PdvSupervisorDialog(_sessao != null, _cfgPdv.NaoFiscal);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            switch (dlg.Escolha)
            {
                case PdvSupervisorDialog.Acao.AbrirCaixa: GarantirCaixa(); break;
                case PdvSupervisorDialog.Acao.Sangria: Movimentar(true); break;
                case PdvSupervisorDialog.Acao.Suprimento: Movimentar(false); break;
                case PdvSupervisorDialog.Acao.Fechamento: FecharCaixa(); break;
                case PdvSupervisorDialog.Acao.CuponsGuardados: ListaCuponsGuardados(); break;
                case PdvSupervisorDialog.Acao.ListaMovimentos: ListarMovimentos(); break;
                case PdvSupervisorDialog.Acao.ListaNotas: ListarNotas(); break;
                case PdvSupervisorDialog.Acao.ContasReceber:
                    if (!SemPermissao("Efetuar Recebimento")) AbrirContas("RECEBER");
                    break;
                case PdvSupervisorDialog.Acao.ContasPagar:
                    if (!SemPermissao("Consulta Contas a Pagar")) AbrirContas("PAGAR");
                    break;
                case PdvSupervisorDialog.Acao.Configuracoes:
                    if (!SemPermissao("Acessar Configurações")) AbrirConfigPdv();
                    break;
                case PdvSupervisorDialog.Acao.VendasPeriodo:
                    if (!SemPermissao("Imprimir Vendas Período")) VendasPeriodo();
                    break;
                case PdvSupervisorDialog.Acao.Romaneio: AbrirRomaneio(); break;
            }
        }

        // F-21: relatório de vendas por período (menu Supervisor) — só imprime/exibe na tela.
        private void VendasPeriodo()
        {
            using var dlg = new PdvPeriodoDialog();
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var vendas = VendaRepositorio.VendasPdvPeriodo(dlg.De, dlg.Ate);
            CupomNfcePrinter.ImprimirVendasPeriodo(dlg.De, dlg.Ate, vendas);
        }

        // ---------------------------------------------------------------- Sangria / Suprimento
        private void Movimentar(bool sangria)
        {
            if (_sessao == null) { AvisoDialog.Atencao(this, "Caixa", "Abra o caixa primeiro."); return; }
            string titulo = sangria ? "Sangria de Caixa" : "Suprimento de Caixa";
            using var dlg = new PdvValorDialog(titulo, false, temEspecie: true, cor: sangria ? UiTheme.Vermelho : null);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Valor <= 0) return;
            try
            {
                if (sangria) CaixaSessaoRepositorio.Sangria(_sessao.Id, dlg.Valor, dlg.Especie, dlg.Observacao);
                else CaixaSessaoRepositorio.Suprimento(_sessao.Id, dlg.Valor, dlg.Especie, dlg.Observacao);
            }
            catch (InvalidOperationException)
            {
                AvisoDialog.Atencao(this, "Sangria",
                    "O valor da sangria é maior que o dinheiro que deve estar na gaveta.\n\n" +
                    "Confira o valor. Se a gaveta tem mesmo mais dinheiro, lance antes um SUPRIMENTO.");
                return;
            }
            _lblStatus.Text = (sangria ? "SANGRIA" : "SUPRIMENTO") + " REGISTRADO";
        }

        // ---------------------------------------------------------------- Fechamento de caixa
        private void FecharCaixa()
        {
            if (_sessao == null) { AvisoDialog.Atencao(this, "Caixa", "Não há caixa aberto."); return; }
            var resumo = CaixaSessaoRepositorio.Resumo(_sessao.Id);
            using var dlg = new PdvFechamentoDialog(_sessao.Id, resumo);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            if (dlg.Acao == PdvFechamentoDialog.Resultado.LeituraX)
            {
                if (Permissoes.Pdv("Imprimir Fechamento Caixa"))
                    try { CupomNfcePrinter.ImprimirFechamento(_sessao, resumo, dlg.ValorContado, false); } catch { }
                _lblStatus.Text = "CONFERÊNCIA EMITIDA";
            }
            else
            {
                var snap = _sessao;
                if (Permissoes.Pdv("Imprimir Fechamento Caixa"))
                    try { CupomNfcePrinter.ImprimirFechamento(snap, resumo, dlg.ValorContado, true); } catch { }
                CaixaSessaoRepositorio.Fechar(_sessao.Id, dlg.ValorContado);
                _sessao = null;
                _estado = Estado.SemCaixa;
                AtualizarEstado();
                _lblStatus.Text = "CAIXA FECHADO";
            }
        }

        // ---------------------------------------------------------------- Contas a receber/pagar
        private void AbrirReceber()
        {
            if (SemPermissao("Efetuar Recebimento")) return;
            AbrirContas("RECEBER");
        }

        // ---------------------------------------------------------------- Devolução / troca
        private void AbrirDevolucao()
        {
            if (SemPermissao("Cancelar Cupom")) return; // devolução/troca — controlada pela permissão de cancelar cupom
            using var dlg = new PdvDevolucaoDialog();
            dlg.ShowDialog(this);
        }

        // ---------------------------------------------------------------- Movimentos do caixa
        private void ListarMovimentos()
        {
            if (_sessao == null) { AvisoDialog.Atencao(this, "Caixa", "Abra o caixa primeiro."); return; }
            using var dlg = new PdvMovimentosDialog(_sessao.Id);
            dlg.ShowDialog(this);
        }

        // ---------------------------------------------------------------- Notas emitidas
        private void ListarNotas()
        {
            if (SemPermissao("Visualizar Listagem Vendas")) return;
            if (_cfgPdv.NaoFiscal)
            {
                // PDV não-fiscal consulta as vendas sem nota (DNF)
                using var dlg = new PdvVendasDnfDialog();
                dlg.ShowDialog(this);
            }
            else
            {
                using var dlg = new PdvNotasDialog();
                dlg.ShowDialog(this);
            }
        }

        // ---------------------------------------------------------------- Configurações do PDV
        private void AbrirConfigPdv()
        {
            using var dlg = new PdvConfigDialog();
            if (dlg.ShowDialog(this) == DialogResult.OK) AplicarConfig();
        }

        // ---------------------------------------------------------------- Contas (a receber / a pagar)
        private void AbrirContas(string tipo)
        {
            using Form host = new Form();
            host.Text = TipoTitulo.Plural(tipo); host.StartPosition = FormStartPosition.CenterParent;
            host.Size = new Size(1120, 720); host.MinimumSize = new Size(900, 600);
            host.BackColor = UiTheme.Fundo; host.AutoScaleMode = AutoScaleMode.Dpi; host.Owner = this; host.ShowInTaskbar = false;
            Icon ico = UiTheme.IconeApp(); if (ico != null) host.Icon = ico;
            host.KeyPreview = true; host.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) host.Close(); };
            var view = new Telas.Financeiro.TitulosView(tipo) { Dock = DockStyle.Fill };
            host.Controls.Add(view);
            host.ShowDialog(this);
        }

        // ---------------------------------------------------------------- Cliente / Vendedor
        private void SelecionarCliente()
        {
            Func<(int id, string nome)?> criar = null;
            if (Permissoes.Pdv("Cadastrar Cliente"))
                criar = () =>
                {
                    using var f = new PdvNovoClienteDialog();
                    if (f.ShowDialog(this) == DialogResult.OK && f.NovoId > 0) return (f.NovoId, f.NovoNome);
                    return null;
                };
            using var dlg = new PdvBuscaDialog("Selecionar Cliente", termo =>
                ClienteRepositorio.Buscar(termo, "Nome", 1, 30).Itens
                    .Select(c => (c.Id, c.Nome, c.CpfCnpj)).ToList(),
                "CPF/CNPJ", criar, "+ Cadastrar cliente");
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Id <= 0) return;
            if (!GarantirCupomAberto()) return;                 // PDV Livre abre o cupom aqui
            _clienteId = dlg.Id; _clienteNome = dlg.Nome;
            ReprecificarItens();                                 // troca a tabela de preço conforme o cliente
            AtualizarCupom();
        }

        // Seleciona o cliente de um A PRAZO na finalização (sem abrir cupom livre). true = selecionado.
        private bool EscolherClienteParaPrazo(IWin32Window owner)
        {
            using var dlg = new PdvBuscaDialog("Selecionar Cliente (venda a prazo)", termo =>
                ClienteRepositorio.Buscar(termo, "Nome", 1, 30).Itens
                    .Select(c => (c.Id, c.Nome, c.CpfCnpj)).ToList());
            if (dlg.ShowDialog(owner) == DialogResult.OK && dlg.Id > 0)
            { _clienteId = dlg.Id; _clienteNome = dlg.Nome; AtualizarCupom(); return true; }
            return false;
        }

        // informa CPF/CNPJ (e nome) pra NFC-e / cupom sem vínculo com cadastro.
        private bool InformarCpfNota(IWin32Window owner)
        {
            using var dlg = new PdvCpfNotaDialog(_docNota, _nomeNota);
            if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
            _docNota = dlg.Doc; _nomeNota = dlg.Nome;
            if (_clienteId == 0) _clienteNome = _docNota.Length > 0 && _nomeNota.Length > 0 ? _nomeNota : "Consumidor";
            AtualizarCupom();
            return _docNota.Length > 0;
        }

        private void SelecionarVendedor()
        {
            using var dlg = new PdvBuscaDialog("Selecionar Vendedor", termo =>
                VendedorRepositorio.Buscar(termo, "Nome", 1, 30).Itens
                    .Select(v => (v.Id, v.Nome, v.Cpf)).ToList());
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Id > 0)
            {
                if (!GarantirCupomAberto()) return;             // PDV Livre abre o cupom aqui
                _vendedorId = dlg.Id; _vendedorNome = dlg.Nome;
                if (_estado == Estado.Cupom) AtualizarCupom(); else AtualizarRodape();
            }
        }

        // Escape na tela — se há cupom aberto com itens, pergunta antes de descartar.
        private void FecharPdv()
        {
            if (_estado == Estado.Cupom && _itens.Count > 0)
            {
                if (MessageBox.Show(this, "Há um cupom aberto. Sair do PDV mesmo assim?\nOs itens do cupom serão descartados.",
                        "Sair do PDV", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }
            else if (MessageBox.Show(this, "Deseja realmente sair do PDV?", "Sair do PDV",
                         MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Close();
        }

        // Atalho: troca o depósito do cupom (saída do estoque) na hora.
        private void SelecionarDepositoPdv()
        {
            var deps = DepositoRepositorio.Listar(true);
            if (deps.Count <= 1) { _lblMsg.Text = "Há apenas um depósito cadastrado."; return; }
            using var dlg = new PdvBuscaDialog("Selecionar Depósito",
                termo => deps.Where(d => d.Nome.Contains(termo ?? "", StringComparison.OrdinalIgnoreCase))
                             .Select(d => (d.Id, d.Nome, "")).ToList(),
                "—");
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Id > 0)
            {
                _depositoPdvId = dlg.Id; _depositoPdvNome = dlg.Nome;
                _lblMsg.Text = "Depósito: " + _depositoPdvNome;
            }
        }

        // ---------------------------------------------------------------- Atalhos de teclado
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.F1: Ajuda(); return true;
                case Keys.F4: ConsultarPreco(); return true;
                case Keys.F2: SelecionarVendedor(); return true;
                case Keys.F3: SelecionarCliente(); return true;
                case Keys.F7: BuscarProdutos(); return true;
                case Keys.F8: Importar(""); return true;
                case Keys.F9: Supervisor(); return true;
                case Keys.F10:
                    if (_estado != Estado.Cupom) AbrirReceber(); else DefinirEntregaPdv();
                    return true;
                case Keys.F12:
                    if (_estado != Estado.Cupom) AbrirDevolucao(); else SalvarOrcamento();
                    return true;
                case Keys.F5:
                    if (_estado != Estado.Cupom) AbrirVenda(); else Finalizar();
                    return true;
                case Keys.F11:
                    if (_estado == Estado.Cupom) { FinalizarRapido(); return true; }
                    break;
                case Keys.F6:
                    if (_estado == Estado.Cupom) { CancelarCupom(); return true; }
                    break;
                case Keys.Control | Keys.O: Observacao(); return true;
                case Keys.Alt | Keys.Left:
                    if (_estado == Estado.Cupom) { PassoLarguraCupom(40); return true; }
                    break;
                case Keys.Alt | Keys.Right:
                    if (_estado == Estado.Cupom) { PassoLarguraCupom(-40); return true; }
                    break;
                case Keys.Control | Keys.T: DefinirDataVenda(); return true;
                case Keys.Control | Keys.Shift | Keys.Z:
                    if (_estado == Estado.Cupom) { RefazerCupom(); return true; }
                    break;
                case Keys.Control | Keys.Z:
                    if (_estado == Estado.Cupom) { DesfazerCupom(); return true; }
                    break;
                case Keys.Control | Keys.R: ReimprimirUltima(); return true;
                case Keys.Control | Keys.D: SelecionarDepositoPdv(); return true;
                case Keys.Control | Keys.G:
                    if (_estado == Estado.Cupom) { GuardarCupom(); return true; }
                    break;
                case Keys.Control | Keys.L:
                    if (_estado != Estado.SemCaixa) { ListaCuponsGuardados(); return true; }
                    break;
                case Keys.Insert: DefinirQtdPendente(); return true;
                case Keys.Control | Keys.Subtract:
                case Keys.Control | Keys.OemMinus:
                    if (_estado == Estado.Cupom) { AplicarDescontoItem(_gridCupom.CurrentRow?.Index ?? -1); return true; }
                    break;
                case Keys.Subtract:
                case Keys.OemMinus:
                    if (_estado == Estado.Cupom && _txtProduto.Text.Length == 0) { AplicarDesconto(); return true; }
                    break;
                case Keys.Control | Keys.Shift | Keys.D:
                    if (_estado == Estado.Cupom) { AlternarItemSemDesconto(_gridCupom.CurrentRow?.Index ?? -1); return true; }
                    break;
                case Keys.Delete:
                    if (_estado == Estado.Cupom && _txtProduto.Text.Length == 0) { CancelarItem(); return true; }
                    break;
                case Keys.Escape: FecharPdv(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---------------------------------------------------------------- Relógio
        private void Relogio_Tick(object sender, EventArgs e)
        {
            _lblRelogio.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            PosicionarHeader();
            // A cada 4 ticks confere se o caixa continua aberto.
            if (++_tickCaixa >= 4) { _tickCaixa = 0; SincronizarCaixa(); }
        }

        private void PdvForm_Shown(object sender, EventArgs e)
        {
            AjustarTela();
            AplicarConfig();
            _sessao = CaixaSessaoRepositorio.Aberta();
            AtualizarEstado();
            GarantirCaixa();                                     // sem caixa aberto → pede pra abrir
            BeginInvoke(new Action(() => { _txtProduto.Focus(); _txtProduto.SelectAll(); }));
        }

        private void PdvForm_FormClosed(object sender, FormClosedEventArgs e) => _timer.Stop();

        // ---------------------------------------------------------------- Item do cupom
        private sealed class Linha
        {
            public int ProdutoId;
            public int VariacaoId;
            public string VariacaoDescricao = "";
            public string Codigo = "";
            public string CodigoBarras = "";
            public string Descricao = "";
            public string Unidade = "UN";
            public decimal Quantidade = 1;
            public decimal ValorUnitario;
            public decimal DescontoValor;
            public decimal PrecoBase;
            public string Grupo = "";
            public bool SemTabela;
            public bool SemDescontoGeral;
            public string AvisoValidade = "";
            public string AvisoData = "";
            public bool AvisoVencido;
            public string PromocaoSacola = "";
            public decimal DescontoSacola;
            public int QtdSacola;

            public decimal Bruto => Math.Round(Quantidade * ValorUnitario, 2);
            public decimal DescontoTotal => DescontoValor + DescontoSacola;
            public decimal DescontoPct => Bruto > 0 ? Math.Round(DescontoTotal / Bruto * 100, 4) : 0;
            public decimal Total => Math.Max(0, Bruto - DescontoTotal);
        }
    }
}
