/*
 * Bundles a read-only list of Fornecedor items with an integer Total.
 */
using System.Collections.Generic;

namespace QuaviVex.Core.Models;

public sealed record PaginaFornecedores(IReadOnlyList<Fornecedor> Itens, int Total);
