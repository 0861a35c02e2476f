namespace BoxFlow.Core.Fbo;

/// <summary>Строка короба: штрихкод короба и код печати.</summary>
public record WbBoxRow(string BoxBarcode, string? PrintCode);
