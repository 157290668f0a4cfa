using QuaviVex.Core.Cobrancas;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Cobranca;

/// <summary>
/// Display do cliente: janela cheia numa 2ª tela mostrando o valor a pagar/recebido
/// durante o PDV. Opcional e independente do nº de máquinas.
/// </summary>
public static class CustomerDisplay
{
    private static readonly object _lock = new();
    private static CustomerDisplayForm? _form;

    public static bool Disponivel => Screen.AllScreens.Length > 1;

    /// <summary>Sobe a janela de ociosidade (auto, no 2º monitor).</summary>
    public static void Iniciar()
    {
        if (!Disponivel) return;
        var f = Garantir();
        NoForm(f, x => x.MostrarOcioso());
    }

    public static void Venda(IReadOnlyList<ItemCliente> itens, decimal subtotal,
                             decimal desconto, decimal total)
    {
        if (!Disponivel) return;
        var f = Garantir();
        NoForm(f, x => x.MostrarVenda(itens, subtotal, desconto, total));
    }

    public static void Pagando(decimal total, string status)
    {
        // These status updates never open the window; if no display is up, they do nothing. Only
        // Iniciar, Venda and Pix create it.
        var f = _form;
        if (f != null) NoForm(f, x => x.MostrarPagando(total, status));
    }

    public static void Pagamento(string formas, decimal total, decimal recebido, decimal troco)
    {
        var f = _form;
        if (f != null) NoForm(f, x => x.MostrarPagamento(formas, total, recebido, troco));
    }

    public static void Pix(decimal valor, string copiaCola)
    {
        if (!Disponivel) return;
        var f = Garantir();
        NoForm(f, x => x.MostrarPix(valor, copiaCola));
    }

    public static void Aprovado(decimal valor)
    {
        var f = _form;
        if (f != null) NoForm(f, x => x.MostrarAprovado(valor));
    }

    public static void Ocioso()
    {
        var f = _form;
        if (f != null) NoForm(f, x => x.MostrarOcioso());
    }

    /// <summary>
    /// Fecha a janela. Idempotente: se já estiver fechada ou descartada, não faz nada.
    /// </summary>
    public static void Fechar()
    {
        var f = _form;
        // Clearing the cache before closing makes later updates find no form, and the next
        // Garantir builds a fresh window instead of reusing the closing one.
        _form = null;
        if (f != null && !f.IsDisposed)
        {
            // BeginInvoke can throw when the handle is gone, so the close is posted inside a try
            // and failures are ignored.
            try { f.BeginInvoke(new Action(() => { try { f.FecharDeVerdade(); } catch { } })); }
            catch { /* processo encerrando */ }
        }
    }

    /// <summary>Abre o display direto na 2ª tela com um Pix de demonstração (sem abrir venda). Só visual.</summary>
    public static void Preview()
    {
        var (valor, payload) = PixDemo();
        // The preview form is never stored in _form, so Fechar and the status updates do not reach
        // it.
        var f = new CustomerDisplayForm();
        f.IniciarPreview(valor, payload);
        f.Show();
        f.BringToFront();
    }

    /// <summary>Preview da venda completa na 2ª tela (cardápio + totais + Pix). Só visual — não grava nada.</summary>
    public static void PreviewVenda()
    {
        var (valor, payload) = PixDemo();
        var itens = new List<ItemCliente>
        {
            new("Coca-Cola 2L", "1", "R$ 8,49", "R$ 8,49"),
            new("Pão de Forma Integral", "2", "R$ 8,90", "R$ 17,80"),
            new("Arroz Tipo 1 5kg", "1", "R$ 24,90", "R$ 24,90"),
            new("Leite Integral 1L", "6", "R$ 4,20", "R$ 25,20"),
            new("Detergente Neutro 500ml", "3", "R$ 2,49", "R$ 7,47"),
        };
        var f = new CustomerDisplayForm();
        f.IniciarPreviewCompleto(itens, 88.86m, 5.00m, 83.86m, valor, payload);
        f.Show();
        f.BringToFront();
    }

    private static (decimal valor, string payload) PixDemo()
    {
        var emp = EmpresaRepositorio.Atual();
        // Key fallback order: the first listed account with a Pix key, then the CNPJ digits, then
        // a demo address.
        var chave = ContaBancariaRepositorio.Listar(true)
                        .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.ChavePix))?.ChavePix;
        if (string.IsNullOrWhiteSpace(chave))
            chave = string.IsNullOrWhiteSpace(emp.Cnpj) ? "demonstracao@quavivex"
                                                        : Formatadores.LimparDocumento(emp.Cnpj);
        // The name falls back from NomeFantasia to RazaoSocial to "SUA EMPRESA", so the payload
        // never gets a blank merchant name.
        var nome = string.IsNullOrWhiteSpace(emp.NomeFantasia) ? emp.RazaoSocial : emp.NomeFantasia;
        var cidade = string.IsNullOrWhiteSpace(emp.Municipio) ? "BRASIL" : emp.Municipio!;
        var valor = 49.90m;
        var payload = PixBrCode.Gerar(chave!, string.IsNullOrWhiteSpace(nome) ? "SUA EMPRESA" : nome,
                                      cidade, valor, "PREVIEW", "Pre-visualizacao");
        return (valor, payload);
    }

    /// <summary>Cria (cacheada) e garante visível na 2ª tela.</summary>
    private static CustomerDisplayForm Garantir()
    {
        lock (_lock)
        {
            // A disposed form is replaced rather than reused; the lock keeps two callers from each
            // creating a window.
            if (_form == null || _form.IsDisposed)
            {
                _form = new CustomerDisplayForm();
                _form.Show();
            }
            else
            {
                NoForm(_form, x =>
                {
                    x.PosicionarNoSegundoMonitor();
                    if (!x.Visible) x.Show();
                });
            }
            return _form;
        }
    }

    /// <summary>Executa ação na thread do form (Invoke se necessário). Engole erros de form fechando.</summary>
    private static void NoForm(CustomerDisplayForm f, Action<CustomerDisplayForm> a)
    {
        if (f.IsDisposed) return;
        try
        {
            // BeginInvoke runs later, so the form can be disposed by then; the check is repeated
            // on the UI thread before running the action.
            if (f.InvokeRequired) f.BeginInvoke(new Action(() => { if (!f.IsDisposed) a(f); }));
            else a(f);
        }
        catch { /* form fechando/disposed */ }
    }

    public sealed record ItemCliente(string Descricao, string Quantidade, string ValorUnit, string Total);
}
