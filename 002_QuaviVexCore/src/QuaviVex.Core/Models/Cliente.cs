/*
 * Carries a read-only list of Cliente items with an integer total.
 */
using System.Collections.Generic;

namespace QuaviVex.Core.Models;

public sealed record PaginaClientes(IReadOnlyList<Cliente> Itens, int Total);
