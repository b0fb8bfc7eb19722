namespace ElreRia.Application;

/// <summary>Ligne d'une réception fournisseur : variante, quantité et coût unitaire.</summary>
public sealed record PurchaseRequestLine(int VariantId, decimal Quantity, decimal UnitCost);

/// <summary>
/// Lines carry the received items. SupplierId, InvoiceNumber and Notes may be null.
/// </summary>
public sealed record PurchaseRequest(int? SupplierId, string? InvoiceNumber, DateTime Date, string? Notes,
    IReadOnlyList<PurchaseRequestLine> Lines);
