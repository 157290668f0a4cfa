// Namespaces que as telas importam com `using` mas que não têm tipos próprios
// (as classes que essas telas usam estão em Ui/ e Core.Data); declarados vazios para o `using` valer.
namespace QuaviVex.App.Helpers { }
namespace QuaviVex.App.Services { }
namespace QuaviVex.App.Formularios { }
namespace QuaviVex.Core.Relatorios { }
namespace QuaviVex.Core.Infra { }
namespace QuaviVex.Core.Auto { }
namespace QuaviVex.App.Fiscal { }
namespace QuaviVex.Core.Ecf { }
namespace QuaviVex.Core.Pdv { }
namespace QuaviVex.Core.Database { }
