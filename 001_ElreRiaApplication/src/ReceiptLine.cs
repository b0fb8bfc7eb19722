namespace ElreRia.Application;

/// <summary>Données découplées de l'EF pour le ticket et les reçus PDF.</summary>
public sealed record ReceiptLine(string Name, decimal Quantity, decimal UnitPrice, decimal Discount, decimal Total);
