namespace ElreRia.Domain;

public sealed class PaymentMethod
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public PaymentKind Kind { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
}

public sealed class Sale
{
    public int Id { get; set; }
    public Guid Guid { get; set; }
    /// <summary>Empty while the ticket is held; drawn when it is paid.</summary>
    public string Number { get; set; } = "";
    public SaleStatus Status { get; set; }
    public string? HeldLabel { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int? CashSessionId { get; set; }
    public int? PaymentMethodId { get; set; }
    public PaymentMethod? PaymentMethod { get; set; }
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal Total { get; set; }
    public decimal TotalCost { get; set; }
    public decimal AmountReceived { get; set; }
    public decimal ChangeGiven { get; set; }
    public int PrintCount { get; set; }
    public DateTime? CancelledAt { get; set; }
    public int? CancelledById { get; set; }
    public User? CancelledBy { get; set; }
    public string? CancelReason { get; set; }
    public List<SaleLine> Lines { get; set; } = new();
}

public sealed class SaleLine
{
    public int Id { get; set; }
    public int SaleId { get; set; }
    public int ProductId { get; set; }
    public int VariantId { get; set; }
    public string ProductName { get; set; } = "";
    public string VariantLabel { get; set; } = "";
    public string? Barcode { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal ReturnedQuantity { get; set; }

    public string DisplayName => VariantLabel.Length == 0 ? ProductName : $"{ProductName} — {VariantLabel}";
}

public sealed class SaleReturn
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int SaleId { get; set; }
    public Sale? Sale { get; set; }
    public ReturnType Type { get; set; }
    public string Reason { get; set; } = "";
    public PaymentKind RefundKind { get; set; }
    public decimal RefundAmount { get; set; }
    /// <summary>Cost of the pieces put back in stock, taken off the period's cost of goods.</summary>
    public decimal CostAmount { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public int? CashSessionId { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<SaleReturnLine> Lines { get; set; } = new();
}

public sealed class SaleReturnLine
{
    public int Id { get; set; }
    public int SaleReturnId { get; set; }
    public int SaleLineId { get; set; }
    public int VariantId { get; set; }
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
    public bool Restock { get; set; }
}

public sealed class CashSession
{
    public int Id { get; set; }
    public DateTime OpenedAt { get; set; }
    public int OpenedById { get; set; }
    public User? OpenedBy { get; set; }
    public decimal OpeningFloat { get; set; }
    public DateTime? ClosedAt { get; set; }
    public int? ClosedById { get; set; }
    public User? ClosedBy { get; set; }
    // Figures frozen at closing.
    public decimal CashSales { get; set; }
    public decimal CardSales { get; set; }
    public decimal OtherSales { get; set; }
    public decimal Refunds { get; set; }
    public decimal Expenses { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal? CountedCash { get; set; }
    public decimal? Difference { get; set; }
    public string? Notes { get; set; }
    public List<CashExpense> ExpensesList { get; set; } = new();

    public bool IsOpen => ClosedAt == null;
}

public sealed class CashExpense
{
    public int Id { get; set; }
    public int CashSessionId { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
    public int UserId { get; set; }
    public DateTime CreatedAt { get; set; }
}
