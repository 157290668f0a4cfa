using Dapper;
using QuaviVex.Core.Data;
using QuaviVex.Core.Loja;

namespace QuaviVex.App.Infra;

/// <summary>
/// Ciclo da Loja Virtual em segundo plano, ligado na partida: busca os pedidos novos (a cada
/// <see cref="LojaVirtualConfig.IntervaloPedidosSeg"/>), envia catálogo e estoque (a cada
/// <see cref="LojaVirtualConfig.IntervaloMin"/>) e espelha a gestão (<see cref="LojaGestaoSync.RodarCicloAsync"/>).
/// Pedido que vira orçamento é avisado em cada PDV aberto (<see cref="Telas.Pdv.PdvForm.NotificarPedidoLoja"/>).
/// </summary>
public static class LojaSincronizacao
{
    /// <summary>Última mensagem de cada passo (a tela da Loja Virtual mostra).</summary>
    public static event Action<string>? Mensagem;

    private static System.Windows.Forms.Timer? _timer;
    private static bool _ocupado;
    private static DateTime _ultCatalogo = DateTime.MinValue, _ultPedidos = DateTime.MinValue;

    public static void Iniciar()
    {
        if (_timer != null) return;
        LojaGestaoSync.Log = m => Avisar(m);
        _timer = new System.Windows.Forms.Timer { Interval = 10_000 };
        _timer.Tick += async (_, _) => await RodarAsync();
        _timer.Start();
        _ = RodarAsync();
    }

    public static void Parar() { _timer?.Dispose(); _timer = null; }

    /// <summary>Uma volta do ciclo (só o que venceu o intervalo); o trabalho corre fora da thread da tela.</summary>
    public static async Task RodarAsync(bool forcar = false)
    {
        if (_ocupado || !LojaVirtualConfig.Pronta) return;
        _ocupado = true;
        try
        {
            var (criados, numero) = await Task.Run(() => CicloAsync(forcar));
            if (criados > 0) // de volta na thread da tela
                foreach (var pdv in System.Windows.Forms.Application.OpenForms.OfType<Telas.Pdv.PdvForm>().ToList())
                    pdv.NotificarPedidoLoja(criados, numero);
        }
        catch (Exception ex) { Avisar("Loja Virtual: " + ex.Message); }
        finally { _ocupado = false; }
    }

    private static async Task<(int, int)> CicloAsync(bool forcar)
    {
        int criados = 0, numero = 0;
        var agora = DateTime.Now;
        if (forcar || (agora - _ultPedidos).TotalSeconds >= LojaVirtualConfig.IntervaloPedidosSeg)
        {
            _ultPedidos = agora;
            var (ok, n, msg) = await LojaVirtualService.PuxarPedidosAsync();
            Avisar("Pedidos: " + msg);
            if (ok && n > 0)
            {
                criados = n;
                using var cn = Db.Abrir();
                if (n == 1) numero = cn.ExecuteScalar<int?>("SELECT MAX(Numero) FROM Vendas WHERE Tipo='ORCAMENTO' AND OrigemTipo=@o",
                    new { o = LojaVirtualService.OrigemLoja }) ?? 0;
            }
        }
        if (forcar || (agora - _ultCatalogo).TotalMinutes >= LojaVirtualConfig.IntervaloMin)
        {
            _ultCatalogo = agora;
            Avisar("Catálogo: " + (await LojaVirtualService.SincronizarCatalogoAsync()).msg);
        }
        _ = LojaGestaoSync.RodarCicloAsync(); // painel de gestão: corre à parte (a carga inicial leva minutos), com trava própria
        return (criados, numero);
    }

    private static void Avisar(string msg)
    {
        var m = $"{DateTime.Now:HH:mm:ss}  {msg}";
        var tela = System.Windows.Forms.Application.OpenForms.Count > 0 ? System.Windows.Forms.Application.OpenForms[0] : null;
        if (tela is { IsHandleCreated: true, InvokeRequired: true }) tela.BeginInvoke(new Action(() => Mensagem?.Invoke(m)));
        else Mensagem?.Invoke(m);
    }
}
