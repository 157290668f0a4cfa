using System;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>Campos combináveis do filtro de um relatório.</summary>
[Flags]
public enum CampoFiltro
{
    /// <summary>
    /// Each member is its own bit, so Periodo | Pessoa gives 5.
    /// </summary>
    Nenhum = 0,
    Periodo = 1,
    Texto = 2,
    Pessoa = 4,
    Vendedor = 8,
    Grupo = 16,
    Situacao = 32,
    FormaPagamento = 64,
    Deposito = 128,
    Valor = 256,
    Ordenar = 512,
    Modo = 1024,
}
