/*
 * Carries a read-only list of Cfop items with an integer total.
 */
using System.Collections.Generic;

namespace QuaviVex.Core.Models;

public sealed record PaginaCfops(IReadOnlyList<Cfop> Itens, int Total);
