namespace QuaviVex.Core.Fiscal;

/// <summary>Tipo de manifestação do destinatário.</summary>
public enum TipoManifestacao { Ciencia = 0, Confirmacao = 1, Desconhecimento = 2, NaoRealizada = 3 }
