namespace ElreRia.Domain;

public sealed class Purchase
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public string? InvoiceNumber { get; set; }
    public DateTime Date { get; set; }
    public string? Notes { get; set; }
    public decimal Total { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<PurchaseLine> Lines { get; set; } = new();
}

public sealed class PurchaseLine
{
    public int Id { get; set; }
    public int PurchaseId { get; set; }
    public int VariantId { get; set; }
    public ProductVariant Variant { get; set; } = null!;
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>Every change of stock. The document ids are plain numbers, not keys, so a document can be
/// deleted while its movements stay in the history.</summary>
public sealed class StockMovement
{
    public int Id { get; set; }
    public int VariantId { get; set; }
    public ProductVariant Variant { get; set; } = null!;
    public StockMovementType Type { get; set; }
    public decimal Quantity { get; set; }
    public decimal? UnitCost { get; set; }
    public string? Reason { get; set; }
    public int? UserId { get; set; }
    public User? User { get; set; }
    public int? SaleId { get; set; }
    public int? PurchaseId { get; set; }
    public int? ReturnId { get; set; }
    public DateTime CreatedAt { get; set; }
}
